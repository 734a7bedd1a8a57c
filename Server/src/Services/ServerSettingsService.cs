/*
 * Serves the cloud-backup server settings and handles activation. GetSettings merges stored
 * settings into a name/value dictionary and adds computed flags for service id, passphrase,
 * running task, update state, expiration, trial and PPU status. Several of those flags come from
 * remote Activator calls and are only fetched when there is an internet connection. Activate and
 * the trial service both use SaveSaltIfNotExists, FindConfig and SaveBlockSize in that order: the
 * salt must exist before it is sent to the activator and the backend, and the block size depends
 * on FindConfig's result. UpdateSettings writes server-level values to the extra and application
 * settings and rebuilds the global settings array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Common.DynamicLoader;
using Common.Interface;
using Common.Logging;
using Common.Server;
using Common.Utility;
using Common.WebServer;
using Core;
using Prisafen.CloudBackup.Common.Activation;
using Server;

namespace Prisafen.CloudBackup.Server.Services
{
    public class ServerSettingsService : BaseService, IServerSettingsService
    {
        /// <summary>
        /// Builds the settings map returned to the client. Every computed flag is stored as a
        /// bool's ToString text ("True" or "False"), and the Set* helpers called at the end add
        /// more keys to the same dictionary.
        /// </summary>
        public Dictionary<string, string> GetSettings()
        {
            // Combines the settings stored under id -2 with the global settings whose names start
            // with "--". Names must be unique across the merged sequence, because ToDictionary
            // throws ArgumentException on a repeated key.
            var dict = global::Server
                .Program
                .DataConnection.GetSettings(-2L)
                .Where(x => !string.IsNullOrWhiteSpace(x.Name)).Union(global::Server.Program.DataConnection.Settings
                    .Where(x => !string.IsNullOrWhiteSpace(x.Name) && x.Name.StartsWith("--", StringComparison.Ordinal)))
                .ToDictionary(x => x.Name, x => x.Value);

            dict.TryGetValue("cloud-backup-service-id", out var serviceId);

            // A service id stored among the settings takes precedence and the application setting
            // is the fallback; the resulting id is what the expiration, service and PPU helpers
            // receive.
            if (string.IsNullOrWhiteSpace(serviceId))
            {
                serviceId = global::Server.Program.DataConnection.ApplicationSettings.ServiceId;
            }

            // Only whether an id exists is exposed here, not the id itself.
            dict["cloud-backup-has-service-id"] = (!string.IsNullOrWhiteSpace(serviceId)).ToString();

            dict.TryGetValue("cloud-backup-passphrase", out var passphrase);

            var hasPassphrase = !string.IsNullOrWhiteSpace(passphrase);

            dict["cloud-backup-has-passphrase"] = hasPassphrase.ToString();
            

            // When the work thread has no current task, this key holds a null value.
            dict["cloud-backup-running-task-id"] = global::Server.Program.WorkThread.CurrentTask?.TaskID.ToString();

            
            // Keys written below this call are added after it, so SanitizeSettings does not see
            // them.
            ProgramExtender.ExtraServerSettings?.SanitizeSettings(dict);

            // With a passphrase, only the hidden-update flag can be true, and it comes from a
            // check for a mandatory new version. Without a passphrase, only the mandatory-update
            // flag can be true, and it is taken from IsCurrentNewer.
            if (hasPassphrase)
            {
                var appVersion = UpdateHelper.GetAppVersion();

                dict["cloud-backup-mandatory-update"] = false.ToString();
 
                dict["cloud-backup-hidden-update"] =
                    UpdateHelper.CheckIfNewVersionIsAvailable(UpdateType.Mandatory, appVersion).ToString();

                dict["cloud-backup-normal-update"] = false.ToString();
                
            }
            else
            {
                dict["cloud-backup-mandatory-update"] =
                    UpdateHelper.IsCurrentNewer().ToString();

                dict["cloud-backup-hidden-update"] = false.ToString();

                dict["cloud-backup-normal-update"] = false.ToString();
            }
            // Expiration info runs first because it may call Clear on the extra settings, which
            // happens before SetServiceInfo reads IsTrial and IsPpuService.
            SetExpirationInfo(dict, serviceId);
            SetServiceInfo(dict, serviceId);
            if (ProgramExtender.ExtraServerSettings.IsPpuService)
            {
                SetPpuInfo(dict, serviceId);
            }

            return dict;
        }

        /// <summary>
        /// Activates the service with the remote activator and returns whether an existing remote
        /// config.json was found. An invalid response throws a plain Exception carrying the
        /// activator's message. Other errors propagate, except TrialAlreadyUsedException, which
        /// becomes a ServiceException.
        /// </summary>
        public bool Activate(string activationCode, string serviceId)
        {
            try
            {
                var foundConfig = false;

                // The salt must exist before it is passed to Activator.Activate and, through
                // FindConfig, to the backend.
                SaveSaltIfNotExists();

                var installationId = global::Server.Program.InstallationId;

                var activationResponse = Activator.Activate(activationCode, serviceId, installationId,
                    global::Server.Program.DataConnection.ApplicationSettings.PasswordSalt);

                if (!activationResponse.Valid)
                {
                    throw new Exception("Service activation failed. " + activationResponse.Message);
                }

                // This is assigned before FindConfig runs, so the PPU flag stays set even if the
                // config search throws.
                ProgramExtender.ExtraServerSettings.IsPpuService =
                    CloudBackup.Common.Utility.PpuService.IsPpuService(serviceId, installationId);

                foundConfig = FindConfig(activationResponse.TargetUrl);

                // These three assignments happen only after FindConfig returns, so a backend that
                // throws leaves ActivationVerified and TargetUrl unchanged.
                ProgramExtender.ExtraServerSettings.ActivationVerified = true;
                global::Server.Program.DataConnection.ApplicationSettings.TargetUrl = activationResponse.TargetUrl;
                ProgramExtender.ExtraServerSettings.FoundConfigs = foundConfig;

                // A found config clears the default block size; otherwise the default volume size
                // is stored.
                SaveBlockSize(foundConfig);

                return foundConfig;
            }
            catch (TrialAlreadyUsedException)
            {
                throw new ServiceException("Trial already used.");
            }
        }

        private static readonly string LogTag = Log.LogTagFromType<ServerSettingsService>();

        /// <summary>
        /// Looks for a config.json inside any top-level folder of the backend at targetUrl and
        /// returns true on the first one that downloads.
        /// </summary>
        public bool FindConfig(string targetUrl)
        {
            // The backend receives the application's password salt as a flag.
            var flags = new Dictionary<string, string>
            {
                { "password-salt", global::Server.Program.DataConnection.ApplicationSettings.PasswordSalt }
            };

            var maxRetries = 5;
            // The "$dir$" placeholder is removed from the URL before the backend is loaded. The
            // using block disposes the backend on every exit, including the early return.
            using (var backend = BackendLoader.GetBackend(targetUrl.Replace("$dir$", ""), flags))
			{   
                // Makes up to five attempts. A listing that completes without finding a config
                // does not end the loop, so a backend with no config.json is listed five times,
                // with four one-second pauses, before false is returned.
                for (var i = 1; i <= maxRetries; i++)
                {
                    if (i != 1)
                        Thread.Sleep(1000); //1 second sleep after every failure, maybe it is some network issue

                    try
                    {
                        foreach (var file in backend.List())
                        {
                            // Only folders other than "." and ".." are probed.
                            if (file.IsFolder && file.Name != "." && file.Name != "..")
                            {
                                // The download goes to a throwaway temp file because only whether
                                // Get succeeds matters. The finally block deletes the file even
                                // after the return.
                                var tmp = System.IO.Path.GetTempFileName();
                                try
                                {
                                    backend.Get(file.Name + "/config.json", tmp);
                                    return true;
                                }
                                catch (Exception ex)
                                {
                                    // A failure for one folder is logged as a warning, and the
                                    // search moves on to the next folder within the same attempt.
                                    Log.WriteWarningMessage(LogTag, "FindConfig", ex,
                                        "Could not get remote config.json, assuming there is none.");
                                }
                                finally
                                {
                                    if (System.IO.File.Exists(tmp))
                                        System.IO.File.Delete(tmp);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure in List, or anything else escaping the folder loop, is logged
                        // with the attempt count. Attempts 1 to 4 continue after the pause, and
                        // the fifth rethrows the original exception.
                        Log.WriteErrorMessage(LogTag, "FindConfig", e,
                            "Could not list files or get remote config.json in {0} of {1} tries.", i, maxRetries);
                        if (i == maxRetries)
                        {
                            throw;
                        }
                    }
                }
			}

            return false;
        }

        /// <summary>
        /// Creates the password salt as a new GUID string only when none is stored, so repeated
        /// activations keep the same salt.
        /// </summary>
        public void SaveSaltIfNotExists()
        {
            if (string.IsNullOrEmpty(global::Server.Program.DataConnection.ApplicationSettings.PasswordSalt))
                global::Server.Program.DataConnection.ApplicationSettings.PasswordSalt = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Null is stored when a remote config was found. The DblockSize endpoint treats an empty
        /// stored value as equal to the default volume size when comparing sizes.
        /// </summary>
        public void SaveBlockSize(bool foundConfig)
        {
            global::Server.Program.DataConnection.ApplicationSettings.DefaultDblockSize =
                foundConfig ? null : Options.DefaultVolumeSize;
        }

        /// <summary>
        /// Drops the certificate, activation code and token entries from a settings map.
        /// Dictionary.Remove does nothing for absent keys, so any subset of them may be present.
        /// </summary>
        public void RemoveUnnecessarySettings(Dictionary<string, string> serverSettings)
        {
            serverSettings.Remove("server-ssl-certificate");
            serverSettings.Remove("ServerSSLCertificate");
            serverSettings.Remove("cloud-backup-activation-code");
            serverSettings.Remove("token");
        }

        /// <summary>
        /// serverSettings are applied to both the extra settings and the application settings.
        /// globalSettings are merged by name into the stored global settings, and a null value
        /// deletes that entry.
        /// </summary>
        public void UpdateSettings(Dictionary<string, string> serverSettings,
            IEnumerable<KeyValuePair<string, string>> globalSettings)
        {
            if (serverSettings.Any())
            {
                ProgramExtender.ExtraServerSettings.UpdateSettings(serverSettings, false);
                global::Server.Program.DataConnection.ApplicationSettings.UpdateSettings(serverSettings, false);
            }

            // Materializes the sequence once, so Any and foreach do not enumerate it twice.
            var settings = globalSettings as KeyValuePair<string, string>[] ?? globalSettings.ToArray();
            if (settings.Any())
            {
                // Keyed by setting name. Existing Setting objects are reused, so an update changes
                // their Value in place rather than replacing them.
                var dict = global::Server.Program.DataConnection.Settings.ToDictionary(x => x.Name, x => x);
                foreach (var setting in settings)
                {
                    if (setting.Value == null)
                    {
                        dict.Remove(setting.Key);
                        continue;
                    }

                    if (dict.ContainsKey(setting.Key))
                    {
                        dict[setting.Key].Value = setting.Value;
                    }
                    else
                    {
                        dict[setting.Key] = new global::Server.Database.Setting { Name = setting.Key, Value = setting.Value };
                    }
                }

                // Assigning the new array is the step that applies additions and deletions to
                // DataConnection.Settings.
                global::Server.Program.DataConnection.Settings = dict.Select(x => x.Value).ToArray();
            }
        }

        /// <summary>
        /// Returns the part before the first dot: "abc.def.g" gives "abc", "abc" stays "abc", and
        /// null or whitespace gives an empty string.
        /// </summary>
        public string GetServiceId(string serviceId)
        {
            if (string.IsNullOrWhiteSpace(serviceId))
            {
                return string.Empty;
            }

            var dotIndex = serviceId.IndexOf(".", StringComparison.Ordinal);
            if (dotIndex == -1)
            {
                return serviceId;
            }

            return serviceId.Substring(0, dotIndex);
        }

        public string GetExtraSettingName(ExtraSettingType extraSettingType)
        {
            return ExtraServerSettings.GetExtraSettingName(extraSettingType);
        }

        /// <summary>
        /// Adds expiry, renewal-link and activity flags. Remote data is fetched only when there is
        /// an internet connection and a service id; otherwise the expiry flags keep their false or
        /// empty defaults.
        /// </summary>
        private void SetExpirationInfo(Dictionary<string, string> dict, string serviceId)
        {
            var expired = false;
            var expireSoon = false;
            var expireInfoFailed = false;
            DateTime? validTo = null;

            if (Utility.HasInternetConnection() && !string.IsNullOrWhiteSpace(serviceId))
            {
                try
                {
                    // Login runs before ExpireInfo. An unauthorized response marks the service as
                    // removed and clears the extra settings. Any other exception leaves both this
                    // method and GetSettings.
                    Activator.Login(serviceId, global::Server.Program.InstallationId);

                    var expireInfo = Activator.ExpireInfo(serviceId, global::Server.Program.InstallationId);
                    // The renewal link is generated from the expiry info and then read back from
                    // the application settings.
                    ProgramExtender.GenerateServiceRenewalLink(expireInfo);

                    // LiveControl is updated with the expiry state here, so every GetSettings call
                    // made with a connection refreshes it.
                    global::Server.Program.LiveControl.ServiceExpired = expireInfo.Expired;
                    expired = expireInfo.Expired;
                    expireSoon = expireInfo.ExpireSoon;
                    expireInfoFailed = expireInfo.Failed;
                    validTo = expireInfo.ValidTo;

                    dict["service-renewal-link"] =
                        global::Server.Program.DataConnection.ApplicationSettings.ServiceRenewalLink;
                }
                catch (CloudBackupUnauthorizedException)
                {
                    dict["cloud-backup-service-removed"] = true.ToString();
                    ProgramExtender.ExtraServerSettings.Clear();
                }
            }

            dict["cloud-backup-service-expired"] = expired.ToString();

            dict["cloud-backup-service-expires"] = expireSoon.ToString();

            dict["cloud-backup-service-expire-info-failed"] = expireInfoFailed.ToString();

            // Formatted as year-month-day, or empty when no date was fetched.
            dict["cloud-backup-service-expiry-date"] = validTo.HasValue ? $"{validTo.Value:yyyy-MM-dd}" : string.Empty;

            // The configured interval is parsed and sent to the client in milliseconds.
            dict["cloud-backup-expire-check-interval"] =
                Timeparser.ParseTimeSpan(ProgramExtender.ExtraServerSettings.ExpireCheckInterval).TotalMilliseconds
                    .ToString();

            dict["cloud-backup-changing-passwords"] =
                global::Server.Program.ServiceProvider.ChangePasswordService.IsChangePasswordProcessOnGoing().ToString();

            dict["cloud-backup-changing-dblock-size"] = IsChangeBlockSizeProcessOnGoing().ToString();

            dict["cloud-backup-has-running-task"] = (global::Server.Program.WorkThread.CurrentTask == null)
                    ? bool.FalseString
                    : bool.TrueString;

            // True only while the current task is a remove-all-remote-filesets operation.
            dict["cloud-backup-remove-remote-backups"] = (global::Server.Program.WorkThread.CurrentTask != null && global::Server.Program.WorkThread.CurrentTask.Operation == global::Common.Serialization.OperationType.Operation_RemoveAllRemoteFilesets)
                    ? bool.TrueString
                    : bool.FalseString;
        }

        /// <summary>
        /// Reports the PPU service as inactive when the PPU link is non-empty after it has been
        /// regenerated.
        /// </summary>
        private void SetPpuInfo(Dictionary<string, string> dict, string serviceId)
        {
            var inactive = false;
            if (Utility.HasInternetConnection() && !string.IsNullOrWhiteSpace(serviceId))
            {
                try
                {
                    // Captured before GeneratePpuLink runs: the service counted as inactive if a
                    // link already existed and live control was paused.
                    var wasInactive = !string.IsNullOrEmpty(global::Server.Program.DataConnection.ApplicationSettings.PpuLink) &&
                                      global::Server.Program.LiveControl.State == global::Server.LiveControls.LiveControlState.Paused;
                    ProgramExtender.GeneratePpuLink();

                    inactive = !string.IsNullOrEmpty(global::Server.Program.DataConnection.ApplicationSettings.PpuLink);

                    // When the link disappears after regeneration, live control is resumed; a new
                    // link does not pause it here.
                    if (wasInactive && !inactive)
                    {
                        global::Server.Program.LiveControl.Resume();
                    }

                    dict["service-recharge-link"] =
                        global::Server.Program.DataConnection.ApplicationSettings.PpuLink;
                }
                catch
                {
                }
            }

            // Any exception in the block above is ignored, so inactive keeps its last assigned
            // value and the flags below are still written.
            dict["cloud-backup-service-inactive"] = inactive.ToString();

            dict["cloud-backup-inactive-check-interval"] =
                Timeparser.ParseTimeSpan(ProgramExtender.ExtraServerSettings.PpuCheckInterval).TotalMilliseconds
                    .ToString();
        }

        /// <summary>
        /// Adds the trial, PPU, test and mail-account flags. Without a connection or a service id,
        /// none of these keys is written.
        /// </summary>
        private void SetServiceInfo(Dictionary<string, string> dict, string serviceId)
        {
            //this is for trial status
            if (Utility.HasInternetConnection() && !string.IsNullOrWhiteSpace(serviceId))
            {
                var installationId = global::Server.Program.InstallationId;

                var backupInfo = Activator.Info(serviceId, installationId);

                // A failed Info call leaves the stored IsTrial value in place, and that stored
                // value is what gets reported.
                if (!backupInfo.Failed)
                {
                    ProgramExtender.ExtraServerSettings.IsTrial = backupInfo.Flags.Trial;
                }

                dict["cloud-backup-trial"] =
                    ProgramExtender.ExtraServerSettings.IsTrial.ToString();

                dict["cloud-backup-ppu"] =
                    ProgramExtender.ExtraServerSettings.IsPpuService.ToString();

                // Test is reported as true when the response carries no flags.
                dict["cloud-backup-test"] = backupInfo.Flags == null ? bool.TrueString : backupInfo.Flags.Test.ToString();

                // This flag is always written as false.
                dict["mail-backup-accounts-exceeded"] = bool.FalseString;
            }
        }

        /// <summary>
        /// True when any local backup's metadata has ChangingDblockSize set to "True"; a missing
        /// metadata map or a missing key counts as not changing.
        /// </summary>
        private bool IsChangeBlockSizeProcessOnGoing()
        {
            return global::Server.Program.DataConnection.Backups.Any(x =>
                x.Metadata != null && x.Metadata.ContainsKey("ChangingDblockSize") &&
                x.Metadata["ChangingDblockSize"] == bool.TrueString);
        }
    }
}
