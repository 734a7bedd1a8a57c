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

        /// <summary>Runs the task's operation; an error is logged and kept in the error log, and null returned.</summary>
        public static object Run(IRunnerData data, bool fromQueue)
        {
            try
            {
                if (Program.LiveControl.ServiceExpired && data.Operation is OperationType.Backup or OperationType.MailBackup)
                    throw new UserInformationException("The service has expired: no backup runs");
                var options = GetOptions(data);
                return data.Operation switch
                {
                    OperationType.List => Core.ListResults.FromRemote(data.Backup.TargetURL, options),
                    _ => throw new NotSupportedException($"The operation {data.Operation} is not available in this host"),
                };
            }
            catch (Exception ex)
            {
                Log.WriteErrorMessage(LOGTAG, "RunFailed", ex, "Task {0} ({1}) failed: {2}", data.TaskID, data.Operation, ex.Message);
                Program.DataConnection.LogError(data.BackupID, $"{data.Operation} failed: {ex.Message}", ex);
                return null;
            }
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
