/*
 * Connects a mail client, reads the full folder tree, flattens it into a list, and for each folder
 * writes a directory entry followed by one entry per message to the source mails channel. Messages
 * are produced lazily by FetchMessages, which serializes each MIME message into memory, merges its
 * headers and builds a path ending in the message id. Progress phases are reported before the
 * folder fetch and the message fetch. When the task reader stops progress, the loop breaks between
 * folders or returns in the middle of a folder. On POSIX clients every emitted path starts with
 * the directory separator.
 */
using Common;
using Common.Core;
using Common.Interface;
using Common.IO;
using Common.Logging;
using CoCoL;
using Core.Operation.Backup;
using Prisafen.CloudBackup.Common.DynamicLoader;
using Prisafen.CloudBackup.Common.MailBackup;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Prisafen.CloudBackup.Core.Operation.Backup {
    public static class MailEnumerationProcess {
        private static readonly string LogTag = Log.LogTagFromType(typeof(MailEnumerationProcess));

        /// <summary>
        /// Emits any missing folder or file across all specified mail folders
        /// </summary>
        public static Task Run(IOptions options, IMailBackupResults result, CancellationToken cancellationToken) {
            return AutomationExtensions.RunTask(
                new  {
                    Output = Channels.SourceMails.ForWrite
                },
                async self => {
                    // The client is disposed when the body exits, including the early return
                    // inside the message loop.
                    using (IMailClient mailClient = MailClientLoader.GetModule(options.RawOptions)) {
                        mailClient.Connect(cancellationToken);

                        result.OperationProgressUpdater.UpdatePhase(OperationPhase.BackupMail_FetchAllFolders);
                        var allFolders = mailClient.GetAllFolders();

                        result.OperationProgressUpdater.UpdatePhase(OperationPhase.BackupMail_FetchEmails);

                        var mailFolders = new List<MailFolderInfo>();

                        // Traverse adds each folder to a flat list, so the loop below handles
                        // folders in the order Traverse visits them.
                        allFolders.Traverse(mailFolders.Add);

                        foreach (var folderEntry in mailFolders) {
                            MailLog.WriteVerboseMessage(LogTag, "FetchMessages", "Start fetching messages in folder [{0}].", folderEntry.Folder.Name);

                            // Checked before the folder's directory entry is written, so a stopped
                            // task emits no partial folder header.
                            if (!await result.TaskReader.ProgressAsync) {
                                break;
                            }

                            await self.Output.WriteAsync(new MailEntry() { IsDirectory = true, Path = AddPlatformPrefix(folderEntry.Path) });

                            // Each message is pulled only after the previous one has been written
                            // to the channel, so the channel's pace also paces the fetch.
                            await foreach (var entry in FetchMessages(folderEntry, result, mailClient)) {
                                if (!await result.TaskReader.ProgressAsync) {
                                    return;
                                }

                                await self.Output.WriteAsync(entry);
                            }

                            MailLog.WriteVerboseMessage(LogTag, "FetchMessages", "Fetching messages in folder [{0}] completed.", folderEntry.Folder.Name);
                        }
                    }
                }, true);
        }

        private static async IAsyncEnumerable<MailEntry> FetchMessages(MailFolderInfo folder, IMailBackupResults result, IMailClient mailClient) {
            // Forwards the client's progress events to the operation progress updater while this
            // folder's messages are fetched.
            mailClient.Progress += OnUpdateProgressHandler;
            var messages = mailClient.GetMessages(folder);
            foreach (var m in messages) {
                MimeKit.MimeMessage message = m.Message;

                using var ms = new System.IO.MemoryStream();

                // The whole serialized MIME message becomes the entry's Data.
                message.WriteTo(ms);

                // Repeated header fields, such as several Received lines, are merged into one key
                // with comma-joined values, which keeps ToDictionary from failing on duplicate
                // keys.
                var headers = message.Headers.GroupBy(x => x.Field).Select(x => new { Key = x.Key, Value = string.Join(",", x.Select(y => y.Value)) }).ToDictionary(x => x.Key, x => x.Value);
                // For example, a message with UniqueId 42 in folder path "Inbox" gets
                // "Inbox/42.msg" when the separator is "/".
                var fileName = string.Concat(m.UniqueId, ".msg");
                var fullPath = System.IO.Path.Combine(m.Path, fileName);

                if (Platform.IsClientPosix && !fullPath.StartsWith(Util.DirectorySeparatorString, System.StringComparison.Ordinal))
                    fullPath = Util.DirectorySeparatorString + fullPath;

                // LastWrite comes from the message's Date header converted to UTC; since fullPath
                // already has the prefix, AddPlatformPrefix leaves it as is.
                var entry = new MailEntry { UniqueId = m.UniqueId, LastWrite = message.Date.UtcDateTime, Path = AddPlatformPrefix(fullPath), Data = ms.ToArray(), Headers = headers };

                yield return entry;
            }
            mailClient.Progress -= OnUpdateProgressHandler;

            void OnUpdateProgressHandler(object sender, ProgressArgs eventArgs) {
                result.OperationProgressUpdater.UpdateProgress(eventArgs.Progress);
            }
        }

        /// <summary>
        /// On POSIX clients a missing leading separator is added, so "Inbox" becomes "/Inbox" when
        /// the separator is "/"; on other platforms the value is returned unchanged.
        /// </summary>
        private static string AddPlatformPrefix(string value) {
            if (Platform.IsClientPosix && !value.StartsWith(Util.DirectorySeparatorString, System.StringComparison.Ordinal))
                value = Util.DirectorySeparatorString + value;

            return value;
        }
    }
}
