/*
 * Queues deletion tasks for backups in the shared backup list and keeps a "Deleting" flag in each
 * backup's metadata. DeleteBackup waits until the work thread is no longer running a task for that
 * backup, then enqueues a task and signals the status notifier. A backup with no LastBackupDate
 * entry is deleted outright, along with its local database and remote files. A backup that has one
 * only has its latest version deleted, and only when its stored stage falls within a set range.
 */
using Common;
using Common.Interface;
using Common.Logging;
using Common.Serialization;
using Common.Server;
using Common.Server.ErrorHandling;
using Server;
using Server.Database;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Prisafen.CloudBackup.Server.Services
{
    public class QuotaService : BaseService, IQuotaService
    {
        private static readonly string LogTag = Log.LogTagFromType<QuotaService>();

        public void DeleteBackup(string backupId)
        {
            // SingleOrDefault throws if more than one backup has the same ID; an unknown ID makes
            // the call return without doing anything.
            var backup = Program.DataConnection.Backups.SingleOrDefault(x => x.ID == backupId);

            if (backup == null)
            {
                return;
            }

            // The LastBackupDate key is taken to mean at least one backup has run, which is why
            // the two paths differ.
            if (!backup.Metadata.ContainsKey("LastBackupDate"))
            {
                Log.WriteInformationMessage(LogTag, "DELETE", "Backup {0} has been added for deletion.", backup.ID);

                WaitForFinish(backup.ID);

                // The service, installation and passphrase values come from application settings,
                // so the task uses the values current at the time it is queued.
                var extraOptions = new Dictionary<string, string> {
                { "delete-local-db", "true" },{ "delete-remote-files", "true" }, { "sid", Program.InstallationId }, { "tid", Program.DataConnection.ApplicationSettings.ServiceId }, { "passphrase", Program.DataConnection.ApplicationSettings.Passphrase }
            };

                IRunnerData task = Runner.CreateTask(OperationType.Delete, backup, extraOptions);

                Program.WorkThread.AddTask(task);

                Program.StatusEventNotifyer.SignalNewEvent();
            }
            else
            {
                Log.WriteInformationMessage(LogTag, "DELETE", "Latest backup {0} version has been added for deletion.", backup.ID);

                WaitForFinish(backup.ID);

                BackupStage backupStage = Program.DataConnection.GetBackupStage(backup.DBPath);

                // Relies on the enum's numeric order: any stage from AttemptingToRunBackup through
                // Complete qualifies, and stages outside it queue nothing.
                if (backupStage >= BackupStage.AttemptingToRunBackup && backupStage <= BackupStage.Complete)
                {
                    var lastBackupExtraOperations = new Dictionary<string, string> {
                        { "sid", Program.InstallationId }, { "tid", Program.DataConnection.ApplicationSettings.ServiceId }, { "passphrase", Program.DataConnection.ApplicationSettings.Passphrase }
                    };

                    IRunnerData deleteTask = Runner.CreateTask(OperationType.DeleteLatest, backup, lastBackupExtraOperations);

                    Program.WorkThread.AddTask(deleteTask);

                    Program.StatusEventNotifyer.SignalNewEvent();
                }
            }
        }

        public bool IsBackupDeleting(string backupId)
        {
            var backup = Program.DataConnection.Backups.SingleOrDefault(x => x.ID == backupId);

            if (backup == null)
            {
                return false;
            }

            // When the key is missing, deleting stays null, so the comparison below is false.
            backup.Metadata.TryGetValue("Deleting", out string deleting);

            if (deleting == bool.TrueString)
            {
                return true;
            }

            return false;
        }

        public void MarkAsDeleting(string backupId)
        {
            var backup = Program.DataConnection.Backups.SingleOrDefault(x => x.ID == backupId);

            if (backup == null)
            {
                return;
            }

            //Overwrite or existing value makes no difference
            backup.Metadata["Deleting"] = bool.TrueString;
            // backupId must parse as a long, since metadata is stored under the numeric ID.
            Program.DataConnection.SetMetadata(backup.Metadata, long.Parse(backupId));
        }

        private void WaitForFinish(string backupId)
        {
            // Polls once a second with no timeout; it also stops when the thread is inactive or
            // has no current task.
            while (Program.WorkThread.Active && Program.WorkThread.CurrentTask != null && Program.WorkThread.CurrentTask.BackupID == backupId)
            {
                Thread.Sleep(1000);
            }
        }
    }
}
