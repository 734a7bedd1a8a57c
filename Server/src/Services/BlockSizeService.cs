/*
 * Manages the remote block ("dblock") size of backups: it reads and seeds the application-wide
 * default and queues work-thread tasks that rebuild backups with a new size. For each backup a
 * change either flags it and leaves it for later (incomplete or in repair with RunIfRestart),
 * flags it and queues a Repair task (a recorded failure), or clones it. Cloning marks the original
 * ToBeDeleted and saves a copy with no ID or DBPath and with ChangingDblockSize set, under the
 * original's schedule. A ChangedDblockSize task then receives both, and the last backup in the
 * list gets an "is-last" option. An interrupted change is resumed by queuing the same task type
 * against the interrupted copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Common.Interface;
using Common.Logging;
using Common.Serialization;
using Common.Server;
using Core;
using Prisafen.CloudBackup.Common.Activation;
using Server;

namespace Prisafen.CloudBackup.Server.Services
{
    public class BlockSizeService : BaseService, IBlockSizeService 
    {
		private static readonly string LogTag = Log.LogTagFromType<BlockSizeService>();

#region Public methods
        
        /// <summary>
        /// Returns the stored default unless it is null, empty or "64mb" in any letter case, in
        /// which case Options.DefaultVolumeSize is returned instead; for example "64MB" yields the
        /// Options value, while "100mb" is returned as is.
        /// </summary>
        public string GetBlockSize()
        {
            if (!string.IsNullOrEmpty(Program.DataConnection.ApplicationSettings.DefaultDblockSize) && !Program.DataConnection.ApplicationSettings.DefaultDblockSize.Equals("64mb", StringComparison.OrdinalIgnoreCase))
            {
                return Program.DataConnection.ApplicationSettings.DefaultDblockSize;
            }
            return Options.DefaultVolumeSize;
        }

        /// <summary>
        /// Stores blockSize as the application-wide default and then processes every backup in
        /// Program.DataConnection.Backups; the success notice is sent with begin and end taken back
        /// to back, before any task has run.
        /// </summary>
        public void ChangeBlockSizeBackups(string blockSize)
        {
            Program.DataConnection.ApplicationSettings.DefaultDblockSize = blockSize;
            var begin = DateTime.Now;
            Activator.NotifySuccess(Program.DataConnection.ApplicationSettings.ServiceId, Program.InstallationId, NotifyAction.ChangeBlockSize,"",begin,DateTime.Now);
            RunChangeBlockSizeTasks(Program.DataConnection.Backups,blockSize);
        }

        /// <summary>
        /// Leaves the stored default unchanged; because the single backup is wrapped in a
        /// one-element array, it is also the last backup and its task gets "is-last".
        /// </summary>
        public void ChangeBlockSizeBackup(IBackup backup, string blockSize)
        {
            var begin = DateTime.Now;
            Activator.NotifySuccess(Program.DataConnection.ApplicationSettings.ServiceId, Program.InstallationId, NotifyAction.ChangeBlockSize,"",begin,DateTime.Now);
            RunChangeBlockSizeTasks(new IBackup[] { backup }, blockSize);
        }

        public void FixInterruptedChangeBlockSizeBackups(IBackup originalbackup, IBackup interruptedBackup, string blockSize)
        {
            var begin = DateTime.Now;
            Activator.NotifySuccess(Program.DataConnection.ApplicationSettings.ServiceId, Program.InstallationId, NotifyAction.ChangeBlockSize,"",begin,DateTime.Now);
            RunFixInterruptedChangeBlockSizeTasks(originalbackup, interruptedBackup, blockSize);
        }

        /// <summary>
        /// Acts only while the default is null or empty. With no backups it takes
        /// Options.DefaultVolumeSize; otherwise it copies the "dblock-size" setting of the first
        /// backup, re-read by ID. If that setting is absent the default becomes null, and if
        /// Settings is null nothing is stored, so a later call tries again.
        /// </summary>
        public void SetDefaultDblockSize()
        {
            if (string.IsNullOrEmpty(Program.DataConnection.ApplicationSettings.DefaultDblockSize))
            {
                Log.WriteInformationMessage(LogTag, "SetDefaultDblockSize", "Default block is empty");
                if (Program.DataConnection.Backups == null || Program.DataConnection.Backups.Length == 0)
                {
                    Log.WriteInformationMessage(LogTag, "SetDefaultDblockSize", "No backups, setting dblock size to default: " + Options.DefaultVolumeSize);
                    Program.DataConnection.ApplicationSettings.DefaultDblockSize = Options.DefaultVolumeSize;
                }
                else
                {
                    Log.WriteInformationMessage(LogTag, "SetDefaultDblockSize", "Found backups, trying to set dblock size");
                    var sample = Program.DataConnection.Backups.First();
                    sample = Program.DataConnection.GetBackup(sample.ID);
                    if (sample.Settings != null)
                    {
                        Log.WriteInformationMessage(LogTag, "SetDefaultDblockSize", "Found settings, trying to set dblock size");
                        var dblock = sample.Settings.FirstOrDefault(x => x.Name == "dblock-size");
                        Log.WriteInformationMessage(LogTag, "SetDefaultDblockSize", "Got setting: " + dblock);
                        Log.WriteInformationMessage(LogTag, "SetDefaultDblockSize", "Setting dblock size to: " + dblock?.Value);
                        Program.DataConnection.ApplicationSettings.DefaultDblockSize = dblock?.Value;
                    }
                }
            }
        }

#endregion


#region Private methods

        /// <summary>
        /// Queues at most one task per backup. Backups missing from the store are skipped, and
        /// flagged or failed ones skip the size change through continue.
        /// </summary>
        private void RunChangeBlockSizeTasks(IBackup[] backups , string blockSize)
        {
            Log.WriteInformationMessage(LogTag, "ChangeBlockSize", "Change block size process started");
            // An empty array gives null here, and the loop then does nothing.
            var lastBackup = backups.LastOrDefault();
            // IncompleteBackups and InRepairBackups are comma-separated ID lists; "3,7" splits to
            // {"3","7"}, and Contains needs an exact match, so " 7" would not match ID "7".
            var incompleteArray = new string [0];
            if (Program.DataConnection.ApplicationSettings.IncompleteBackups != null)
            {
                incompleteArray = Program.DataConnection.ApplicationSettings.IncompleteBackups.Split(',');
            }

            var inRepairArray = new string[0];
            if (Program.DataConnection.ApplicationSettings.InRepairBackups != null)
            {
                inRepairArray = Program.DataConnection.ApplicationSettings.InRepairBackups.Split(',');
            }

            foreach (var backup in backups)
            {
                var origBackup = Program.DataConnection.GetBackup(backup.ID);
                if (origBackup != null)
                {
                    if (incompleteArray.Contains(origBackup.ID) || inRepairArray.Contains(origBackup.ID))
                    {
                        if (origBackup.Metadata.ContainsKey("RunIfRestart"))
                        {
                            // A missing or unparsable value leaves runIfRestart false, so the
                            // backup falls through to the failure check and the normal size
                            // change.
                            bool.TryParse(origBackup.Metadata["RunIfRestart"], out bool runIfRestart);
                            if (runIfRestart)
                            {
                                //We dont do any task on backups with incomplete state.
                                origBackup.Metadata["BlockToBeChanged"] = bool.TrueString;
                                Program.DataConnection.SetMetadata(origBackup.Metadata, long.Parse(origBackup.ID));
                                continue;
                            }
                        }
                    }

                    // Any FailureReason other than FailureBackupReason.None routes the backup to a
                    // Repair task carrying that reason instead of a size change; if origBackup has
                    // no such key, reason is null, which also differs from "None" and takes this
                    // path.
                    if (backup.Metadata.ContainsKey("FailureReason"))
                    {
                        origBackup.Metadata.TryGetValue("FailureReason", out string reason);
                        if (reason != FailureBackupReason.None.ToString())
                        {
                            origBackup.Metadata["BlockToBeChanged"] = bool.TrueString;
                            Program.DataConnection.SetMetadata(origBackup.Metadata, long.Parse(origBackup.ID));

                            var options = new Dictionary<string, string>
                            {
                                { "sid", Program.InstallationId },
                                { "tid", Program.DataConnection.ApplicationSettings.ServiceId },
                                { "failure-reason", reason }
                            };
                            Program.WorkThread.AddTask(Runner.CreateTask(OperationType.Repair, origBackup, options), true);
                            continue;
                        }
                    }

                    // A fresh dictionary on each call, so keys later added to uploadOptions never
                    // leak into the options given to the task.
                    var commonOptions = CreateCommonOptions(blockSize);
                    if (backup.Equals(lastBackup))
                    {
                        commonOptions["is-last"] = bool.TrueString;
                    }
                    
                    // ID and DBPath are cleared before the copy is saved, and the DBPath that
                    // uploadOptions later reads from the copy is whatever that save leaves on it.
                    var backupCopy = Program.DataConnection.GetBackup(backup.ID);
                    backupCopy.ID = null;
                    backupCopy.DBPath = null;
                    backupCopy.Metadata["ChangingDblockSize"] = bool.TrueString;
                    SetDblockSize(backupCopy, blockSize);
                    
                    // The original is saved first with its schedule; the copy is then saved with
                    // the schedule found for the same ID, so both end up tied to one schedule.
                    origBackup.Metadata["ToBeDeleted"] = "True";
                    
                    Log.WriteInformationMessage(LogTag, "ChangeBlockSize", "Update backup to process.");
                    Program.DataConnection.AddOrUpdateBackupAndSchedule(origBackup, FindSchedule(origBackup.ID));
                    Log.WriteInformationMessage(LogTag, "ChangeBlockSize", "Add backup copy.");
                    Program.DataConnection.AddOrUpdateBackupAndSchedule(backupCopy,FindSchedule(backup.ID));
                    var uploadOptions = CreateCommonOptions(blockSize);
                    uploadOptions["targetUrl"] = Program.DataConnection.ApplicationSettings.TargetUrl;
                    uploadOptions["dbpath"] = backupCopy.DBPath;

                    Log.WriteInformationMessage(LogTag, "ChangeBlockSize", "Start task.");
                    // The original is passed as the task's backup and the copy as the last
                    // argument, together with both option sets.
                    var task = Runner.CreateTask(OperationType.ChangedDblockSize, origBackup, commonOptions, null, uploadOptions, backupCopy);
                    Program.WorkThread.AddTask(task);
                    Program.StatusEventNotifyer.SignalNewEvent();
                }
            }
        }
        
        /// <summary>
        /// Returns early if the original no longer exists. Otherwise it clears ToBeDeleted and
        /// Deleting on the passed original and saves them. It then queues ChangedDblockSize with
        /// the roles reversed compared with a fresh change: the interrupted backup is the task's
        /// backup and the original is the copy argument. The upload options carry the original's
        /// DBPath and fixInterruptedChangeBlock.
        /// </summary>
        private void RunFixInterruptedChangeBlockSizeTasks(IBackup originalBackup, IBackup interruptedBackup, string blockSize)
        {
            Log.WriteInformationMessage(LogTag, "ChangeBlockSize", "Interrupted change block size fix process started");
            var backup = Program.DataConnection.GetBackup(originalBackup.ID);
            if (backup == null)
            {
                //Backup deleted, nothing to do.
                return;
            }
            
            var commonOptions = CreateCommonOptions(blockSize);
            
            var uploadOptions = CreateCommonOptions(blockSize);
            uploadOptions["targetUrl"] = Program.DataConnection.ApplicationSettings.TargetUrl;
            uploadOptions["dbpath"] = originalBackup.DBPath;
            uploadOptions["fixInterruptedChangeBlock"] = bool.TrueString;

            // Metadata is taken from the passed originalBackup object; the re-read backup is used
            // only for the existence check.
            originalBackup.Metadata["ToBeDeleted"] = bool.FalseString;
            originalBackup.Metadata["Deleting"] = bool.FalseString;
            Program.DataConnection.SetMetadata(originalBackup.Metadata,long.Parse(originalBackup.ID));
            
            Log.WriteInformationMessage(LogTag, "ChangeBlockSize", "Start task.");
            // We specify the original backup because it contains the old remote volume name
            var task = Runner.CreateTask(OperationType.ChangedDblockSize, interruptedBackup, commonOptions, null, uploadOptions, originalBackup);
            Program.WorkThread.AddTask(task);
            Program.StatusEventNotifyer.SignalNewEvent();
        }

        /// <summary>
        /// sid carries the installation ID, tid the service ID and dblock-size the requested size;
        /// each call builds a new dictionary.
        /// </summary>
        private static Dictionary<string, string> CreateCommonOptions(string blockSize)
        {
            return new Dictionary<string, string>
            {
                { "sid", Program.InstallationId },
                { "tid", Program.DataConnection.ApplicationSettings.ServiceId },
                { "dblock-size", blockSize }
            };
        }
        
        /// <summary>
        /// Looks up schedules tagged "ID=&lt;backupId&gt;"; if several match, the first returned is
        /// used, and if none match the result is null.
        /// </summary>
        private ISchedule FindSchedule(string backupId)
        {
            var schIds = Program.DataConnection.GetScheduleIDsFromTags(new [] { "ID=" + backupId });
            if (!schIds.Any())
            {
                return null;
            }
            return Program.DataConnection.GetSchedule(schIds.First());
        }

        /// <summary>
        /// The settings are copied to a list, the existing entry is updated in place and the array
        /// is reassigned; a backup without its own entry keeps its settings unchanged.
        /// </summary>
        private void SetDblockSize(IBackup backup, string blockSize)
        {
            Log.WriteInformationMessage(LogTag, "ChangeBlockSize","Set block size.");
            var sets = backup.Settings.ToList();
            var blockSizeSettingIndex = sets.FindIndex(x => x.Name == "dblock-size");
            if (blockSizeSettingIndex >= 0)
            {
                // Only a dblock-size setting of the copy's own is changed.
                sets[blockSizeSettingIndex].Value = blockSize;           
            }
            //It doesn't have dblock-size setting becuse it takes the value of the supreme setting.
           
            backup.Settings = sets.ToArray();
        }
#endregion
    }
}
