using System;

namespace Prisafen.CloudBackup.Common.Activation
{
    /// <summary>
    /// Result of activation; Valid is false on failure and Message then holds the exception text.
    /// </summary>
    public class ActivationInfo
    {
        public string Name { get; set; }
        public DateTime? EndDate { get; set; }
        public bool Valid { get; set; }
        public string TargetUrl { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Credentials returned by Register, used to build the encrypted FTP target URL.
    /// </summary>
    public class ActivationResponse
    {
        [Newtonsoft.Json.JsonProperty("login")]
        public string Login { get; set; }

        [Newtonsoft.Json.JsonProperty("password")]
        public string Password { get; set; }

        [Newtonsoft.Json.JsonProperty("ftpAddress")]
        public string FtpAddress { get; set; }
    }

    /// <summary>
    /// Version data returned by Login inside LoginResponse.
    /// </summary>
    public class AppVersion
    {
        [Newtonsoft.Json.JsonProperty("latest")]
        public string Latest { get; set; }

        [Newtonsoft.Json.JsonProperty("type")]
        public UpdateType UpdateType { get; set; }

        [Newtonsoft.Json.JsonProperty("checkIntegrity")]
        public bool CheckIntegrity { get; set; }

        [Newtonsoft.Json.JsonProperty("changeFtpPassword")]
        public string ChangeFtpPassword { get; set; }
    }

    /// <summary>
    /// Licence description nested in BackupInfo under "desc".
    /// </summary>
    public class BackupDescription
    {
        [Newtonsoft.Json.JsonProperty("mail_license_type")]
        public string MailLicenseType { get; set; }

        [Newtonsoft.Json.JsonProperty("mail_license_accounts")]
        public int MailLicenseAccounts { get; set; }
    }

    /// <summary>
    /// Service state returned by Info. Failed and ServiceOutdated are set only on the client when
    /// the call fails, never read from JSON.
    /// </summary>
    public class BackupInfo
    {
        /// <summary>
        /// When missing from the JSON this stays DateTime.MinValue, and ExpireInfo then keeps the
        /// fallback date.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("valid_to")]
        public DateTime ValidTo { get; set; }

        [Newtonsoft.Json.JsonProperty("desc")]
        public BackupDescription Description { get; set; }

        [Newtonsoft.Json.JsonProperty("quota")]
        public BackupQuota Quota { get; set; }

        [Newtonsoft.Json.JsonProperty("flags")]
        public ServiceFlags Flags { get; set; }

        /// <summary>
        /// Set only in Info's failure path, together with an empty quota.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore] 
        public bool Failed { get; set; }

        /// <summary>
        /// True only when a failed Info reply carries the error "ServiceOutdated".
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool ServiceOutdated { get; set; }
    }

    /// <summary>
    /// Service kind flags; ExpireInfo copies them into TestService and TrialService.
    /// </summary>
    public class ServiceFlags
    {
        [Newtonsoft.Json.JsonProperty("trial")]
        public bool Trial { get; set; }

        [Newtonsoft.Json.JsonProperty("test")]
        public bool Test { get; set; }
    }

    /// <summary>
    /// Storage quota as decimals, which avoids float rounding on large byte counts.
    /// </summary>
    public class BackupQuota
    {
        [Newtonsoft.Json.JsonProperty("total")]
        public decimal Total { get; set; }

       [Newtonsoft.Json.JsonProperty("used")]
        public decimal Used { get; set; }
    }
}
