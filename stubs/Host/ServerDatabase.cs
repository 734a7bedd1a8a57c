// Stand-in for the host program: the server's store, a JSON file in the data folder.
using Common.Serialization;
using Common.Utility;
using Newtonsoft.Json;

namespace Server.Database
{
    public class Setting : ISetting
    {
        public long BackupID { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class Backup : IBackup
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string TargetURL { get; set; }
        public string DBPath { get; set; }
        public string[] Sources { get; set; } = Array.Empty<string>();
        public ISetting[] Settings { get; set; } = Array.Empty<ISetting>();
        public IDictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();

        /// <summary>The store hands out a new object on every read: a stored backup is the one with its ID.</summary>
        public override bool Equals(object obj) => ReferenceEquals(this, obj) || obj is IBackup b && ID != null && b.ID == ID;
        public override int GetHashCode() => ID?.GetHashCode() ?? 0;
    }

    public class Schedule : ISchedule
    {
        public long ID { get; set; }
        public string[] Tags { get; set; }
        public DateTime Time { get; set; }
        public string Repeat { get; set; }
        public DateTime LastRun { get; set; }
        public string Rule { get; set; }
        public DayOfWeek[] AllowedDays { get; set; }
    }

    public class Notification : INotification
    {
        public NotificationType Type { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string Exception { get; set; }
        public string BackupID { get; set; }
        public string Action { get; set; }
        public string MessageID { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class ErrorLogEntry
    {
        public long? BackupID { get; set; }
        public DateTime TimeStamp { get; set; }
        public string Message { get; set; }
        public string Exception { get; set; }
    }

    /// <summary>Everything the store keeps; settings of backup id -2 are the application settings, of -1 the global options.</summary>
    public class Store
    {
        public List<Setting> Settings { get; set; } = new();
        public List<Backup> Backups { get; set; } = new();
        public List<Schedule> Schedules { get; set; } = new();
        public IFilter[] Filters { get; set; } = Array.Empty<IFilter>();
        public List<Notification> Notifications { get; set; } = new();
        public List<ErrorLogEntry> ErrorLogs { get; set; } = new();
    }

    public class Connection : IDisposable
    {
        public readonly object m_lock = new object();
        private readonly string m_path;
        private readonly Store m_store;

        /// <summary>
        /// The whole store is read from the JSON file once, here, and every change through Locked
        /// writes it back in full, unlike the host program's connection, which works on a database;
        /// an edit that another process makes to the file after this point is not seen and is
        /// overwritten by the next change.
        /// </summary>
        public Connection(string path)
        {
            m_path = path;
            m_store = File.Exists(path) ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(path), Serializer.Settings) : new Store();
            ApplicationSettings = new ApplicationSettings(this);
        }

        public ApplicationSettings ApplicationSettings { get; }

        private T Locked<T>(Func<T> read, bool save = false)
        {
            lock (m_lock)
            {
                var result = read();
                if (save) File.WriteAllText(m_path, JsonConvert.SerializeObject(m_store, Serializer.Settings));
                return result;
            }
        }

        private void Change(Action change) => Locked(() => { change(); return 0; }, true);

        private static T Copy<T>(T item) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(item, Serializer.Settings), Serializer.Settings);

        public ISetting[] GetSettings(long id) => Locked(() => m_store.Settings.Where(x => x.BackupID == id).Select(Copy).ToArray<ISetting>());

        internal void SetSettings(long id, IEnumerable<ISetting> settings) => Change(() =>
        {
            m_store.Settings.RemoveAll(x => x.BackupID == id);
            m_store.Settings.AddRange(settings.Select(x => new Setting { BackupID = id, Name = x.Name, Value = x.Value }));
        });

        /// <summary>The global options.</summary>
        public ISetting[] Settings { get => GetSettings(-1); set => SetSettings(-1, value); }

        public IBackup[] Backups => Locked(() => m_store.Backups.Select(Copy).ToArray<IBackup>());

        public IBackup GetBackup(string id) => Locked(() => m_store.Backups.Where(x => x.ID == id).Select(Copy).FirstOrDefault());

        public IFilter[] Filters { get => Locked(() => Copy(m_store.Filters)); set => Change(() => m_store.Filters = value); }

        public IEnumerable<ErrorLogEntry> ErrorLogs => Locked(() => m_store.ErrorLogs.ToList());

        public IEnumerable<Notification> Notifications => Locked(() => m_store.Notifications.ToList());

        public void LogError(string backupId, string message, Exception ex) => Change(() => m_store.ErrorLogs.Add(new ErrorLogEntry
        {
            BackupID = long.TryParse(backupId, out var id) ? id : null, TimeStamp = DateTime.UtcNow, Message = message, Exception = ex?.ToString()
        }));

        /// <summary>The backups listed as in repair.</summary>
        public IEnumerable<string> GetBackupToRepair() => (ApplicationSettings.InRepairBackups ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);

        public void AddOrUpdateBackup(IBackup item) => AddOrUpdateBackupAndSchedule(item, null, false);

        public void AddOrUpdateBackupAndSchedule(IBackup item, ISchedule schedule) => AddOrUpdateBackupAndSchedule(item, schedule, true);

        private void AddOrUpdateBackupAndSchedule(IBackup item, ISchedule schedule, bool updateSchedule) => Change(() =>
        {
            if (string.IsNullOrEmpty(item.ID))
                item.ID = (m_store.Backups.Select(x => long.Parse(x.ID)).DefaultIfEmpty(0).Max() + 1).ToString();
            if (string.IsNullOrEmpty(item.DBPath))
                item.DBPath = Path.Combine(Path.GetDirectoryName(m_path), Guid.NewGuid().ToString("N") + ".sqlite");
            item.Metadata ??= new Dictionary<string, string>();
            m_store.Backups.RemoveAll(x => x.ID == item.ID);
            m_store.Backups.Add((Backup)Copy(item));
            if (!updateSchedule) return;
            var tag = "ID=" + item.ID;
            m_store.Schedules.RemoveAll(x => x.Tags != null && x.Tags.Contains(tag));
            if (schedule == null) return;
            if (schedule.ID <= 0)
                schedule.ID = m_store.Schedules.Select(x => x.ID).DefaultIfEmpty(0).Max() + 1;
            schedule.Tags = new[] { tag };
            m_store.Schedules.Add((Schedule)Copy(schedule));
        });

        public void DeleteBackup(string id) => Change(() =>
        {
            m_store.Backups.RemoveAll(x => x.ID == id);
            m_store.Schedules.RemoveAll(x => x.Tags != null && x.Tags.Contains("ID=" + id));
        });

        public void SetMetadata(IDictionary<string, string> values, long id) => Change(() =>
            m_store.Backups.Single(x => x.ID == id.ToString()).Metadata = new Dictionary<string, string>(values));

        public IEnumerable<long> GetScheduleIDsFromTags(string[] tags) =>
            Locked(() => m_store.Schedules.Where(x => x.Tags != null && x.Tags.Intersect(tags).Any()).Select(x => x.ID).ToList());

        public ISchedule GetSchedule(long id) => Locked(() => m_store.Schedules.Where(x => x.ID == id).Select(Copy).FirstOrDefault());

        /// <summary>Null when the backup can be saved, else what is wrong with it.</summary>
        public string ValidateBackup(IBackup item, ISchedule schedule)
        {
            // Only the name and the target are checked and the schedule argument is never read,
            // whereas the host program's validation also looks at the rest of the backup and at
            // its schedule; a backup with a name and a target but no sources passes here.
            if (string.IsNullOrWhiteSpace(item.Name)) return "Missing a name";
            if (string.IsNullOrWhiteSpace(item.TargetURL)) return "Missing a target";
            return null;
        }

        public object PrepareBackupForExport(IBackup backup)
        {
            var copy = Copy(backup);
            copy.ID = null;
            copy.DBPath = null;
            var scheduleId = GetScheduleIDsFromTags(new[] { "ID=" + backup.ID }).FirstOrDefault();
            return new Serializable.ImportExportStructure { Backup = copy, Schedule = scheduleId > 0 ? GetSchedule(scheduleId) : null };
        }

        /// <summary>The stage the engine recorded in the backup's local database.</summary>
        public BackupStage GetBackupStage(string dbPath) =>
            Enum.TryParse<BackupStage>(Core.Database.LocalDatabase.ReadState(dbPath, "backup-stage"), out var stage) ? stage : BackupStage.None;

        public bool GetNewFilesetExistsFlag(string dbPath) => Utility.ParseBool(Core.Database.LocalDatabase.ReadState(dbPath, "new-fileset-exists"), false);

        /// <summary>
        /// logid and logtag are taken but not stored, since Notification here has no fields for
        /// them, unlike the host program, which keeps both with the notification.
        /// </summary>
        public void RegisterNotification(NotificationType type, string title, string message, Exception ex, string backupid, string action,
            string logid, string messageid, string logtag, Func<INotification, INotification[], INotification> conflicthandler) => Change(() =>
        {
            var notification = new Notification
            {
                Type = type, Title = title, Message = message, Exception = ex?.ToString(), BackupID = backupid,
                Action = action, MessageID = messageid, Timestamp = DateTime.UtcNow
            };
            var kept = conflicthandler?.Invoke(notification, m_store.Notifications.ToArray<INotification>()) ?? notification;
            if (kept == notification)
                m_store.Notifications.Add(notification);
        });

        /// <summary>
        /// Nothing is held open, since every change is already written to the file, so disposing
        /// does nothing in this stub, unlike the host program's connection, which closes its
        /// database.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>Named application settings (backup id -2).</summary>
    public class ApplicationSettings
    {
        private readonly Connection m_connection;

        public ApplicationSettings(Connection connection) { m_connection = connection; }

        private string Get(string name) => m_connection.GetSettings(-2).FirstOrDefault(x => x.Name == name)?.Value;

        private void Set(string name, string value) => UpdateSettings(new Dictionary<string, string> { [name] = value }, false);

        public void UpdateSettings(Dictionary<string, string> newsettings, bool clearExisting)
        {
            lock (m_connection.m_lock)
            {
                var settings = clearExisting ? new Dictionary<string, string>() : m_connection.GetSettings(-2).ToDictionary(x => x.Name, x => x.Value);
                foreach (var x in newsettings)
                    settings[x.Key] = x.Value;
                m_connection.SetSettings(-2, settings.Select(x => new Setting { Name = x.Key, Value = x.Value }));
            }
        }

        public void Clear() => m_connection.SetSettings(-2, Array.Empty<ISetting>());

        /// <summary>Removes the server's own secrets before settings leave the server.</summary>
        public void SanitizeSettings(Dictionary<string, string> dict)
        {
            foreach (var key in new[] { "server-passphrase", "server-passphrase-salt", "password-salt" })
                dict.Remove(key);
        }

        public string ServiceId { get => Get("cloud-backup-service-id"); set => Set("cloud-backup-service-id", value); }
        public string Passphrase { get => Get("cloud-backup-passphrase"); set => Set("cloud-backup-passphrase", value); }
        public string TargetUrl { get => Get("cloud-backup-target-url"); set => Set("cloud-backup-target-url", value); }
        public string PasswordSalt { get => Get("password-salt"); set => Set("password-salt", value); }
        public string LastPausedBackups { get => Get("last-paused-backups"); set => Set("last-paused-backups", value); }
        public string IncompleteBackups { get => Get("incomplete-backups"); set => Set("incomplete-backups", value); }
        public string InRepairBackups { get => Get("in-repair-backups"); set => Set("in-repair-backups", value); }
        public string DefaultDblockSize { get => Get("default-dblock-size"); set => Set("default-dblock-size", value); }
        public string ServiceRenewalLink { get => Get("service-renewal-link"); set => Set("service-renewal-link", value); }
        public string PpuLink { get => Get("ppu-link"); set => Set("ppu-link", value); }

        public DateTime? ServiceRenewalLinkExpireDate
        {
            get => DateTime.TryParse(Get("service-renewal-link-expire-date"), null, System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d : null;
            set => Set("service-renewal-link-expire-date", value?.ToString("o"));
        }

        public Common.AutoUpdater.UpdateInfo UpdatedVersion
        {
            get => JsonConvert.DeserializeObject<Common.AutoUpdater.UpdateInfo>(Get("updated-version") ?? "null");
            set => Set("updated-version", JsonConvert.SerializeObject(value));
        }
    }
}
