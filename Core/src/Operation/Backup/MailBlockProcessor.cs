/*
 * Reads changed mail entries from a channel, splits each message's bytes into blocks on the stream
 * block channel, and records the resulting file version in the backup database. Metadata for the
 * entry is resolved on a separate task that runs while the content is processed and can also write
 * blocks to the same channel; it is awaited only after the content is done. The new content hash
 * is compared with the hash stored for the entry's database id to decide whether the message is
 * unchanged, changed only in metadata, new, or changed. Each outcome updates the counters in the
 * results object and the stats collector. An error in one entry is logged and the loop moves on,
 * except a retired channel, which ends the loop.
 */
using Common.Core;
using Common.Interface;
using Common.Logging;
using Common.Utility;
using CoCoL;
using Core.Operation.Backup;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Prisafen.CloudBackup.Core.Operation.Backup {
    public class MailBlockProcessor {
        private static readonly string LogTag = Log.LogTagFromType(typeof(MailBlockProcessor));

        public static Task Run(IOptions options, BackupDatabase database, BackupStatsCollector stats, IMailBackupResults result) {
            return AutomationExtensions.RunTask(
                new {
                    Input = Channels.AcceptedChangedMail.ForRead,
                    StreamBlockChannel = Channels.StreamBlock.ForWrite
                },
                async self => {
                    // Progress is checked before each read, and the read waits until the next
                    // entry arrives or the channel is retired.
                    while (await result.TaskReader.ProgressAsync) {
                        var mailEntry = await self.Input.ReadAsync();
                        try {
                            var hint = options.GetCompressionHintFromFilename(mailEntry.Path);

                            // A negative DbId means the message has no earlier record, so oldHash
                            // stays null and the entry is later counted as added.
                            string oldHash = mailEntry.DbId < 0 ? null : await database.GetFileHashAsync(mailEntry.DbId);

                            // Runs next to content processing rather than after it, so both feed
                            // StreamBlockChannel at the same time.
                            var metaTask = Task.Run(async () => {
                                // Fetch the previous metadataset
                                long metaid;

                                if (mailEntry.MetadataChanged) {
                                    metaid = (await MetadataPreProcess.AddMetadataToOutputAsync(mailEntry.Path, mailEntry.MetaHashAndSize, database, self.StreamBlockChannel)).Item2;
                                }
                                else {
                                    // Unchanged metadata is looked up by hash and blob length to
                                    // reuse its existing id instead of writing it again.
                                    var lastmeta = await database.GetMetadataIDAsync(mailEntry.MetaHashAndSize.FileHash, mailEntry.MetaHashAndSize.Blob.Length);
                                    if (lastmeta.Item1)
                                        metaid = lastmeta.Item2;
                                    else {
                                        Log.WriteWarningMessage(LogTag, "UnexpectedMetadataLookup", null, "Metadata was reported as not changed, but still requires being added?\nHash: {0}, Length: {1}, ID: {2}, Path: {3}", mailEntry.MetaHashAndSize.FileHash, mailEntry.MetaHashAndSize.Blob.Length, lastmeta.Item2, mailEntry.Path);

                                        // The flag is set here because the classification below
                                        // reads it after metaTask is awaited, so a failed lookup
                                        // is counted as a metadata change.
                                        mailEntry.MetadataChanged = true;
                                        metaid = (await MetadataPreProcess.AddMetadataToOutputAsync(mailEntry.Path, mailEntry.MetaHashAndSize, database, self.StreamBlockChannel)).Item2;
                                    }
                                }

                                return metaid;
                            });


                            global::Core.Operation.Backup.StreamProcessResult fileStreamData;
                            using (var fs = new MemoryStream(mailEntry.Data)) {
                                fileStreamData = await global::Core.Operation.Backup.StreamBlock.ProcessStream(self.StreamBlockChannel, mailEntry.Path, fs, false, hint);
                            }
                            await stats.AddOpenedFile(fileStreamData.Streamlength);

                            // Awaited only now so the metadata work overlaps the content
                            // processing above.
                            var metadataId = await metaTask;

                            var hash = fileStreamData.Streamhash;
                            var fileSize = fileStreamData.Streamlength;

                            // With equal hashes and unchanged metadata, only the last-write time
                            // is updated; with equal hashes and new metadata, a new file record is
                            // added and continue skips the unmodified update.
                            if (oldHash == hash) {
                                if (!mailEntry.MetadataChanged)
                                    Log.WriteVerboseMessage(LogTag, "NoFileChanges", "File has not changed {0}", mailEntry.Path);
                                else {
                                    Log.WriteVerboseMessage(LogTag, "FileMetadataChanged", "File has only metadata changes {0}", mailEntry.Path);
                                    result.ChangedMessages++;

                                    await database.AddFileAsync(mailEntry.PathPrefixId, mailEntry.FileName, mailEntry.LastWrite, fileStreamData.Blocksetid, metadataId);
                                    continue;
                                }

                                // A failure here is only logged, so the message still counts as
                                // processed.
                                try {
                                    await database.AddUnmodifiedAsync(mailEntry.DbId, mailEntry.LastWrite);
                                }
                                catch (Exception ex) {

                                    Log.WriteWarningMessage(LogTag, "FailedToAddFile", ex, "Failed while attempting to add unmodified file to database: {0}", mailEntry.Path);
                                }
                            } else {
                                // A null old hash means no stored version exists, so the message
                                // counts as added rather than changed.
                                if (oldHash == null) {
                                    Log.WriteVerboseMessage(LogTag, "NewFile", "New file {0}", mailEntry.Path);
                                    result.AddedMessages++;
                                } else {
                                    Log.WriteVerboseMessage(LogTag, "ChangedFile", "File has changed {0}", mailEntry.Path);
                                    result.ChangedMessages++;
                                }

                                // Stats are chosen by DbId, while the result counters above are
                                // chosen by oldHash.
                                if (mailEntry.DbId < 0) {
                                    await stats.AddAddedFile(fileSize);
                                    if (options.Dryrun)
                                        Log.WriteVerboseMessage(LogTag, "WouldAddNewFile", "Would add new file {0}, size {1}", mailEntry.Path, Utility.FormatSizeString(fileSize));
                                } else {
                                    // Not strictly correct that the file is "opened" since we do not know
                                    // if it is modified until we process it, but it is not counted as either
                                    // unmodified or added.
                                    await stats.AddModifiedFile(fileSize);
                                    if (options.Dryrun)
                                        Log.WriteVerboseMessage(LogTag, "WouldAddChangedFile", "Would add changed file {0}, size {1}", mailEntry.Path, Utility.FormatSizeString(fileSize));
                                }

                                // The record is written whether or not Dryrun is set; Dryrun only
                                // adds the log lines above.
                                await database.AddFileAsync(mailEntry.PathPrefixId, mailEntry.FileName, mailEntry.LastWrite, fileStreamData.Blocksetid, metadataId);
                            }
                        }
                        catch (Exception ex) {
                            // A retired channel ends the loop and so the task; any other exception
                            // skips just this entry.
                            if (ex.IsRetiredException())
                                break;
                            Log.WriteWarningMessage(LogTag, "PathProcessingFailed", ex, "Failed to process path: {0}", mailEntry.Path);
                        }
                    }
                }, true);
        }
    }
}
