using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using CoCoL;
using Common.IO;
using Core.Database;
using Core.Operation.Backup;
using Newtonsoft.Json;

namespace Prisafen.CloudBackup.Core.Operation.Backup {
    /// <summary>
    /// Between MailEnumerationProcess and MailBlockProcessor: records each folder, and passes each
    /// message on with its earlier record (DbId), its metadata built from its headers, its path
    /// split into prefix and file name, and whether its metadata changed.
    /// </summary>
    public static class MailChangeDetectionProcess {
        public static Task Run(BackupDatabase database) {
            return AutomationExtensions.RunTask(
                new {
                    Input = Channels.SourceMails.ForRead,
                    Output = Channels.AcceptedChangedMail.ForWrite
                },
                async self => {
                    var separator = Util.DirectorySeparatorString;
                    while (true) {
                        var entry = await self.Input.ReadAsync();

                        // A folder is recorded under its parent with a trailing separator, for
                        // example "/Work/Sub" as "Sub/" in "/Work/".
                        var path = entry.IsDirectory ? entry.Path.TrimEnd(separator[0]) + separator : entry.Path;
                        var cut = path.TrimEnd(separator[0]).LastIndexOf(separator[0]) + 1;
                        entry.PathPrefixId = await database.GetOrAddPathPrefixAsync(path.Substring(0, cut));
                        entry.FileName = path.Substring(cut);

                        if (entry.IsDirectory) {
                            await database.AddFileAsync(entry.PathPrefixId, entry.FileName, entry.LastWrite, LocalDatabase.FolderBlocksetId, -1);
                            continue;
                        }

                        var headers = new SortedDictionary<string, string>(entry.Headers ?? new Dictionary<string, string>());
                        entry.MetaHashAndSize = new Metahash(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(headers)));

                        var earlier = await database.GetPreviousEntryAsync(entry.PathPrefixId, entry.FileName);
                        entry.DbId = earlier?.Id ?? -1;
                        entry.MetadataChanged = earlier == null ||
                                                earlier.Value.MetaHash != entry.MetaHashAndSize.FileHash ||
                                                earlier.Value.MetaSize != entry.MetaHashAndSize.Blob.Length;

                        await self.Output.WriteAsync(entry);
                    }
                }, true);
        }
    }
}
