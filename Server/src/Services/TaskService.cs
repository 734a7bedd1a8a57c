/*
 * Schedules cleanup of a backup on the work thread and tracks an abort flag in the backup's
 * metadata. DeleteBackupIfNew either queues a full delete for a backup that has no LastBackupDate,
 * or waits for that backup's running task to end and then queues a removal chosen from the stored
 * backup stage. Each queued task is followed by a status event signal, so listeners see the new
 * work.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Common;
using Common.Interface;
using Common.Logging;
using Common.Serialization;
using Common.Server;

namespace Prisafen.CloudBackup.Server.Services
{
    public class TaskService : BaseService, ITaskService
    {
        private static readonly string LogTag = Log.LogTagFromType<TaskService>();

        public void DeleteBackupIfNew(IBackup backup)
        {
            // A backup whose metadata lacks LastBackupDate gets a delete of both its local
            // database and its remote files. The body returns on its first pass, so it runs at
            // most once.
            while (!backup.Metadata.ContainsKey("LastBackupDate"))
            {
                Log.WriteInformationMessage(LogTag, "DELETE",
                    "Backup {0} has been added for deletion.", backup.ID);

                var requestBody = new Dictionary<string, string>
                {
                    { "delete-local-db", "true" },
                    { "delete-remote-files", "true" },
                    { "sid", global::Server.Program.InstallationId },
                    { "tid", global::Server.Program.DataConnection.ApplicationSettings.ServiceId },
                    { "passphrase", global::Server.Program.DataConnection.ApplicationSettings.Passphrase }
                };

                var task =
                    global::Server.Runner.CreateTask(OperationType.Operation_Delete, backup,
                        requestBody);
                global::Server.Program.WorkThread.AddTask(task);
                global::Server.Program.StatusEventNotifyer.SignalNewEvent();
                return;
            }

            // Wait for backup task termination
            while (global::Server.Program.WorkThread.Active &&
                   global::Server.Program.WorkThread.CurrentTask != null &&
                   global::Server.Program.WorkThread.CurrentTask.BackupID == backup.ID)
            {
                // Polls once a second until the work thread stops or its current task belongs to
                // another backup; while this backup's task runs, the call blocks.
                Thread.Sleep(1000);
            }

            // The stage and the new-fileset flag are read from the backup's database after its
            // task has ended.
            var backupStage = global::Server.Program.DataConnection.GetBackupStage(backup.DBPath);
            var newFilesetExists = global::Server.Program.DataConnection.GetNewFilesetExistsFlag(backup.DBPath);

            // Some of remote files could have been uploaded. Try to remove them.
            var removeLocalBackupRequestBody = new Dictionary<string, string>
            {
                { "sid", global::Server.Program.InstallationId },
                { "tid", global::Server.Program.DataConnection.ApplicationSettings.ServiceId },
                { "passphrase", global::Server.Program.DataConnection.ApplicationSettings.Passphrase }
            };
            // A stage from Started_Prepare (inclusive) up to Completed_SpecificVersion (exclusive)
            // queues removal of unfinished filesets. A stage at or past Completed_SpecificVersion
            // with a new fileset queues removal of version "0". Any other combination queues
            // nothing.
            if (backupStage >= BackupStage.Started_Prepare &&
                backupStage < BackupStage.Completed_SpecificVersion)
            {
                // Removed unfinished backup
                var task =
                    global::Server.Runner.CreateTask(OperationType.Operation_RemoveUnfinishedFilesets, backup,
                        removeLocalBackupRequestBody);
                global::Server.Program.WorkThread.AddTask(task);
                global::Server.Program.StatusEventNotifyer.SignalNewEvent();
            }
            else if (backupStage >= BackupStage.Completed_SpecificVersion && newFilesetExists)
            {
                // Removes newly created backup
                const string version = "0";
                // Version "0" is passed to the remove operation as the version to delete.
                removeLocalBackupRequestBody.Add("version", version);

                var task =
                    global::Server.Runner.CreateTask(OperationType.Operation_Remove, backup,
                        removeLocalBackupRequestBody);
                global::Server.Program.WorkThread.AddTask(task);
                global::Server.Program.StatusEventNotifyer.SignalNewEvent();
            }
        }

        /// <summary>
        /// Single throws if no backup, or more than one, has this id. The first call marks the
        /// backup as aborted, saves the metadata and returns false; later calls find "True" and
        /// return true. backupId must parse as a long for the save step.
        /// </summary>
        public bool IsBackupAborted(string backupId, out IBackup backup)
        {
            backup = global::Server.Program.DataConnection.Backups.Single(x => x.ID == backupId);
            backup.Metadata.TryGetValue("Aborted", out var aborted);
            if (aborted == bool.TrueString)
            {
                return true;
            }

            backup.Metadata["Aborted"] = bool.TrueString;
            global::Server.Program.DataConnection.SetMetadata(backup.Metadata, long.Parse(backupId));
            return false;
        }
    }
}
