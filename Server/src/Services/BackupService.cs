/*
 * Holds server-side operations on backup jobs: importing and exporting their configuration,
 * checking whether a backup may be deleted or restored to a drive, and turning requests into tasks
 * for the shared work thread. Methods that start work build an option dictionary, hand it to
 * Runner to create a task, and queue that task on Program.WorkThread. RunBackup, Repair and
 * RunDelete also signal Program.StatusEventNotifyer after queueing. Import uses a database
 * connection chosen by the advanced options, while the other members read Program.DataConnection
 * directly.
 */
namespace Prisafen.CloudBackup.Server.Services;

using System.Linq;
using System.Net;
using CloudBackup.Common;
using CloudBackup.Common.Activation;
using CloudBackup.Common.Encryption;
using DynamicModule.Encryption;
using global::Common;
using global::Common.AutoUpdater;
using global::Common.DynamicLoader;
using global::Common.Interface;
using global::Common.Logging;
using global::Common.Serialization;
using global::Common.Server;
using global::Common.Utility;
using global::Server;
using global::Server.Database;
using global::Server.Serializable;
using HttpServer;
using Newtonsoft.Json;

public class BackupService : BaseService, IBackupService
{
    /// <summary>
    /// Tag used for the deletion log entry written in RunDelete.
    /// </summary>
    private static readonly string LogTag = Log.LogTagFromType<BackupService>();

    /// <summary>
    /// Loads the configuration and checks it in two ways before storing it. A backup with the same
    /// name must not already exist; names are compared ignoring case, so "Daily" clashes with
    /// "daily". Validation must also return only blank error text. Backup and schedule are then
    /// stored together, and the loaded structure is returned to the caller.
    /// </summary>
    public ImportExportStructure ImportBackup(string configurationFile, bool importMetadata, Func<string> getPassword, Dictionary<string, string> advancedOptions)
    {
        var importedStructure = this.LoadConfiguration(configurationFile, importMetadata, getPassword);

        // The connection comes from the advanced options, so the name check, the validation and
        // the insert all run against the same database; it is disposed when the method returns.
        using var connection = Program.GetDatabaseConnection(advancedOptions);
        if (connection.Backups.Any(x => x.Name.Equals(importedStructure.Backup.Name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("A backup with the name " + importedStructure.Backup.Name + " already exists.");
        }

        var validateErrors = connection.ValidateBackup(importedStructure.Backup, importedStructure.Schedule);
        if (!string.IsNullOrWhiteSpace(validateErrors))
        {
            throw new InvalidOperationException(validateErrors);
        }

        connection.AddOrUpdateBackupAndSchedule(importedStructure.Backup, importedStructure.Schedule);
        return importedStructure;
    }

    /// <summary>
    /// Chooses a plain backup or, when the app runs in mail mode, a mail backup. In mail mode the
    /// backup's "mail-client-protocol" setting is also written into the caller's taskOptions
    /// dictionary.
    /// </summary>
    public IRunnerData? CreateBackupTask(IBackup backup, Dictionary<string, string> taskOptions)
    {
        var operation = OperationType.Backup;
        if (CloudBackupApp.MailBackup)
        {
            operation = OperationType.MailBackup;

            // SingleOrDefault throws if the backup holds more than one setting with this name, and
            // yields null when there is none, in which case the option is added with a null value.
            // Dictionary.Add throws if taskOptions already contains the key.
            var type = backup.Settings.SingleOrDefault(x => x.Name == "mail-client-protocol");
            taskOptions.Add("mail-client-protocol", type?.Value);
        }

        return Runner.CreateTask(operation, backup, taskOptions);
    }

    /// <summary>
    /// Queues the task with AddTask's second argument set to true, which the restore, repair and
    /// delete paths do not pass, and then signals the status event.
    /// </summary>
    public void RunBackup(IBackup backup, Dictionary<string, string> taskOptions)
    {
        var task = this.CreateBackupTask(backup, taskOptions);
        Program.WorkThread.AddTask(task, true);
        Program.StatusEventNotifyer.SignalNewEvent();
    }

    /// <summary>
    /// Avoids queueing the same backup twice by comparing IDs. A backup matching the running task
    /// or any queued task is skipped silently. Otherwise the backup is queued with the sid and tid
    /// options.
    /// </summary>
    public void RunBackup(IBackup backup)
    {
        var currentTask = Program.WorkThread.CurrentTask;

        var currentTaskBackup = currentTask?.Backup;
        if (currentTaskBackup != null && backup.ID == currentTaskBackup.ID)
        {
            // Same task is already running, skipping
            return;
        }

        // If the backup is already queued, skip it
        if (Program.WorkThread.CurrentTasks.Any(x => x?.Backup?.ID == backup.ID))
        {
            // Same task is already scheduled to run, skipping
            return;
        }

        // sid carries the installation id and tid the service id; RestoreFiles and RunDelete build
        // the same pair.
        var taskOptions = new Dictionary<string, string> { ["sid"] = Program.InstallationId, ["tid"] = Program.DataConnection.ApplicationSettings.ServiceId };
        this.RunBackup(backup, taskOptions);
    }

    /// <summary>
    /// Reports a dashboard success to the activation service only when no backup id is given; with
    /// an id the call does nothing. Both timestamps passed are the current local time.
    /// </summary>
    public void Notify(string? backupId, string? backupName, string sid)
    {
        if (backupId == null)
        {
            Activator.NotifySuccess(Program.DataConnection.ApplicationSettings.ServiceId, sid, NotifyAction.Dashboard, backupName, DateTime.Now, DateTime.Now);
        }
    }

    public void ExportConfig(string backupId)
    {
        this.ExportConfig(Program.DataConnection.GetBackup(backupId));
    }

    /// <summary>
    /// Writes the backup's configuration as config.json to the backup's own target. The target
    /// folder is created only when the metadata has no LastBackupFinished entry. The upload is
    /// blocked on with Wait, so this method returns only after the put completes or throws.
    /// </summary>
    public void ExportConfig(IBackup backup)
    {
        if (backup == null)
        {
            return;
        }

        var options = new Dictionary<string, string> { { "password-salt", Program.DataConnection.ApplicationSettings.PasswordSalt } };
        // The cast throws InvalidCastException if the loaded backend does not implement
        // IStreamingBackend.
        var backend = (IStreamingBackend)BackendLoader.GetBackend(backup.TargetURL, options);

        // Create folder if it does not exist.
        if (backup.Metadata == null || !backup.Metadata.ContainsKey("LastBackupFinished"))
        {
            try
            {
                backend.CreateFolder();
            }
            catch (WebException webEx)
            {
                // An FTP "file unavailable" reply to folder creation is swallowed after its
                // response is closed. Any other web error is rethrown and ends the export.
                if (webEx.Response is FtpWebResponse resp && resp.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
                {
                    resp.Close();
                }
                else
                {
                    throw;
                }
            }
        }

        // Decrypt the stored passphrase used to encrypt the exported configuration.
        var encryption = new CloudBackupEncryption();
        var decryptedPassphrase = encryption.Decrypt(Program.DataConnection.ApplicationSettings.Passphrase, Program.DataConnection.ApplicationSettings.PasswordSalt);
        var import = this.ExportToJson(backup, decryptedPassphrase);

        using var stream = new MemoryStream(import);
        backend.PutAsync("config.json", stream, CancellationToken.None).Wait();
    }

    /// <summary>
    /// Returns false as soon as one path's root directory is missing, and true for an empty list. A
    /// non-empty restoreTarget replaces the filters, so only the target's drive is checked. For
    /// example, filters C:\Data and D:\Docs with target E:\Restore test only E:\. Environment
    /// variables are expanded first, and the raw path is used when expansion yields empty.
    /// </summary>
    public bool CheckDriveAvailability(string[] filters, string restoreTarget)
    {
        var pathFilters = string.IsNullOrEmpty(restoreTarget) ? filters : new[] { restoreTarget };

        foreach (var p in pathFilters)
        {
            var source = SpecialFolders.ExpandEnvironmentVariables(p);
            if (string.IsNullOrEmpty(source))
            {
                source = p;
            }

            // Path.GetPathRoot returns an empty string for a relative path, and
            // Directory.Exists("") is false, so relative paths count as unavailable.
            if (!Directory.Exists(Path.GetPathRoot(source)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Copies each named field from the backup's settings into data, overwriting existing entries.
    /// It returns false at the first field that has no setting, and fields copied before that stay
    /// in data. An empty fields list returns true without changes.
    /// </summary>
    public bool UpdateMailDataBasedOnDatabase(IBackup backup, IEnumerable<string> fields, Dictionary<string, string> data)
    {
        foreach (var field in fields)
        {
            var setting = backup.Settings.SingleOrDefault(x => x.Name == field);
            if (setting == null)
            {
                return false;
            }

            data[field] = setting.Value;
        }

        return true;
    }

    /// <summary>
    /// Deletion is blocked only while the work thread is active and its current task's backup
    /// Equals this one; a queued task that is not running does not block.
    /// </summary>
    public bool CanDelete(IBackup backup)
    {
        if (Program.WorkThread.Active)
        {
            var task = Program.WorkThread.CurrentTask;
            if (backup.Equals(task?.Backup))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns true (locked) unless the backup has a BackupCreated entry and the activation config
    /// is available. In that case it is locked once the config's current time reaches creation plus
    /// Period minutes. For example, with creation at 10:00 and Period 30, the result is false at
    /// 10:29 and true at 10:30.
    /// </summary>
    public bool CheckDeleteWithCode(IBackup backup)
    {
        var lockBackup = true;
        if (backup.Metadata != null && backup.Metadata.ContainsKey("BackupCreated"))
        {
            var dtCreated = backup.Metadata["BackupCreated"].DeserializeDateTime();
            var config = Activator.Config(Program.DataConnection.ApplicationSettings.ServiceId, Program.InstallationId);
            if (config != null)
            {
                lockBackup = config.CurrentDateTime >= dtCreated.AddMinutes(config.Period);
            }
        }

        return lockBackup;
    }

    /// <summary>
    /// Serializes the structure prepared by the data connection to JSON in memory. With a non-blank
    /// passphrase the JSON is AES-encrypted into a second stream; otherwise the plain bytes are
    /// returned.
    /// </summary>
    public byte[] ExportToJson(IBackup backup, string? passPhrase)
    {
        var structure = Program.DataConnection.PrepareBackupForExport(backup);

        byte[] data;
        using var ms = new MemoryStream();
        using (var sw = new StreamWriter(ms))
        {
            global::Common.Serialization.Serializer.SerializeJson(sw, structure, true);
            if (!string.IsNullOrWhiteSpace(passPhrase))
            {
                // Rewinds so the encryptor reads the serialized JSON from its first byte.
                ms.Position = 0;
                using var ms2 = new MemoryStream();
                using var enc = new AESEncryption(passPhrase, new Dictionary<string, string>());
                enc.Encrypt(ms, ms2);
                data = ms2.ToArray();
            }
            else
            {
                data = ms.ToArray();
            }
        }

        return data;
    }

    /// <summary>
    /// Reads the restore form, queues a restore task and returns its TaskID so the caller can track
    /// it. An empty passphrase field becomes null, and the time field is parsed relative to the
    /// current moment.
    /// </summary>
    public long RestoreFiles(IBackup backup, HttpForm input)
    {
        var paths = this.ParsePaths(input["paths"].Value ?? string.Empty);
        var encryptionKey = string.IsNullOrEmpty(input["passphrase"].Value) ? null : input["passphrase"].Value;
        var time = Timeparser.ParseTimeInterval(input["time"].Value, DateTime.Now);
        var target = input["restore-path"].Value;
        var overwrite = input["overwrite"].Value.ParseBool();
        var restorePermissions = input["permissions"].Value.ParseBool();
        var skipMetadata = input["skip-metadata"].Value.ParseBool();

        var taskOptions = new Dictionary<string, string> { ["sid"] = Program.InstallationId, ["tid"] = Program.DataConnection.ApplicationSettings.ServiceId };
        var task = Runner.CreateRestoreTask(backup, paths, time, target, overwrite, restorePermissions, skipMetadata, encryptionKey, taskOptions);

        Program.WorkThread.AddTask(task);
        return task.TaskID;
    }

    /// <summary>
    /// Accepts either a JSON array such as ["a","b"], which gives two paths, or text split at the
    /// platform path separator, for example "C:\a;C:\b" on Windows. Empty pieces are dropped, and
    /// null or empty input gives an empty array.
    /// </summary>
    public string[] ParsePaths(string paths)
    {
        var pathFilters = Array.Empty<string>();

        var trimmedFilter = (paths ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(trimmedFilter) && trimmedFilter.StartsWith("[", StringComparison.Ordinal) && trimmedFilter.EndsWith("]", StringComparison.Ordinal))
        {
            pathFilters = JsonConvert.DeserializeObject<string[]>(trimmedFilter)!;
        }
        else if (paths != null)
        {
            // The JSON test looks at the trimmed text, but this split uses the untrimmed input.
            pathFilters = paths.Split(new[] { Path.PathSeparator.ToString() }, StringSplitOptions.RemoveEmptyEntries);
        }

        return pathFilters;
    }

    /// <summary>
    /// Only form fields that are present become options. only-paths is normalized through ParseBool
    /// to a boolean string, time and version are passed as given, and paths stays null when absent.
    /// repairUpdate selects RepairUpdate instead of Repair. The task is queued, listeners are
    /// signalled and its TaskID is returned.
    /// </summary>
    public long Repair(HttpForm input, bool repairUpdate, IBackup backup)
    {
        string[]? paths = null;
        var repairOptions = new Dictionary<string, string>();

        if (input["only-paths"].Value != null)
        {
            repairOptions["repair-only-paths"] = input["only-paths"].Value!.ParseBool().ToString();
        }

        if (input["time"].Value != null)
        {
            repairOptions["time"] = input["time"].Value!;
        }

        if (input["version"].Value != null)
        {
            repairOptions["version"] = input["version"].Value!;
        }

        if (input["paths"].Value != null)
        {
            paths = this.ParsePaths(input["paths"].Value!);
        }

        var task = Runner.CreateTask(repairUpdate ? OperationType.RepairUpdate : OperationType.Repair, backup, repairOptions, paths);
        Program.WorkThread.AddTask(task);
        Program.StatusEventNotifyer.SignalNewEvent();

        return task.TaskID;
    }

    /// <summary>
    /// delete-local-db is set only for non-blank input and delete-remote-files only when requested;
    /// otherwise those keys are absent. sid and tid are always added. The request is logged before
    /// the task is created, queued and its TaskID returned.
    /// </summary>
    public long RunDelete(IBackup backup, string deleteLocalDb, bool deleteRemoteFiles)
    {
        var taskOptions = new Dictionary<string, string>();
        if (!string.IsNullOrWhiteSpace(deleteLocalDb))
        {
            taskOptions["delete-local-db"] = deleteLocalDb;
        }

        if (deleteRemoteFiles)
        {
            taskOptions["delete-remote-files"] = "true";
        }

        taskOptions["sid"] = Program.InstallationId;
        taskOptions["tid"] = Program.DataConnection.ApplicationSettings.ServiceId;

        Log.WriteInformationMessage(LogTag, "DELETE", "Backup {0} has been added for deletion.", backup.ID);

        var task = Runner.CreateTask(OperationType.Delete, backup, taskOptions);
        Program.WorkThread.AddTask(task);
        Program.StatusEventNotifyer.SignalNewEvent();

        return task.TaskID;
    }
}
