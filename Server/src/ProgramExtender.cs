/*
 * Runs the server's start-up extensions. Startup implements IServerStartup and hands each stage to
 * ProgramExtender, except service set-up, which builds the ServiceProvider itself. Initialize sets
 * the installation id and the internet-check thread. Run then loads ExtraServerSettings and starts
 * the background loops, all sharing one cancellation token. After that it makes one-shot passes
 * over the stored backups and the mail logs, and CleanUp cancels the token. UpdateHelper compares
 * the version reported at login with the running assembly's version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.AutoUpdater;
using Common.Interface;
using Common.Logging;
using Common.Serialization;
using Common.Server;
using Common.Utility;
using Prisafen.CloudBackup.Common.Activation;
using Prisafen.CloudBackup.Common.Encryption;
using Prisafen.CloudBackup.Common.Utility;
using Prisafen.CloudBackup.Server.Services;
using Prisafen.CloudBackup.Server.Threads;
using Server;
using Server.LiveControls;
using Utility = Common.Utility.Utility;
using ServiceProvider = Server.ServiceProvider;
using BackupDefaultsService = Server.Services.BackupDefaultsService;
using FileSystemService = Server.Services.FileSystemService;

namespace Prisafen.CloudBackup.Server
{
    /// <summary>
    /// Holds the start-up logic and the shared state of the extensions. All its members are static,
    /// so the state lasts for the whole process.
    /// </summary>
    public class ProgramExtender
    {
        /// <summary>
        /// These are handles to the loops started in Run. Each one ends, usually as canceled, once
        /// CleanUp cancels the shared token.
        /// </summary>
        public static Task ServiceExpire;
        public static Task ServiceExpired;
        public static Task TrialActive;
        public static Task IncompleteBackupsChecker;
        public static Task InternetCheck;
        public static Task PpuTopupNeeded;
        public static Task MailLogs;

        /// <summary>
        /// This filter's expression is the FilterGroup.No value wrapped in one pair of braces.
        /// CheckDefaultFilters checks whether a filter is present by comparing this string exactly.
        /// </summary>
        private static readonly IFilter DefaultServerFilter = new Filter
        {
            Expression = $"{{{FilterGroup.No}}}"
        };

        /// <summary>
        /// One source serves every loop started in Run. After CleanUp disposes it, reading Token
        /// throws ObjectDisposedException, so Run cannot be called again after CleanUp.
        /// </summary>
        private static readonly CancellationTokenSource ThreadsCancellationTokenSource = new();
        /// <summary>
        /// Stays null until Run assigns it. CheckPpuStatusThread reads it through ProgramExtender.
        /// </summary>
        public static ExtraServerSettings ExtraServerSettings { get; private set; }

        /// <summary>
        /// Startup.InitializeExtensions calls this. The installation id becomes the "sid" value in
        /// task data and is passed to the activator calls.
        /// </summary>
        public static void Initialize()
        {
            Program.InstallationId = InstallationIdGenerator.Generate();
            Utility.InternetCheckThread = new InternetCheckThread();
        }

        public static void Run()
        {
            // This has to be assigned before the loops below start, because the Ppu loop reads it
            // through ProgramExtender.
            ExtraServerSettings = new ExtraServerSettings(Program.DataConnection);

            // The tasks are started and not awaited, so the loops run alongside the passes below,
            // and Run returns as soon as those passes finish.
            InternetCheck = Task.Run(() => Utility.InternetCheckThread.RunAsync(ThreadsCancellationTokenSource.Token));
            IncompleteBackupsChecker = Task.Run(
                () => new IncompleteBackupsCheckThread().RunAsync(ThreadsCancellationTokenSource.Token));
            ServiceExpire = Task.Run(() => new ServiceExpireThread().RunAsync(ThreadsCancellationTokenSource.Token));
            ServiceExpired = Task.Run(() => new ServiceExpiredThread().RunAsync(ThreadsCancellationTokenSource.Token));
            TrialActive = Task.Run(() => new TrialActiveThread().RunAsync(ThreadsCancellationTokenSource.Token));
            PpuTopupNeeded = Task.Run(() => new CheckPpuStatusThread().RunAsync(ThreadsCancellationTokenSource.Token));
            MailLogs = Task.Run(() => new MailLogsThread().RunAsync(ThreadsCancellationTokenSource.Token));

            // The passes run one after another on the calling thread. Interrupted block-size
            // changes are handed over before any pending change is started.
            RepairBackups();
            RestoreLastPausedBackups();
            FixMetadataIfNecessary();
            CheckDefaultFilters();
            CheckForInterruptedBlockSizeChangeBackups();
            ChangePendingBlockSizeForBackups();
            DeleteOldMailLogs();
            CutMailLogs();
        }

        public static void CleanUp()
        {
            ThreadsCancellationTokenSource.Cancel();
            ThreadsCancellationTokenSource.Dispose();
        }

        public static void GenerateServiceRenewalLink(ExpireInfo expireInfo) =>
            LinkGenerationService.GenerateServiceRenewalLink(expireInfo);

        public static void GeneratePpuLink() => LinkGenerationService.GeneratePpuLink();

        /// <summary>
        /// Queues a BackupRepair task for each id from GetBackupToRepair whose backup still exists
        /// and has a FailureReason; the reason is passed on as "failure-reason". Ids without a
        /// stored backup or a reason are skipped.
        /// </summary>
        private static void RepairBackups()
        {
            foreach (var backupId in Program.DataConnection.GetBackupToRepair())
            {
                var dbBackup = Program.DataConnection.GetBackup(backupId);
                if (dbBackup == null ||
                    !dbBackup.Metadata.ContainsKey("FailureReason"))
                    continue;
                dbBackup.Metadata.TryGetValue("FailureReason", out var failureReason);
                var data = new Dictionary<string, string>
                {
                    ["sid"] = Program.InstallationId,
                    ["tid"] = Program.DataConnection.ApplicationSettings.ServiceId,
                    ["failure-reason"] = failureReason
                };
                Program.WorkThread.AddTask(
                    Runner.CreateTask(OperationType.BackupRepair, dbBackup, data),
                    true);
            }

            // Signals once after the loop, even when no task was queued.
            Program.StatusEventNotifyer.SignalNewEvent();
        }

        /// <summary>
        /// Resumes the backups listed in the LastPausedBackups setting. This happens only while
        /// live control is Running and the list is not empty.
        /// </summary>
        private static void RestoreLastPausedBackups()
        {
            if (Program.LiveControl.State == LiveControlState.Running &&
                !string.IsNullOrEmpty(Program.DataConnection.ApplicationSettings.LastPausedBackups))
            {
                // The setting is a comma-separated list of backup ids. Ids with no stored backup
                // are skipped.
                foreach (var dbBackupId in Program.DataConnection.ApplicationSettings.LastPausedBackups.Split(','))
                {
                    var dbBackup = Program.DataConnection.GetBackup(dbBackupId);
                    if (dbBackup == null) continue;
                    dbBackup.Metadata.TryGetValue("Aborted", out var aborted);
                    // A backup runs when Aborted is missing, empty or exactly "False", the value
                    // bool.ToString gives. For example, "false" or "True" skips it.
                    if (string.IsNullOrEmpty(aborted) || aborted == false.ToString())
                    {
                        var data = new Dictionary<string, string>
                        {
                            ["sid"] = Program.InstallationId,
                            ["tid"] = Program.DataConnection.ApplicationSettings.ServiceId
                        };
                        var backupService = new BackupService();
                        backupService.RunBackup(dbBackup, data);
                    }
                }

                Program.StatusEventNotifyer.SignalNewEvent();
                // The list is cleared only in the running branch. If live control is not Running,
                // the list is kept for the next start.
                Program.DataConnection.ApplicationSettings.LastPausedBackups = string.Empty;
            }
        }

        /// <summary>
        /// Sets RunIfRestartFlagChanged and RunIfRestart to "true" on each backup whose flag is
        /// missing or exactly "false". Once the flag is "true", later starts leave RunIfRestart
        /// alone. A value such as "False" does not match and is left as it is.
        /// </summary>
        private static void FixMetadataIfNecessary()
        {
            var backupIds = Program.DataConnection.Backups.Select(x => x.ID);
            foreach (var backupId in backupIds)
            {
                var backup = Program.DataConnection.GetBackup(backupId);
                if (backup == null)
                    continue;
                if (!backup.Metadata.ContainsKey("RunIfRestartFlagChanged") ||
                    backup.Metadata["RunIfRestartFlagChanged"] == false.ToString().ToLower())
                {
                    backup.Metadata["RunIfRestartFlagChanged"] = true.ToString().ToLower();
                    backup.Metadata["RunIfRestart"] = true.ToString().ToLower();
                    Program.DataConnection.AddOrUpdateBackup(backup);
                }
            }
        }

        /// <summary>
        /// Changes the block size of backups marked BlockToBeChanged to DefaultDblockSize. Nothing
        /// is done unless IncompleteBackups or InRepairBackups is non-empty, even for marked
        /// backups.
        /// </summary>
        private static void ChangePendingBlockSizeForBackups()
        {
            IEnumerable<string> backupIds = Program.DataConnection.Backups.Select(x => x.ID);

            if ((Program.DataConnection.ApplicationSettings.IncompleteBackups != null &&
                 Program.DataConnection.ApplicationSettings.IncompleteBackups.Length > 0)
                || (Program.DataConnection.ApplicationSettings.InRepairBackups != null &&
                    Program.DataConnection.ApplicationSettings.InRepairBackups.Length > 0))
            {
                // Empty arrays stand in for a null setting, so the Contains checks below still
                // work when only one list is set.
                var incompleteBackupsList = new string[] { };
                if (Program.DataConnection.ApplicationSettings.IncompleteBackups != null)
                {
                    incompleteBackupsList =
                        Program.DataConnection.ApplicationSettings.IncompleteBackups.Split(',');
                }

                var inRepairBackupsList = new string[] { };
                if (Program.DataConnection.ApplicationSettings.InRepairBackups != null)
                {
                    inRepairBackupsList =
                        Program.DataConnection.ApplicationSettings.InRepairBackups.Split(',');
                }

                foreach (var backupId in backupIds)
                {
                    var backupToChange = Program.DataConnection.GetBackup(backupId);
                    if (backupToChange != null &&
                        backupToChange.Metadata.ContainsKey("BlockToBeChanged") &&
                        backupToChange.Metadata["BlockToBeChanged"] == true.ToString())
                    {
                        // This stays true only when the id is in one of the two lists and its
                        // RunIfRestart parses to true. A missing or unparsable value counts as
                        // false.
                        var runsIfRestart = true;
                        if (incompleteBackupsList.Contains(backupId) ||
                            inRepairBackupsList.Contains(backupId))
                        {
                            if (backupToChange.Metadata.ContainsKey("RunIfRestart"))
                            {
                                bool.TryParse(backupToChange.Metadata["RunIfRestart"], out var runIfRestart);
                                if (!runIfRestart)
                                {
                                    runsIfRestart = false;
                                }
                            }
                            else
                            {
                                runsIfRestart = false;
                            }
                        }
                        else
                        {
                            runsIfRestart = false;
                        }

                        // Despite its name, this becomes false both when FailureReason is
                        // Corrupted and when there is no FailureReason. It stays true for any
                        // other reason.
                        var isNotCorrupted = true;
                        if (backupToChange.Metadata.ContainsKey("FailureReason"))
                        {
                            backupToChange.Metadata.TryGetValue("FailureReason", out var failureReason);
                            if (failureReason == FailureBackupReason.Corrupted.ToString())
                            {
                                isNotCorrupted = false;
                            }
                        }
                        else
                        {
                            isNotCorrupted = false;
                        }

                        // The change runs only if the backup would not be restarted and is
                        // corrupted or has no reason. For example, a marked backup outside both
                        // lists with no FailureReason is changed. One in the incomplete list with
                        // RunIfRestart "true" is skipped.
                        if (runsIfRestart == false && isNotCorrupted == false)
                        {
                            backupToChange.Metadata.Remove("BlockToBeChanged");
                            // The mark is removed and saved before the change starts. The backup
                            // ID must parse as a long, or long.Parse throws out of Run.
                            Program.DataConnection.SetMetadata(backupToChange.Metadata, long.Parse(backupToChange.ID));
                            IBlockSizeService blockSizeService = new BlockSizeService();
                            blockSizeService.ChangeBlockSizeBackup(backupToChange,
                                Program.DataConnection.ApplicationSettings.DefaultDblockSize);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the first backup whose ChangingDblockSize is "True" and records its BackupCreated
        /// value. It then looks for a backup marked ToBeDeleted with the same BackupCreated value.
        /// The first such pair is handed to FixInterruptedChangeBlockSizeBackups, so at most one
        /// interrupted change is handled at each start.
        /// </summary>
        private static void CheckForInterruptedBlockSizeChangeBackups()
        {
            IEnumerable<string> backupIds = Program.DataConnection.Backups.Select(x => x.ID);

            var dateString = "";
            var changingBackupId = "";
            foreach (var backupId in backupIds)
            {
                var backupWhichChangesDblockSize = Program.DataConnection.GetBackup(backupId);
                if (backupWhichChangesDblockSize != null &&
                    backupWhichChangesDblockSize.Metadata.ContainsKey("ChangingDblockSize") &&
                    backupWhichChangesDblockSize.Metadata["ChangingDblockSize"] == true.ToString() &&
                    backupWhichChangesDblockSize.Metadata.ContainsKey("BackupCreated"))
                {
                    changingBackupId = backupId;
                    dateString = backupWhichChangesDblockSize.Metadata["BackupCreated"];
                    break;
                }
            }

            if (!string.IsNullOrEmpty(changingBackupId))
            {
                // The deferred Select runs again for this second pass over the backups.
                foreach (var backupId in backupIds)
                {
                    var backupToDelete = Program.DataConnection.GetBackup(backupId);
                    if (backupToDelete != null &&
                        backupToDelete.Metadata.ContainsKey("ToBeDeleted") &&
                        backupToDelete.Metadata["ToBeDeleted"] == true.ToString() &&
                        backupToDelete.Metadata.ContainsKey("BackupCreated") &&
                        backupToDelete.Metadata["BackupCreated"] == dateString)
                    {
                        IBackup changedBackup = Program.DataConnection.GetBackup(changingBackupId);
                        IBlockSizeService blockSizeService = new BlockSizeService();
                        blockSizeService.FixInterruptedChangeBlockSizeBackups(backupToDelete, changedBackup,
                            Program.DataConnection.ApplicationSettings.DefaultDblockSize);
                        // Returning here stops the search after the first matching pair.
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Adds DefaultServerFilter when no stored filter has exactly its expression. The filters
        /// are rebuilt as a new array and assigned back.
        /// </summary>
        private static void CheckDefaultFilters()
        {
            if (!Program.DataConnection.Filters.Any(f => f.Expression == DefaultServerFilter.Expression))
            {
                Program.DataConnection.Filters = Program.DataConnection.Filters.Append(DefaultServerFilter).ToArray();
            }
        }

        /// <summary>
        /// Starts the main log scope. An explicit "log-file" option defaults to the Verbose level.
        /// If "log-level" is given, it is parsed case-insensitively, and on a failed parse
        /// Enum.TryParse sets the enum's zero value, not Verbose.
        /// </summary>
        public static void ConfigureStandardLogging(Dictionary<string, string> commandlineOptions)
        {
            Log.StartScope(Program.LogHandler);

            if (commandlineOptions.ContainsKey("log-file"))
            {
                var loglevel = LogMessageType.Verbose;
                if (commandlineOptions.ContainsKey("log-level"))
                    Enum.TryParse(commandlineOptions["log-level"], true, out loglevel);
                // Lines are cut from the existing file before it is handed to the log handler.
                MailLogHelper.CutFileLines(commandlineOptions["log-file"]);
                Program.LogHandler.SetServerFile(commandlineOptions["log-file"], loglevel);
                Program.LogLevel = loglevel;
                SetStandardLogsFilePath(commandlineOptions["log-file"]);
            }
            else
            {
                var logLevel = LogMessageType.Information;
                // The defaults are written back into the options. ConfigureMailLogging runs next
                // in Startup.InitializeLogs and then reads "log-level" as "Information".
                commandlineOptions["log-file"] = Path.Combine(Program.DataFolder, "standard-mail-backup.log");
                commandlineOptions["log-level"] = logLevel.ToString();
                MailLogHelper.CutFileLines(commandlineOptions["log-file"]);
                Program.LogHandler.SetServerFile(commandlineOptions["log-file"], logLevel);
                Program.LogLevel = logLevel;
                SetStandardLogsFilePath(commandlineOptions["log-file"]);
            }
        }

        /// <summary>
        /// Applies only to mail backup installations. It writes to a file named by MailLogHelper in
        /// the data folder and takes its level from "log-level", which ConfigureStandardLogging
        /// fills in when it is absent.
        /// </summary>
        public static void ConfigureMailLogging(Dictionary<string, string> commandlineOptions)
        {
            if (!Program.ServiceProvider.ApplicationService.IsMailBackup()) return;
            string logFile = Path.Combine(Program.DataFolder, MailLogHelper.CreateLogFileName());
            var loglevel = LogMessageType.Information;
            MailLog.StartScope(Program.MailLogHandler);
            if (commandlineOptions.ContainsKey("log-level"))
                Enum.TryParse(commandlineOptions["log-level"], true, out loglevel);
            Program.MailLogHandler.SetServerFile(logFile, loglevel);
        }

        /// <summary>
        /// ImapLogsEnabled is changed only when "imap-enabled" is present and parses as a bool.
        /// Otherwise it keeps its current value.
        /// </summary>
        public static void ConfigureImapLogging(Dictionary<string, string> commandlineOptions)
        {
            if (!Program.ServiceProvider.ApplicationService.IsMailBackup()) return;
            if (commandlineOptions.ContainsKey("imap-enabled"))
            {
                if (!bool.TryParse(commandlineOptions["imap-enabled"], out var imapLogsEnabled)) return;
                Program.ImapLogsEnabled = imapLogsEnabled;
            }
        }

        private static void DeleteOldMailLogs()
        {
            MailLogHelper.DeleteOldFiles(30);
        }

        private static void CutMailLogs()
        {
            MailLogHelper.CutLinesInFiles();
        }

        /// <summary>
        /// A path that is not fully qualified keeps only its file name under the data folder. For
        /// example, "logs/server.log" becomes DataFolder/server.log, while the log handler was
        /// given the path exactly as passed.
        /// </summary>
        private static void SetStandardLogsFilePath(string path)
        {
            var standardLogsFilePath = path;
            if (!Path.IsPathFullyQualified(path))
            {
                var file = Path.GetFileName(path);
                standardLogsFilePath = Path.Combine(Program.DataFolder, file);
            }

            Program.StandardLogsFilePath = standardLogsFilePath;
        }
    }

    /// <summary>
    /// The host calls these stages. InitializeLogs runs the three log set-ups in the order
    /// standard, mail, IMAP.
    /// </summary>
    public class Startup : IServerStartup
    {
        public string DynamicId => "ServerStartup";

        public void InitializeServices()
        {
            // ConfigureMailLogging and ConfigureImapLogging read
            // Program.ServiceProvider.ApplicationService, so this has to run before
            // InitializeLogs.
            Program.ServiceProvider = new ServiceProvider(
                new BackupService(),
                new BackupDefaultsService(),
                new FileSystemService(),
                new ServerSettingsService(),
                new TaskService(),
                new TrialService(),
                new ChangePasswordService(),
                new ApplicationService(),
                new NotificationService(),
                new UpdateService(),
                new CloudBackupEncryption(),
                new MailService());
        }

        public void InitializeExtensions()
        {
            ProgramExtender.Initialize();
        }

        public void InitializeLogs(Dictionary<string, string> options)
        {
            ProgramExtender.ConfigureStandardLogging(options);
            ProgramExtender.ConfigureMailLogging(options);
            ProgramExtender.ConfigureImapLogging(options);
        }

        public void RunExtensions()
        {
            ProgramExtender.Run();
        }

        public void CleanUpExtensions()
        {
            ProgramExtender.CleanUp();
        }
    }

    /// <summary>
    ///     Utility functionality to check if there is a new version of the software available
    /// </summary>
    public static class UpdateHelper
    {
        /// <summary>
        /// Returns true only when version info exists, its UpdateType equals the one requested, and
        /// its parsed Latest is greater than the executing assembly's version. When no AppVersion
        /// is passed, it is fetched through GetAppVersion, which logs in remotely.
        /// </summary>
        public static bool CheckIfNewVersionIsAvailable(UpdateType updateType, AppVersion appVersion = null)
        {
            var receivingAppVersion = appVersion ?? GetAppVersion();
            if (receivingAppVersion != null &&
                receivingAppVersion.UpdateType.Equals(updateType) &&
                UpdaterManager.TryParseVersion(receivingAppVersion.Latest) >
                Assembly.GetExecutingAssembly().GetName().Version)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null when no ServiceId is set, when login gives no info, or when the status is
        /// not Accepted. Any exception, including one from UpdateVersionPlatformInfo, is caught and
        /// also gives null.
        /// </summary>
        public static AppVersion GetAppVersion()
        {
            if (string.IsNullOrEmpty(Program.DataConnection.ApplicationSettings.ServiceId))
                return null;

            AppVersion appVersion = null;
            try
            {
                var info = new CloudBackupActivator().Login(Program.DataConnection.ApplicationSettings.ServiceId,
                    Program.InstallationId);
                if (info != null)
                {
                    if (info.Response.HttpStatusCode.Equals(HttpStatusCode.Accepted))
                    {
                        appVersion = UpdateVersionPlatformInfo(info.Response.AppVersion);
                    }
                }
            }
            catch
            {
            }

            return appVersion;
        }

        public static bool IsCurrentNewer()
        {
            // Asks for the Stable release using "current" and compares that version with the
            // executing assembly's version.
            var updateInfo = UpdaterManager.CheckForUpdate(ReleaseType.Stable, "current");
            return updateInfo != null && UpdaterManager.TryParseVersion(updateInfo.Version) >
                Assembly.GetExecutingAssembly().GetName().Version;
        }

        private static AppVersion UpdateVersionPlatformInfo(AppVersion appVersion)
        {
            if (appVersion == null || string.IsNullOrWhiteSpace(appVersion.Latest) ||
                "current".Equals(appVersion.Latest, StringComparison.OrdinalIgnoreCase))
            {
                return appVersion;
            }

            // Latest must have four parts. "2.5.3" has Revision -1, so the Version constructor
            // below throws.
            var version = new Version(appVersion.Latest);
            if (Environment.Is64BitProcess && Environment.Is64BitOperatingSystem)
            {
                version = new Version(version.Major,
                    version.Minor,
                    64,
                    version.Revision);
            }
            else
            {
                version = new Version(version.Major,
                    version.Minor,
                    32,
                    version.Revision);
            }

            appVersion.Latest = version.ToString();
            return appVersion;
        }
    }
}
