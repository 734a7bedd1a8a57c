// Stand-in for the host program: the server's state, its task queue and the runner of tasks.
using Common.Interface;
using Common.Logging;
using Common.Serialization;
using Common.Server;
using Common.Utility;
using Server.Database;

namespace Server
{
    public interface IBackgroundThread
    {
        Task RunAsync(CancellationToken stoppingToken);
    }

    public class Filter : IFilter
    {
        public string Expression { get; set; }
    }

    /// <summary>Wakes whoever waits for a change of the server's state.</summary>
    public class EventPollNotify
    {
        public long EventNo { get; private set; }
        public void SignalNewEvent() { lock (this) EventNo++; }
    }

    public static class Program
    {
        public static string DataFolder { get; private set; }
        public static Connection DataConnection { get; set; }
        public static string InstallationId { get; set; }
        public static WorkerThread WorkThread { get; private set; }
        public static EventPollNotify StatusEventNotifyer { get; } = new EventPollNotify();
        public static LiveControls.LiveControls LiveControl { get; private set; }
        public static LogHandler LogHandler { get; } = new LogHandler();
        public static LogHandler MailLogHandler { get; } = new LogHandler();
        public static LogMessageType LogLevel { get; set; }
        public static ServiceProvider ServiceProvider { get; set; }
        public static bool ImapLogsEnabled { get; set; }
        public static string StandardLogsFilePath { get; set; }

        /// <summary>Opens the store of the data folder; the work thread waits until Start is called on it.</summary>
        public static void Load(string dataFolder)
        {
            Directory.CreateDirectory(dataFolder);
            DataFolder = dataFolder;
            DataConnection = new Connection(Path.Combine(dataFolder, "server-db.json"));
            LiveControl = new LiveControls.LiveControls();
            WorkThread = new WorkerThread();
        }

        public static Connection GetDatabaseConnection(Dictionary<string, string> commandlineOptions) => DataConnection;
    }

    public class ServiceProvider
    {
        public ServiceProvider(IBackupService backupService, IBackupDefaultsService backupDefaultsService, IFileSystemService fileSystemService,
            IServerSettingsService serverSettingsService, ITaskService taskService, ITrialService trialService, IChangePasswordService changePasswordService,
            IApplicationService applicationService, INotificationService notificationService, IUpdateService updateService,
            Common.DynamicLoader.Interface.ISimpleEncryption simpleEncryption, IMailService mailService)
        {
            BackupService = backupService;
            ServerSettingsService = serverSettingsService;
            TaskService = taskService;
            ChangePasswordService = changePasswordService;
            ApplicationService = applicationService;
            NotificationService = notificationService;
            UpdateService = updateService;
        }

        public IBackupService BackupService { get; }
        public IServerSettingsService ServerSettingsService { get; }
        public ITaskService TaskService { get; }
        public IChangePasswordService ChangePasswordService { get; }
        public IApplicationService ApplicationService { get; }
        public INotificationService NotificationService { get; }
        public IUpdateService UpdateService { get; }
    }

    public interface IRunnerData
    {
        long TaskID { get; }
        OperationType Operation { get; }
        IBackup Backup { get; }
        string BackupID { get; }
        Dictionary<string, string> ExtraOptions { get; }
        string[] FilterStrings { get; }
        Dictionary<string, string> UploadOptions { get; }
        IBackup BackupCopy { get; }
    }

    /// <summary>Runs queued tasks one at a time; a task added with skipQueue goes first.</summary>
    public class WorkerThread
    {
        private readonly LinkedList<IRunnerData> m_queue = new();
        private readonly SemaphoreSlim m_signal = new(0);
        private Task m_thread;

        public bool Active => m_thread != null && !m_thread.IsCompleted;
        public IRunnerData CurrentTask { get; private set; }
        public IList<IRunnerData> CurrentTasks { get { lock (m_queue) return m_queue.ToList(); } }

        public void AddTask(IRunnerData task, bool skipQueue = false)
        {
            lock (m_queue)
            {
                if (skipQueue) m_queue.AddFirst(task); else m_queue.AddLast(task);
            }
            m_signal.Release();
        }

        public void Start(CancellationToken token) => m_thread = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                await m_signal.WaitAsync(token);
                while (Program.LiveControl.State == LiveControls.LiveControlState.Paused)
                    await Task.Delay(500, token);
                lock (m_queue)
                {
                    CurrentTask = m_queue.First?.Value;
                    if (CurrentTask != null) m_queue.RemoveFirst();
                }
                if (CurrentTask == null) continue;
                Runner.Run(CurrentTask, true);
                CurrentTask = null;
                Program.StatusEventNotifyer.SignalNewEvent();
            }
        }, token);
    }

    public class RunnerData : IRunnerData
    {
        private static long s_lastTaskId;
        public long TaskID { get; } = Interlocked.Increment(ref s_lastTaskId);
        public OperationType Operation { get; set; }
        public IBackup Backup { get; set; }
        public string BackupID => Backup?.ID;
        public Dictionary<string, string> ExtraOptions { get; set; }
        public string[] FilterStrings { get; set; }
        public Dictionary<string, string> UploadOptions { get; set; }
        public IBackup BackupCopy { get; set; }
    }

    public static class Runner
    {
        private static readonly string LOGTAG = Log.LogTagFromType(typeof(Runner));

        public static IRunnerData CreateTask(OperationType operation, IBackup backup, IDictionary<string, string> extraOptions = null,
            string[] filterStrings = null, IDictionary<string, string> uploadOptions = null, IBackup backupCopy = null)
            => new RunnerData
            {
                Operation = operation, Backup = backup, FilterStrings = filterStrings, BackupCopy = backupCopy,
                ExtraOptions = extraOptions == null ? new() : new Dictionary<string, string>(extraOptions),
                UploadOptions = uploadOptions == null ? null : new Dictionary<string, string>(uploadOptions),
            };

        public static IRunnerData CreateRestoreTask(IBackup backup, string[] filters, DateTime time, string restoreTarget, bool overwrite,
            bool restore_permissions, bool skip_metadata, string passphrase, Dictionary<string, string> extraOptions)
        {
            var options = new Dictionary<string, string>(extraOptions)
            {
                ["time"] = Utility.SerializeDateTime(time.ToUniversalTime()),
                ["overwrite"] = overwrite.ToString(),
                ["restore-permissions"] = restore_permissions.ToString(),
                ["skip-metadata"] = skip_metadata.ToString(),
            };
            if (!string.IsNullOrEmpty(restoreTarget)) options["restore-path"] = SpecialFolders.ExpandEnvironmentVariables(restoreTarget);
            if (passphrase != null) options["passphrase"] = passphrase;
            return CreateTask(OperationType.Restore, backup, options, filters);
        }

        /// <summary>The options of a task: the backup's settings, target, database and name, then the task's own options.</summary>
        public static Dictionary<string, string> GetOptions(IRunnerData data)
        {
            var options = new Dictionary<string, string>();
            foreach (var s in Program.DataConnection.Settings.Concat(data.Backup.Settings ?? Array.Empty<ISetting>()))
                options[s.Name.TrimStart('-')] = s.Value;
            options["dbpath"] = data.Backup.DBPath;
            options["backup-name"] = data.Backup.Name;
            options["backup-id"] = data.Backup.ID;
            foreach (var x in data.ExtraOptions)
                options[x.Key] = x.Value;
            return options;
        }

        private class HandlerCreators : Common.DynamicLoader.DynamicLoader<Common.Core.IHandlerCreator>
        {
            protected override string[] Subfolders => new[] { "." };
            protected override string GetInterfaceKey(Common.Core.IHandlerCreator item) => item.GetType().FullName;
        }

        /// <summary>The plug-in's factory of operations, found among the assemblies beside the host start.</summary>
        internal static readonly Lazy<Common.Core.IHandlerCreator> s_creator = new(() => new HandlerCreators().Interfaces.FirstOrDefault()
            ?? throw new NotSupportedException("No plug-in offers the project's operations"));

        /// <summary>Runs the task's operation; an error is logged and kept in the error log, and null returned.</summary>
        public static object Run(IRunnerData data, bool fromQueue)
        {
            using var abort = new CancellationTokenSource();
            var backupOperation = data.Operation is OperationType.Backup or OperationType.MailBackup or OperationType.BackupRepair;
            var settings = Program.DataConnection.ApplicationSettings;
            // A backup run stays listed as incomplete only when a stop cuts it off.
            if (backupOperation) settings.IncompleteBackups = Listed(settings.IncompleteBackups, data.BackupID, true);
            try
            {
                if (Program.LiveControl.ServiceExpired && backupOperation)
                    throw new UserInformationException("The service has expired: no backup runs");
                var result = Run(data, new Core.Options(GetOptions(data)), abort);
                if (backupOperation && result is not Core.AutoRepairResults { Complete: false }) Succeeded(data.Backup);
                return result;
            }
            catch (Exception ex)
            {
                Log.WriteErrorMessage(LOGTAG, "RunFailed", ex, "Task {0} ({1}) failed: {2}", data.TaskID, data.Operation, ex.Message);
                Program.DataConnection.LogError(data.BackupID, $"{data.Operation} failed: {ex.Message}", ex);
                if (backupOperation && Utility.GetFailureBackupReason(ex) is var reason && reason != FailureBackupReason.None) Failed(data.Backup, reason);
                return null;
            }
            finally
            {
                if (backupOperation) settings.IncompleteBackups = Listed(settings.IncompleteBackups, data.BackupID, false);
            }
        }

        private static object Run(IRunnerData data, Core.Options options, CancellationTokenSource abort)
        {
            var url = data.Backup.TargetURL;
            var creator = s_creator;
            switch (data.Operation)
            {
                case OperationType.Backup:
                    var backup = new Core.BackupResults(abort.Token);
                    using (var handler = new Core.Operation.BackupHandler(url, options, backup, abort)) handler.Run(data.Backup.Sources, null);
                    return backup;
                case OperationType.MailBackup:
                    var mail = new Core.MailBackupResults(abort.Token);
                    var mailBackup = creator.Value.CreateMailBackupHandler(url, options, abort);
                    mailBackup.Initialize(mail);
                    mailBackup.Run();
                    return mail;
                case OperationType.MailRestore:
                    var mailRestored = new Core.MailRestoreResults();
                    var mailRestore = creator.Value.CreateMailRestoreHandler(url, options);
                    mailRestore.Initialize(mailRestored);
                    mailRestore.Run(data.FilterStrings);
                    return mailRestored;
                case OperationType.Restore or OperationType.OtherRestore:
                    var restored = new Core.RestoreResults();
                    new Core.Operation.RestoreHandler(url, options, restored).Run(data.FilterStrings, null);
                    return restored;
                case OperationType.Repair or OperationType.RepairUpdate:
                    new Core.Operation.RepairHandler(url, options, new Core.RepairResults()).Run();
                    return null;
                case OperationType.List:
                    var list = new Core.ListResults();
                    new Core.Operation.ListFilesHandler(url, options, list).Run(data.FilterStrings, null);
                    return list;
                case OperationType.Delete or OperationType.Operation_Delete:
                    if (Utility.ParseBool(options.RawOptions.GetValueOrDefault("delete-remote-files"), false))
                        new Core.Operation.RemoveRemoteBackupsHandler(url, options, new Core.RemoveRemoteBackupsResults()).Run();
                    if (Utility.ParseBool(options.RawOptions.GetValueOrDefault("delete-local-db"), false) && File.Exists(options.Dbpath))
                        File.Delete(options.Dbpath);
                    Program.DataConnection.DeleteBackup(data.Backup.ID);
                    return null;
                case OperationType.DeleteAll:
                    using (var target = (Common.Interface.IListableBackend)Common.DynamicLoader.BackendLoader.GetBackend(url, options.RawOptions))
                        foreach (var entry in target.List())
                            if (entry.IsFolder) target.DeleteFolder(entry.Name); else target.Delete(entry.Name);
                    return null;
                case OperationType.DeleteLatest or OperationType.Operation_Remove:
                    Core.Operation.VersionRemover.Remove(url, options, options.Version ?? new[] { 0L });
                    return null;
                case OperationType.Operation_RemoveAllRemoteFilesets:
                    new Core.Operation.RemoveRemoteBackupsHandler(url, options, new Core.RemoveRemoteBackupsResults()).Run();
                    return null;
                case OperationType.Operation_RemoveUnfinishedFilesets:
                    var cleanup = creator.Value.CreateAbortionCleanupHandler(url, options);
                    cleanup.Initialize(new Core.AbortionCleanupResults());
                    cleanup.Run();
                    return null;
                case OperationType.BackupRepair:
                    var repaired = new Core.AutoRepairResults(abort.Token);
                    var repair = creator.Value.CreateAutoRepairHandler(url, options, abort);
                    repair.Initialize(repaired);
                    repair.Run(data.Backup.Sources, null);
                    return repaired;
                case OperationType.ChangedPassword:
                    var password = creator.Value.CreateChangePasswordHandler(url, options);
                    password.Initialize(new Core.ChangePasswordResults());
                    password.Run();
                    var changed = Program.DataConnection.GetBackup(data.Backup.ID);
                    changed.Metadata.Remove("ChangingPassword");
                    changed.Settings = changed.Settings.Where(s => s.Name != "passphrase")
                        .Append(new Database.Setting { Name = "passphrase", Value = options.RawOptions["new-salted-passphrase"] }).ToArray();
                    Program.DataConnection.AddOrUpdateBackup(changed);
                    return null;
                case OperationType.ChangedDblockSize:
                    var blockSize = creator.Value.CreateChangeBlockSizeHandler(url, options);
                    blockSize.Initialize(new Core.ChangeBlockSizeResults(), abort);
                    var copy = new RunnerData { Backup = data.BackupCopy, ExtraOptions = data.UploadOptions };
                    blockSize.Run(new Core.Options(GetOptions(copy)));
                    var fix = Utility.ParseBool(data.UploadOptions.GetValueOrDefault("fixInterruptedChangeBlock"), false);
                    foreach (var b in new[] { data.Backup, data.BackupCopy }.Select(b => Program.DataConnection.GetBackup(b.ID)).Where(b => b != null))
                    {
                        if (fix ? b.ID == data.Backup.ID : b.Metadata.TryGetValue("ToBeDeleted", out var toBeDeleted) && toBeDeleted == "True")
                            Program.DataConnection.DeleteBackup(b.ID);
                        else if (b.Metadata.Remove("ChangingDblockSize"))
                            Program.DataConnection.SetMetadata(b.Metadata, long.Parse(b.ID));
                    }
                    return null;
                default:
                    throw new NotSupportedException($"The operation {data.Operation} is not available in this host");
            }
        }

        /// <summary>A backup that succeeded is no longer in repair.</summary>
        private static void Succeeded(IBackup backup)
        {
            var stored = Program.DataConnection.GetBackup(backup.ID);
            if (stored == null) return;
            var now = Utility.SerializeDateTime(DateTime.UtcNow);
            stored.Metadata.TryAdd("BackupCreated", now);
            stored.Metadata["LastBackupDate"] = now;
            stored.Metadata["LastBackupFinished"] = now;
            stored.Metadata.Remove("FailureReason");
            Program.DataConnection.SetMetadata(stored.Metadata, long.Parse(stored.ID));
            var settings = Program.DataConnection.ApplicationSettings;
            settings.InRepairBackups = Listed(settings.InRepairBackups, backup.ID, false);
        }

        /// <summary>A backup that failed for a known reason is flagged for repair at the next start.</summary>
        private static void Failed(IBackup backup, FailureBackupReason reason)
        {
            var stored = Program.DataConnection.GetBackup(backup.ID);
            if (stored == null) return;
            stored.Metadata["FailureReason"] = reason.ToString();
            Program.DataConnection.SetMetadata(stored.Metadata, long.Parse(stored.ID));
            var settings = Program.DataConnection.ApplicationSettings;
            settings.InRepairBackups = Listed(settings.InRepairBackups, backup.ID, true);
        }

        /// <summary>A comma-separated list of backup IDs, with the ID in it or not.</summary>
        private static string Listed(string ids, string id, bool listed)
        {
            var others = (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Where(x => x != id);
            return string.Join(",", listed ? others.Append(id) : others);
        }
    }
}

namespace Server.LiveControls
{
    public enum LiveControlState { Running, Paused }

    /// <summary>Pausing, resuming and the expiry flag that stops backups from running.</summary>
    public class LiveControls
    {
        public LiveControlState State { get; private set; } = LiveControlState.Running;
        public bool ServiceExpired { get; set; }
        public void Pause() => State = LiveControlState.Paused;
        public void Resume() => State = LiveControlState.Running;
    }
}

namespace Server.Services
{
    public class BackupDefaultsService : Common.Server.IBackupDefaultsService { }
    public class FileSystemService : Common.Server.IFileSystemService { }
}
