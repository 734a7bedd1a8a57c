/*
 * Builds a diagnostic report with app and system details, stored error logs, settings with secret
 * entries left out, per-backup schedules and version lists, and connectivity probes. Settings come
 * from the set stored under id -2, joined with global settings whose names start with "--". These
 * settings drive the service-id lookup, the option dump and the credentials check. Connectivity is
 * probed against the API domain and each of its resolved addresses. When credentials and a target
 * URL exist, it is also probed against the storage backend and the first address behind it. Probe
 * failures are written into the report as text rather than thrown.
 */
namespace Prisafen.CloudBackup.Server.Services;

using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using CloudBackup.Common;
using CloudBackup.Common.Encryption;
using CloudBackup.Common.Server;
using CloudBackup.Diagnostics;
using global::Common;
using global::Common.AutoUpdater;
using global::Common.DynamicLoader;
using global::Common.Interface;
using global::Common.Logging;
using global::Common.Serialization;
using global::Common.Utility;
using global::Server;
using global::Server.Database;

public class DiagnosticsService : BaseService, IDiagnosticsService
{
    public DiagnosticFile GetDiagnosticFile(string userAgent)
    {
        // Get settings
        var options = Program.DataConnection.GetSettings(-2)
            .Where(x => !string.IsNullOrWhiteSpace(x.Name))
            .Union(Program.DataConnection.Settings.Where(x => !string.IsNullOrWhiteSpace(x.Name) && x.Name.StartsWith("--", StringComparison.Ordinal)))
            .ToDictionary(x => x.Name, x => x.Value);

        var diagnosticFile = new DiagnosticFile();
        // A service id in the settings wins. The application settings supply it only when that
        // entry is missing or blank, and HasServiceId records whether either source gave one.
        options.TryGetValue("cloud-backup-service-id", out var svcId);
        if (string.IsNullOrWhiteSpace(svcId))
        {
            svcId = Program.DataConnection.ApplicationSettings.ServiceId;
        }

        diagnosticFile.AppInfo.HasServiceId = !string.IsNullOrWhiteSpace(svcId);

        var entryAssembly = Assembly.GetEntryAssembly()!;
        var assemblyName = entryAssembly.GetName();
        diagnosticFile.AppInfo.AppVersion = assemblyName.Version?.ToString();
        diagnosticFile.AppInfo.AppCultureName = CloudBackupApp.CloudBackupAppCultureName;
        diagnosticFile.SystemInfo.SystemInstalledCultureName = CultureInfo.InstalledUICulture.Name;
        diagnosticFile.SystemInfo.SystemUserCultureName = CloudBackupApp.UserSystemUICulture;
        if (!string.IsNullOrWhiteSpace(svcId))
        {
            diagnosticFile.AppInfo.ServiceId = svcId;
        }

        // Every process named like the entry assembly overwrites the details, so with several
        // matches the last one enumerated is reported. With no match, the assembly name is used
        // instead.
        foreach (var proc in Process.GetProcesses())
        {
            if (proc.ProcessName == assemblyName.Name)
            {
                diagnosticFile.AppInfo.ProcessDetails = $"Process running since: {proc.StartTime} with id: {proc.Id}, virtual memory size: {proc.VirtualMemorySize64}";
            }
        }

        if (string.IsNullOrEmpty(diagnosticFile.AppInfo.ProcessDetails))
        {
            diagnosticFile.AppInfo.ProcessDetails = assemblyName.Name;
        }

        diagnosticFile.AppInfo.HasInternetConnection = Utility.HasInternetConnection();
        diagnosticFile.SystemInfo.OperatingSystemDescription = RuntimeInformation.OSDescription;
        diagnosticFile.SystemInfo.UpdateFolder = UpdaterManager.INSTALLDIR;
        diagnosticFile.SystemInfo.InstalledBaseDir = UpdaterManager.InstalledBaseDir;
        diagnosticFile.SystemInfo.Is64BitOperatingSystem = Environment.Is64BitOperatingSystem;
        diagnosticFile.SystemInfo.DotNetCoreVersion = Environment.Version.ToString();
        diagnosticFile.SystemInfo.UserAgent = userAgent;

        // Write error log
        foreach (var log in Program.DataConnection.ErrorLogs)
        {
            // Every stored error log is copied, with its backup id turned into text.
            diagnosticFile.ErrorLogPositions.Add(new ErrorLogPosition
            {
                BackupId = log.BackupID.ToString(),
                ErrorDateTime = log.TimeStamp,
                Exception = log.Exception,
                Message = log.Message
            });
        }

        // Write options
        foreach (var kvp in options)
        {
            // Keys are compared with case-sensitive Equals, so only these exact spellings are left
            // out. The target URL is kept but passed through GetTargetUrlWithPasswordStripped.
            if (!kvp.Key.Equals("passphrase") &&
                !kvp.Key.Equals("password-salt") &&
                !kvp.Key.Equals("cloud-backup-passphrase") &&
                !kvp.Key.Equals("server-passphrase") &&
                !kvp.Key.Equals("server-passphrase-salt") &&
                !kvp.Key.Equals("cloud-backup-activation-code") &&
                !kvp.Key.Equals("cloud-backup-prev-passphrase"))
            {
                if (kvp.Key.Equals("cloud-backup-target-url"))
                {
                    diagnosticFile.Options.Add(new OptionPosition { Name = kvp.Key, Value = new CloudBackupEncryption().GetTargetUrlWithPasswordStripped(kvp.Value) });
                }
                else
                {
                    diagnosticFile.Options.Add(new OptionPosition { Name = kvp.Key, Value = kvp.Value });
                }
            }
        }

        // Write information about backups
        foreach (var item in Program.DataConnection.Backups)
        {
            // Get schedule if any
            var scheduleIds = Program.DataConnection.GetScheduleIDsFromTags(new[] { "ID=" + item.ID });
            // Only the first schedule tagged with this backup's ID is reported, and the cast
            // throws if the returned object is not a Schedule.
            var schedule = scheduleIds.Any() ? (Schedule)Program.DataConnection.GetSchedule(scheduleIds.First()) : null;

            // Asks for the fileset list only, with the local database enabled. Runner.Run executes
            // it synchronously, and the resulting filesets become the backup's Versions, or null
            // when there are none.
            var repairOptions = new Dictionary<string, string> { { "list-sets-only", "true" }, { "no-local-db", "false" } };
            var runTask = Runner.CreateTask(OperationType.List, item, repairOptions);

            var list = Runner.Run(runTask, false) as IListResults;

            diagnosticFile.BackupData.Add(new BackupData
            {
                Id = item.ID,
                Name = item.Name,
                Metadata = item.Metadata,
                BackupDataSchedule = schedule != null
                    ? new()
                    {
                        LastRun = schedule.LastRun,
                        Repeat = schedule.Repeat,
                        Rule = schedule.Rule,
                        Time = schedule.Time
                    }
                    : null,
                Versions = list.Filesets?.Select(v => new VersionData
                {
                    Time = v.Time,
                    Version = v.Version
                }).ToList()
            });
        }

        /*
         * Connectivity test
         */
        var apiDomain = $"api.{CloudBackupApp.CloudBackupAppBackendDomain}";
        // The API is probed by host name with default certificate checks, so this entry reflects
        // name resolution and TLS together.
        var apiAliveUrl = $"https://{apiDomain}/alive";

        try
        {
            var responseString = this.GetApiAliveResponseString(apiAliveUrl, false);
            diagnosticFile.Connectivity.ApiConnectivity = $"{apiDomain} {responseString}";
        }
        catch (Exception aliveEx)
        {
            // Recording the message next to the domain keeps the report complete when the API is
            // unreachable.
            diagnosticFile.Connectivity.ApiConnectivity = $"{apiDomain} Failed: {aliveEx.Message}";
        }

        // Each resolved address is probed on its own so the report shows which one fails. A
        // failed lookup is recorded and leaves no address to probe.
        IPAddress[] addressList;
        try
        {
            addressList = Dns.GetHostEntry(apiDomain).AddressList;
        }
        catch (Exception dnsEx)
        {
            addressList = Array.Empty<IPAddress>();
            diagnosticFile.Connectivity.ApiIpConnectivity.Add($"{apiDomain} Failed: {dnsEx.Message}");
        }
        foreach (var ipAdr in addressList)
        {
            try
            {
                // A certificate cannot name a bare IP address, so this probe passes ignoreSsl to
                // accept a name mismatch.
                var url = $"https://{ipAdr}/alive";
                var responseStr = this.GetApiAliveResponseString(url, true);
                diagnosticFile.Connectivity.ApiIpConnectivity.Add($"{ipAdr} {responseStr}");
            }
            catch (Exception ipEx)
            {
                diagnosticFile.Connectivity.ApiIpConnectivity.Add($"{ipAdr} Failed: {ipEx.Message}");
            }
        }

        // Test if we got credentials; without them the storage is not probed
        var hasCredentials = options.ContainsKey("cloud-backup-passphrase");
        var extraOptions = new Dictionary<string, string> { { "password-salt", Program.DataConnection.ApplicationSettings.PasswordSalt } };
        // Needs both a stored passphrase setting and a target URL. The $dir$ placeholder is
        // removed from the URL before the backend is loaded, and the backend is disposed at the
        // end of the block.
        if (hasCredentials && !string.IsNullOrEmpty(Program.DataConnection.ApplicationSettings.TargetUrl))
        {
            using var backend = BackendLoader.GetBackend(Program.DataConnection.ApplicationSettings.TargetUrl.Replace("$dir$", ""), extraOptions);
            var ipList = new List<IPAddress>();

            try
            {
                backend.Test();
                var backendDnsName = backend.DNSName ?? Array.Empty<string>();
                // The status is the first DNS name followed by OK, or just OK when the backend
                // reports no name. Hostnames are resolved only after Test succeeds, and a resolve
                // failure then overwrites this status with the failure text.
                diagnosticFile.Connectivity.FtpConnectivity = (backendDnsName.Length > 0 ? backendDnsName[0] + " " : string.Empty) + "OK";

                foreach (var hostname in backendDnsName)
                {
                    if (!string.IsNullOrWhiteSpace(hostname))
                    {
                        ipList.AddRange(Dns.GetHostEntry(hostname).AddressList.ToList());
                    }
                }
            }
            catch (Exception ftpConEx)
            {
                diagnosticFile.Connectivity.FtpConnectivity = "Failed: " + ftpConEx.Message;
            }

            // Only the first collected address is probed because the loop breaks after one
            // attempt. The request lists the root on port 21 with no credentials set. A
            // NotLoggedIn reply therefore counts as reachable, and any other error is recorded as
            // failed.
            foreach (var ftpIp in ipList)
            {
                try
                {
                    var request = (FtpWebRequest)WebRequest.Create($"ftp://{ftpIp}:21/");
                    request.Method = WebRequestMethods.Ftp.ListDirectory;
                    using (request.GetResponse())
                    {
                    }
                }
                catch (Exception ftpEx)
                {
                    if (ftpEx is WebException ftpWe)
                    {
                        if (ftpWe.Response is FtpWebResponse ftpResponse && ftpResponse.StatusCode == FtpStatusCode.NotLoggedIn)
                        {
                            diagnosticFile.Connectivity.FtpIpConnectivity = $"{ftpIp} OK";
                        }
                        else
                        {
                            diagnosticFile.Connectivity.FtpIpConnectivity = $"{ftpIp} Failed: {ftpEx.Message}";
                        }
                    }
                    else
                    {
                        diagnosticFile.Connectivity.FtpIpConnectivity = $"{ftpIp} Failed: {ftpEx.Message}";
                    }
                }

                break;
            }
        }

        return diagnosticFile;
    }

    /// <summary>
    /// Issues a GET and blocks on the body text. Network failures and error status codes surface as
    /// exceptions, wrapped in AggregateException by Result, which the callers record. With
    /// ignoreSsl the certificate is accepted when validation reports no error or only a name
    /// mismatch; any other policy error rejects it.
    /// </summary>
    private string GetApiAliveResponseString(string host, bool ignoreSsl)
    {
        var handler = new HttpClientHandler();
        if (ignoreSsl)
        {
            handler.ClientCertificateOptions = ClientCertificateOption.Manual;
            handler.ServerCertificateCustomValidationCallback = (HttpRequestMessage httpRequestMessage, X509Certificate2? cert, X509Chain? cetChain, SslPolicyErrors policyErrors) =>
                policyErrors == SslPolicyErrors.None || policyErrors == SslPolicyErrors.RemoteCertificateNameMismatch;
        }

        using var client = new HttpClient(handler);

        return client.GetStringAsync(host).Result;
    }
}
