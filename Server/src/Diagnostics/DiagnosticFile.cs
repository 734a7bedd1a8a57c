/*
 * Describes the diagnostic report as plain data for Json.NET, plus the service that produces one.
 * The top-level sections carry fixed camelCase JSON keys. The nested classes have no attributes,
 * so they appear under their C# property names unless serializer settings say otherwise. Every
 * list and section is created empty up front, so a new report serializes with empty objects and
 * arrays instead of nulls.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Prisafen.CloudBackup.Diagnostics
{
    public interface IDiagnosticsService
    {
        DiagnosticFile GetDiagnosticFile(string userAgent);
    }

    /// <summary>
    /// The diagnostic report: application, system, error log, options without secrets, backups with
    /// their versions, and connectivity.
    /// </summary>
    public class DiagnosticFile
    {
        /// <summary>
        /// These keys hold even if a property is renamed; ErrorLogPositions, for example, is
        /// written as "errorLogs".
        /// </summary>
        [JsonProperty("appInfo")]
        public DiagnosticAppInfo AppInfo { get; set; } = new DiagnosticAppInfo();

        [JsonProperty("systemInfo")]
        public DiagnosticSystemInfo SystemInfo { get; set; } = new DiagnosticSystemInfo();

        [JsonProperty("errorLogs")]
        public List<ErrorLogPosition> ErrorLogPositions { get; set; } = new List<ErrorLogPosition>();

        [JsonProperty("options")]
        public List<OptionPosition> Options { get; set; } = new List<OptionPosition>();

        /// <summary>
        /// The property and its element type share the name BackupData; the JSON key is "backups".
        /// </summary>
        [JsonProperty("backups")]
        public List<BackupData> BackupData { get; set; } = new List<BackupData>();

        [JsonProperty("connectivity")]
        public DiagnosticConnectivity Connectivity { get; set; } = new DiagnosticConnectivity();
    }

    public class DiagnosticAppInfo
    {
        public bool HasServiceId { get; set; }
        public string ServiceId { get; set; }
        public string AppVersion { get; set; }
        public string AppCultureName { get; set; }
        public string ProcessDetails { get; set; }
        public bool HasInternetConnection { get; set; }
    }

    public class DiagnosticSystemInfo
    {
        public string SystemInstalledCultureName { get; set; }
        public string SystemUserCultureName { get; set; }
        public string OperatingSystemDescription { get; set; }
        public string UpdateFolder { get; set; }
        public string InstalledBaseDir { get; set; }
        public bool Is64BitOperatingSystem { get; set; }
        public string DotNetCoreVersion { get; set; }
        public string UserAgent { get; set; }
    }

    public class DiagnosticConnectivity
    {
        public string ApiConnectivity { get; set; }
        /// <summary>
        /// Unlike FtpIpConnectivity, which holds one string, this holds one string per entry.
        /// </summary>
        public List<string> ApiIpConnectivity { get; set; } = new List<string>();
        public string FtpConnectivity { get; set; }
        public string FtpIpConnectivity { get; set; }
    }

    public class ErrorLogPosition
    {
        public string BackupId { get; set; }
        /// <summary>
        /// Json.NET writes this as ISO 8601 text by default.
        /// </summary>
        public System.DateTime ErrorDateTime { get; set; }
        public string Exception { get; set; }
        public string Message { get; set; }
    }

    public class OptionPosition
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
