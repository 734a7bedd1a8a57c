/*
 * Declares the licence API calls and the data types of their requests and replies, with
 * CloudBackupActivator as the implementation. On BackupInfo and LoginResponse, the fields marked
 * JsonIgnore are set by that class rather than read from JSON.
 */
using System;
using System.Collections.Generic;
using Common.Server;

namespace Prisafen.CloudBackup.Common.Activation
{
    /// <summary>
    /// Calls of the licence API, as CloudBackupActivator makes them.
    /// </summary>
    public interface IActivator
    {
        /// <summary>
        /// In the shown implementation, failure gives Valid false with the error text, except HTTP
        /// 409, which throws TrialAlreadyUsedException.
        /// </summary>
        ActivationInfo Activate(string activationCode, string serviceId, string installationId, string passwordSalt);
        bool IsLoggedIn(string serviceId, string installationId);
        /// <summary>
        /// Returns null on failure and throws CloudBackupUnauthorizedException on HTTP 401.
        /// </summary>
        CloudBackupResponse<LoginResponse> Login(string serviceId, string installationId);
        void SetDescription(string serviceId, string installationId, string description);
        void NotifySuccess(string serviceId, string installationId, NotifyAction action, string name, DateTime startTime, DateTime endTime);
        void Notify(string serviceId, string installationId, NotifyAction action, string name, DateTime startTime, DateTime endTime, bool error, NotificationContextData context);
        BackupInfo Info(string serviceId, string installationId);
        /// <summary>
        /// Combines Info with the server time from Config; either id empty gives Failed with no
        /// call.
        /// </summary>
        ExpireInfo ExpireInfo(string serviceId, string installationId);
        StatsResponse Stats(string serviceId, string installationId);
        List<HistoryRecord> ImapErrorsHistory(string serviceId, string installationId);
        List<HistoryRecord> History(string serviceId, string installationId, bool withErrors = false);
        bool ValidateToken(string serviceId, string installationId, string oneTimeToken, TokenContext context);
        ConfigResponse Config(string serviceId, string installationId);
        /// <summary>
        /// Needs only the installation id; returns null on failure.
        /// </summary>
        string GenerateTrialToken(string installationId);
        string GeneratePaymentToken(string serviceId, string installationId);
    }

    /// <summary>
    /// Activate's result, where TargetUrl is the encrypted FTP URL with credentials and Message
    /// holds the error text when Valid is false.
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
    /// FTP credentials and address returned by registration, which Activate assembles into
    /// TargetUrl.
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
    /// Read from the appVersion field of a Login reply.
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

    public class BackupDescription
    {
        [Newtonsoft.Json.JsonProperty("mail_license_type")]
        public string MailLicenseType { get; set; }

        [Newtonsoft.Json.JsonProperty("mail_license_accounts")]
        public int MailLicenseAccounts { get; set; }
    }

    /// <summary>
    /// Info's reply; ValidTo stays DateTime.MinValue when valid_to is missing, which ExpireInfo
    /// treats as unknown.
    /// </summary>
    public class BackupInfo
    {
        [Newtonsoft.Json.JsonProperty("valid_to")]
        public DateTime ValidTo { get; set; }

        [Newtonsoft.Json.JsonProperty("desc")]
        public BackupDescription Description { get; set; }

        [Newtonsoft.Json.JsonProperty("quota")]
        public BackupQuota Quota { get; set; }

        [Newtonsoft.Json.JsonProperty("flags")]
        public ServiceFlags Flags { get; set; }

        [Newtonsoft.Json.JsonIgnore] 
        public bool Failed { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool ServiceOutdated { get; set; }
    }

    /// <summary>
    /// Copied into ExpireInfo as TrialService and TestService.
    /// </summary>
    public class ServiceFlags
    {
        [Newtonsoft.Json.JsonProperty("trial")]
        public bool Trial { get; set; }

        [Newtonsoft.Json.JsonProperty("test")]
        public bool Test { get; set; }
    }

    public class BackupQuota
    {
        [Newtonsoft.Json.JsonProperty("total")]
        public decimal Total { get; set; }

       [Newtonsoft.Json.JsonProperty("used")]
        public decimal Used { get; set; }
    }
}
