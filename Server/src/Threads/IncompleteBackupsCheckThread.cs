/*
 * Every minute, while online and with live control Running, queues the backups listed in
 * IncompleteBackups. A backup is queued only when it is neither running nor queued and its
 * RunIfRestart parses to true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.Serialization;
using Server;
using Server.LiveControls;
using Utility = Common.Utility.Utility;

namespace Prisafen.CloudBackup.Server.Threads
{
    public class IncompleteBackupsCheckThread : AbstractBackgroundThread
    {
        protected override async Task DoWork()
        {
            try
            {
                if (!Utility.HasInternetConnection())
                {
                    // When offline, the check retries after ten seconds instead of one minute.
                    await Task.Delay(TimeSpan.FromSeconds(10), StoppingToken);
                    return;
                }

                if (Program.LiveControl.State == LiveControlState.Running &&
                    !string.IsNullOrEmpty(Program.DataConnection.ApplicationSettings.IncompleteBackups))
                {
                    var incompleteBackupsStr =
                        Program.DataConnection.ApplicationSettings.IncompleteBackups.Split(',');
                    var backupIds = Program.WorkThread.CurrentTasks.Select(x => x.BackupID).ToList();
                    if (Program.WorkThread.CurrentTask != null)
                        backupIds.Insert(0, Program.WorkThread.CurrentTask.BackupID);
                    // Except drops ids that are running or queued, and any listed more than once.
                    // Ids with no stored backup or no RunIfRestart entry are skipped.
                    foreach (var incompleteBackupId in incompleteBackupsStr.Except(backupIds))
                    {
                        var dbBackup = Program.DataConnection.GetBackup(incompleteBackupId);
                        if (dbBackup != null &&
                            dbBackup.Metadata.ContainsKey("RunIfRestart"))
                        {
                            bool.TryParse(dbBackup.Metadata["RunIfRestart"], out var runIfRestart);
                            if (runIfRestart)
                            {
                                var data = new Dictionary<string, string>
                                {
                                    ["sid"] = Program.InstallationId,
                                    ["tid"] = Program.DataConnection.ApplicationSettings.ServiceId
                                };
                                Program.WorkThread.AddTask(
                                    Runner.CreateTask(OperationType.Backup, dbBackup, data),
                                    true);
                            }
                        }
                    }

                    Program.StatusEventNotifyer.SignalNewEvent();
                }
            }
            catch
            {
            }

            await Task.Delay(TimeSpan.FromMinutes(1), StoppingToken);
        }
    }
}
