/*
 * Rebuilds backup definitions from the storage target and queues a repair for each. RecoverConfigs
 * lists the folders at the target root, downloads each folder's config.json to a temp file and
 * hands it to ImportBackup. ImportBackup decrypts the file with the passphrase, rejects duplicate
 * names and invalid definitions, points the backup at a subfolder named from its name, fixes the
 * schedule, saves everything and queues a repair. Once the loop ends, the last queued task gets an
 * "is-last" option. Delete separately queues a DeleteAll task for a placeholder backup placed at
 * the target root.
 */
using Common.Interface;
using Common.Logging;
using Common.Serialization;
using Common.Server;
using Common.Utility;
using Server;
using Server.Database;
using Server.Serializable;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using Common.DynamicLoader;

namespace Prisafen.CloudBackup.Server.Services
{
    public class RecoverService : BaseService, IRecoverService
    {
        private static readonly string LogTag = Log.LogTagFromType<RecoverService>();

        public void RecoverConfigs(Dictionary<string, string> serverSettings)
        {
            Log.WriteInformationMessage(LogTag, "RecoverStarted", "Recover backups process started");

            // The indexer throws KeyNotFoundException when the settings have no passphrase entry.
            var passphrase = serverSettings["cloud-backup-passphrase"];
            var backendOptions = new Dictionary<string, string>()
                {
                    { "password-salt", Program.DataConnection.ApplicationSettings.PasswordSalt }
                };
            // Removing the "$dir$" marker points the backend at the root that holds every backup
            // folder.
            using (var backend = BackendLoader.GetBackend(Program.DataConnection.ApplicationSettings.TargetUrl.Replace("$dir$", ""), backendOptions))
            {
                List<IRunnerData> impTasks = new List<IRunnerData>();

                foreach (var item in backend.List())
                {
                    // Only real subfolders are handled; the "." and ".." entries are skipped.
                    if (item.IsFolder && item.Name != ".." && item.Name != ".")
                    {
                        // A new temp file is created for each folder and removed in the finally
                        // block, whether or not the import succeeds.
                        var temp = Path.GetTempFileName();
                        try
                        {
                            Log.WriteInformationMessage(LogTag, "Recover", "Try to get config file {0}/config.json", item.Name);
                            backend.Get(item.Name + "/config.json", temp);

                            Log.WriteInformationMessage(LogTag, "Recover", "Importing backup");
                            ImportBackup(temp, true, passphrase, out var task);
                            impTasks.Add(task);
                        }
                        catch (Exception ex)
                        {
                            Log.WriteErrorMessage(LogTag, "RecoverError", ex, "Recover process error: {0}", ex.Message);

                            // Only this exact message stops the whole recovery. Any other error is
                            // logged, and the loop moves on to the next folder.
                            if (ex.Message == "Invalid password or corrupted data")
                            {
                                throw new ArgumentException("Invalid password or corrupted data");
                            }
                        }
                        finally
                        {
                            if (File.Exists(temp))
                            {
                                File.Delete(temp);
                            }
                        }
                    }
                }

                if (impTasks.Any())
                {
                    // Marks the last queued repair so the code handling it can tell the batch is
                    // finished. When nothing was imported, no option is added.
                    impTasks.Last().ExtraOptions.Add("is-last", bool.TrueString);
                }
            }
        }

        private void ImportBackup(string configurationFile, bool importMetadata, string passPhrase, out IRunnerData task)
        {
            Log.WriteInformationMessage(LogTag, "Recover", "Loading configuration");
            // The passphrase is passed as a delegate, so LoadConfiguration reads it only when it
            // needs it.
            ImportExportStructure importedStructure = LoadConfiguration(configurationFile, importMetadata, () => passPhrase);

            using (var db = Program.GetDatabaseConnection(new Dictionary<string, string>()))
            {
                // Names are compared without regard to case, so "Docs" and "docs" count as the
                // same backup.
                if (db.Backups.Any(x => x.Name.Equals(importedStructure.Backup.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException("A backup with the name " + importedStructure.Backup.Name + " already exists.");
                }

                Log.WriteInformationMessage(LogTag, "Recover", "Validating backup");

                string validationMessage = db.ValidateBackup(importedStructure.Backup, importedStructure.Schedule);

                if (!string.IsNullOrWhiteSpace(validationMessage))
                {
                    throw new InvalidOperationException(validationMessage);
                }

                // Replaces "$dir$" with the hex MD5 of the backup name, so each recovered backup
                // gets its own folder under the shared target.
                importedStructure.Backup.TargetURL = Program.DataConnection.ApplicationSettings.TargetUrl.Replace("$dir$", MD5HashHelper.GetHexHash(importedStructure.Backup.Name));

                Log.WriteInformationMessage(LogTag, "Recover", "Setting schedule");
                // Runs before the save, so the backup is stored with the adjusted schedule, or
                // with none.
                SetSchedule(importedStructure);

                Log.WriteInformationMessage(LogTag, "Recover", "Creating backup");
                db.AddOrUpdateBackupAndSchedule(importedStructure.Backup, importedStructure.Schedule);

                // When the imported dblock-size differs from the application default, it becomes
                // the new default.
                var dblock = importedStructure.Backup.Settings.FirstOrDefault(x => x.Name == "dblock-size");
                if (dblock != null && !dblock.Value.Equals(Program.DataConnection.ApplicationSettings.DefaultDblockSize))
                {
                    Log.WriteInformationMessage(LogTag, "Recover", "Setting default dblock-size: {0}", dblock.Value);
                    Program.DataConnection.ApplicationSettings.DefaultDblockSize = dblock.Value;
                }

                Log.WriteInformationMessage(LogTag, "Recover", "Running repair");
                // Passing false selects OperationType.Repair rather than RepairUpdate.
                task = Repair(importedStructure.Backup, false);
            }
        }

        private IRunnerData Repair(IBackup backup, bool repairUpdate)
        {

            // A null filter means no file filter is passed to the task.
            string[] filter = null;

            Dictionary<string, string> extraopts = new Dictionary<string, string>();

            IRunnerData task = Runner.CreateTask(repairUpdate ? OperationType.RepairUpdate : OperationType.Repair, backup, extraopts, filter);

            Program.WorkThread.AddTask(task);

            Program.StatusEventNotifyer.SignalNewEvent();

            return task;
        }

        public void Delete()
        {
            Dictionary<string, string> extraOptions = new Dictionary<string, string>();
            // Empty ID and Name, with the bare target root, make this placeholder cover the whole
            // target rather than one backup.
            IBackup backup = new Backup() { ID = string.Empty, Name = string.Empty, TargetURL = Program.DataConnection.ApplicationSettings.TargetUrl.Replace("$dir$", ""), Metadata = new Dictionary<string, string>() };

            IRunnerData task = Runner.CreateTask(OperationType.DeleteAll, backup, extraOptions);

            Program.WorkThread.AddTask(task);

            Program.StatusEventNotifyer.SignalNewEvent();
        }

        private void SetSchedule(ImportExportStructure importedStructure)
        {
            // A missing schedule, or one with no allowed days, is dropped, so the backup is saved
            // unscheduled.
            if (importedStructure.Schedule == null || (importedStructure.Schedule != null && (importedStructure.Schedule.AllowedDays == null || importedStructure.Schedule.AllowedDays.Length == 0)))
            {
                importedStructure.Schedule = null;
                return;
            }

            // Moves the start time onto the nearest day the schedule allows.
            importedStructure.Schedule.Time = global::Common.Utility.Utility.FindNearestAllowedDay(importedStructure.Schedule.AllowedDays,
                importedStructure.Schedule.Time);

            if (Program.ServiceProvider.ApplicationService.IsMailBackup())
            {
                var parsedRepeatTime = global::Common.Utility.Timeparser.ParseTimeSpan(importedStructure.Schedule.Repeat);
                // For mail backups with a repeat shorter than a day, the next run becomes now plus
                // one interval. For example, a 6-hour repeat schedules it 6 hours after the
                // current UTC time.
                if (parsedRepeatTime.TotalDays < 1)
                {
                    importedStructure.Schedule.Time = DateTime.UtcNow.Add(parsedRepeatTime);
                }
            }
        }
    }
}
