/*
 * Rebuilds every version of a backup under new options by restoring each one from the existing
 * backup and backing it up again into a sibling remote folder, then swaps that folder in for the
 * original. Run drives the sequence: it lists the versions with the current options, restores each
 * one, oldest first, into a local temporary directory and backs it up with the new options and the
 * version's own time. After each version it deletes that directory. Because the re-backups record
 * paths inside the temporary directory, CorrectPaths maps them back to their original locations in
 * the new local database. Finally the old remote data is removed and the temporary folder is
 * renamed to the original folder name; Initialize must be called before Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Common;
using Common.Core;
using Common.Core.Database;
using Common.DynamicLoader;
using Common.Interface;
using Common.IO;
using Common.Logging;
using Common.Utility;
using Core;
using Core.Database;
using Core.Operation;

namespace Prisafen.CloudBackup.Core.Operation
{
    using Common = global::Common;

    public class ChangeBlockSizeHandler : Handler, IChangeBlockSizeHandler
    {
        private static readonly string LogTag = Log.LogTagFromType<ChangeBlockSizeHandler>();
        /// <summary>
        /// Options of the existing backup; listing, restore and removal use them, and Run writes
        /// restore-path, time and dont-compress-restore-paths into their RawOptions, so the same
        /// dictionary is mutated across the whole run.
        /// </summary>
        private readonly IOptions m_options;
        /// <summary>
        /// Location of the existing backup, read by the list, restore and removal handlers.
        /// </summary>
        private readonly string m_backendUrl;
        private IChangeBlockSizeResults m_result;
        /// <summary>
        /// Handed to each BackupHandler so the re-backups can be aborted from outside.
        /// </summary>
        private CancellationTokenSource m_abortTokenSource;
        /// <summary>
        /// Set only by Initialize; Run throws while it is false.
        /// </summary>
        private bool _initialized;

        public ChangeBlockSizeHandler(string backendUrl, IOptions options) : base(
            "ChangeVersionBlockSize", backendUrl, options)
        {
            this.m_options = options;
            this.m_backendUrl = backendUrl;
        }

        /// <summary>
        /// Must precede Run, which uses this result object's progress updater and database slot.
        /// </summary>
        public void Initialize(IChangeBlockSizeResults result, CancellationTokenSource abortTokenSource)
        {
            this.m_result = result;
            this.m_abortTokenSource = abortTokenSource;
            _initialized = true;
        }

        /// <summary>
        /// Either finishes an interrupted change (fixInterruptedChangeBlock equal to "True") by
        /// only deleting the leftover temporary remote folder, or performs the full change; removal
        /// of the old backup only happens after every version has been rebuilt without an
        /// exception.
        /// </summary>
        public void Run(IOptions newOptions)
        {
            Log.WriteInformationMessage(LogTag, "Run", "Run method started.");

            if (!_initialized)
            {
                throw new Exception("Uninitialized parameters");
            }

            if (newOptions.RawOptions.ContainsKey("fixInterruptedChangeBlock") &&
                newOptions.RawOptions["fixInterruptedChangeBlock"] == "True")
            {
                // The backend is opened on targetUrl with the $dir$ placeholder removed; the
                // temporary folder under it is named by the hex hash of the backup name plus
                // ".temp", the same name the full run writes into.
                using (IBackend backend =
                    BackendLoader.GetBackend(newOptions.RawOptions["targetUrl"].Replace("$dir$", ""), m_options.RawOptions))
                {
                    string alterFullUrl = MD5HashHelper.GetHexHash(newOptions.BackupName) + ".temp";

                    // A failed delete is only logged, so fix mode returns normally even when the
                    // folder does not exist.
                    try
                    {
                        ((IListableBackend)backend).DeleteFolder(alterFullUrl);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteWarningMessage(LogTag, "DeleteFolderError", ex, "Failed to delete remote folder: " + alterFullUrl);
                    }
                }
                Log.WriteInformationMessage(LogTag, "Run", "Run method completed.");
                return;
            }

            m_result.OperationProgressUpdater.UpdatePhase(OperationPhase.ChangeBlockSize_Prepare);

            Log.WriteInformationMessage(LogTag, "ChangeBlockSizeStarted", "Change block size process started");

            // Path where the fileset should be copied to for the change
            string targetUrl =
                newOptions.RawOptions["targetUrl"].Replace("$dir$", MD5HashHelper.GetHexHash(newOptions.BackupName) + ".temp");

            // The database at newOptions.Dbpath is the one the re-backups write into; it is handed
            // to the result and later corrected by CorrectPaths.
            using (LocalListDatabase db = new LocalListDatabase(newOptions.Dbpath))
            {
                m_result.SetDatabase(db);
                var results = new ListResults();
                var listHandler = new ListFilesHandler(m_backendUrl, m_options, results);
                // Listing runs against the existing backup with its own options and fills
                // results.Filesets with one entry per version.
                listHandler.Run(null, null);

                string restorePath = GetTemporaryDirectory();
                // All versions share one restore path, on the shared options the restores read; it
                // changes, there too, only when deleting it fails.
                m_options.RawOptions["restore-path"] = restorePath;

                // The temporary remote folder has to exist before the first BackupHandler writes
                // into it.
                CreateFtpFolder(targetUrl);

                int entriesCounter = 0;

                // Oldest first, so the versions are re-created in the new folder in the order they
                // were originally made.
                List<IListResultFileset> filesets = results.Filesets.OrderBy(x => x.Time).ToList(); 

                foreach (IListResultFileset fileSet in filesets)
                {
                    m_result.OperationProgressUpdater.UpdatePhase(OperationPhase.ChangeBlockSize_Running);

                    Log.WriteInformationMessage(LogTag, "ChangeBlockSizeVersion", "Changing block size for version {0}", fileSet.Version);

                    entriesCounter++;

                    // Progress is reported before each version: with four versions it goes 0.25,
                    // 0.5, 0.75, 1.0; a single version reports 0.5, and 1 is set again after
                    // removal.
                    if (filesets.Count == 1)
                    {
                        m_result.OperationProgressUpdater.UpdateProgress(0.5f);
                    }
                    else
                    {
                        m_result.OperationProgressUpdater.UpdateProgress(entriesCounter / (float)filesets.Count());
                    }

                    try
                    {
                        ChangeVersionBlockSize(newOptions, restorePath, targetUrl, fileSet);
                    }
                    catch (Exception e)
                    {
                        Log.WriteErrorMessage(LogTag, "ChangeBlockSize", e, "Block size change failed for fileset version", fileSet.Version, e.Message);
                        // Rethrowing ends the loop; the finally block still cleans the directory,
                        // and RemoveOldBackup is never reached.
                        throw;
                    }
                    finally
                    {
                        try
                        {
                            // The restore directory is emptied after every version so the next
                            // restore starts from nothing; the same path is reused while this
                            // succeeds.
                            Directory.Delete(restorePath, true);
                        }
                        catch (Exception)
                        {
                            // If the directory cannot be deleted, paths recorded under it are
                            // corrected now, and later versions move to a fresh random directory,
                            // which the final CorrectPaths call handles.
                            CorrectPaths(db, restorePath);

                            restorePath = GetTemporaryDirectory();
                            m_options.RawOptions["restore-path"] = restorePath;
                        }
                    }
                }
                Log.WriteInformationMessage(LogTag, "ChangeBlockSize", "Finished processing versions");

                // Corrects the paths recorded under the last restore directory that was in use.
                CorrectPaths(db, restorePath);
            }

            Log.WriteInformationMessage(LogTag, "ChangeBlockSize", "Removing old backup");

            // Runs after the database is disposed.
            RemoveOldBackup(newOptions);

            Log.WriteInformationMessage(LogTag, "ChangeBlockSize", "Removal completed");

            m_result.OperationProgressUpdater.UpdateProgress(1);

            m_result.OperationProgressUpdater.UpdatePhase(OperationPhase.ChangeBlockSize_Complete);
            Log.WriteInformationMessage(LogTag, "Run", "Run method completed.");
        }

        /// <summary>
        /// Removes the old backup's data through RemoveRemoteBackupsHandler, then deletes the
        /// original remote folder and renames the temporary folder to its name. Each of the two
        /// steps is tried up to five times with a one-second pause before every retry; failures are
        /// logged as retries and never thrown, and the rename loop runs however the delete loop
        /// ended.
        /// </summary>
        private void RemoveOldBackup(IOptions newOptions)
        {
            Log.WriteInformationMessage(LogTag, "ChangeBlockSizeVersion", "Removing old backup");
            RemoveRemoteBackupsResults vacuumResult = new RemoveRemoteBackupsResults();
            var vacuumHandler = new RemoveRemoteBackupsHandler(m_backendUrl, m_options, vacuumResult);
            vacuumHandler.Run();

            using (IBackend b = BackendLoader.GetBackend(newOptions.RawOptions["targetUrl"].Replace("$dir$", ""), m_options.RawOptions))
            {
                // Both names come from the hex hash of the backup name; only the ".temp" suffix
                // tells them apart.
                string fullUrl = MD5HashHelper.GetHexHash(newOptions.BackupName);
                string alterFullUrl = MD5HashHelper.GetHexHash(newOptions.BackupName) + ".temp";
                int count = 5;
                for (int i = 1; i <= count; i++)
                {
                    if (i != 1)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(1));
                    }
                    try
                    {
                        ((IListableBackend)b).DeleteFolder(fullUrl);
                        break;
                    }
                    catch (Exception e)
                    {
                        Log.WriteRetryMessage(LogTag,
                            "RemoveOldBackup",
                            e,
                            string.Format("Could not delete folder {0} in {1} of {2} tries.", fullUrl, i, count));
                    }
                }
                for (int i = 1; i <= count; i++)
                {
                    if (i != 1)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(1));
                    }
                    try
                    {
                        ((IListableBackend)b).Rename(alterFullUrl, fullUrl);
                        break;
                    }
                    catch (Exception e)
                    {
                        Log.WriteRetryMessage(LogTag,
                            "RemoveOldBackup",
                            e,
                            string.Format("Could not rename folder {0} to {1} in {2} of {3} tries.",
                                          alterFullUrl,
                                          fullUrl,
                                          i,
                                          count));
                    }
                }
            }
        }

        /// <summary>
        /// Restores one version with the existing options into restorePath, then backs that
        /// directory up to targetUrl with the new options, stamping the backup with the same time
        /// so the version keeps its original date.
        /// </summary>
        private void ChangeVersionBlockSize(IOptions newOptions, string restorePath, string targetUrl, IListResultFileset fileSet)
        {
            Log.WriteInformationMessage(LogTag, "ChangeBlockSizeVersion", "Restoring version {0}", fileSet.Version);

            Directory.CreateDirectory(restorePath);

            RestoreResults restoreResult = new RestoreResults();

            // The restore picks the version by its serialized fileset time; CorrectPaths expects
            // the restored tree below restorePath to mirror the source paths.
            m_options.RawOptions["time"] = Common.Utility.Utility.SerializeDateTime(fileSet.Time);
            m_options.RawOptions["dont-compress-restore-paths"] = "true";

            var restoreHandler = new RestoreHandler(m_backendUrl, m_options, restoreResult);
            restoreHandler.Run(null, null);

            Log.WriteInformationMessage(LogTag, "ChangeBlockSizeVersion", "Backing up version {0}", fileSet.Version);

            newOptions.RawOptions["dblocksize-temp-path"] = restorePath;

            BackupResults backupResult = new BackupResults();

            using BackupHandler backupHandler = new BackupHandler(targetUrl, newOptions, backupResult, m_abortTokenSource);

            // Only the restore directory is backed up, and fileSet.Time becomes the time of the
            // new version.
            backupHandler.Run(new[] { restorePath }, null, fileSet.Time);
        }

        /// <summary>
        /// Rewrites path prefixes in the database that point into the temporary restore path back to their original location.
        /// Prefixes that cannot be mapped to a path known in the current database are removed together with their file entries.
        /// </summary>
        /// <param name="newDb">Current database</param>
        /// <param name="restorePath">Temporary restore path</param>
        private void CorrectPaths(LocalListDatabase newDb, string restorePath)
        {
            // The separator is guessed from the restore path and a trailing one appended so
            // matching works on whole directory names: on Linux "/tmp/abc" becomes "/tmp/abc/".
            string sep = Util.GuessDirSeparator(restorePath);
            string restorePathCorrected = Util.AppendDirSeparator(restorePath, sep);

            Dictionary<long, string> pathUpdateEntries = new Dictionary<long, string>();

            // collection of prefixIds, which should to be removed
            List<long> removalEntries = new List<long>();

            // current valid prefixes
            List<string> currentPrefixes = new List<string>();

            // get current path prefixes
            using (LocalListDatabase database = new LocalListDatabase(m_options.Dbpath))
            {
                // Prefixes of the existing backup's database at m_options.Dbpath are the targets a
                // corrected path has to match.
                currentPrefixes = database.PathPrefixes.Select(x => x.Value).ToList();
            }

            // examines, which paths contains the deleted directory, specifically the deepest directory
            foreach (KeyValuePair<long, string> rawPath in newDb.PathPrefixes)
            {
                string folderUrl = rawPath.Value;

                // A prefix that already names a path of the current database, and is no folder
                // above the restore path, was corrected by an earlier pass and is kept as it is.
                if (currentPrefixes.Contains(folderUrl) && !restorePathCorrected.StartsWith(folderUrl))
                {
                    continue;
                }

                // Example on Linux with "/tmp/abc/": prefix "/tmp/abc/home/user/" becomes
                // "home/user/".
                string corrected = folderUrl.Replace(restorePathCorrected, "");

                // A prefix without the full restore path, such as a folder above it, is instead
                // stripped of the restore directory's parent: for "/tmp/abc/" the last separator
                // before the trailing one is at index 4, so "/tmp/" is removed and prefix "/tmp/"
                // becomes empty.
                if (folderUrl == corrected)
                {
                    int lastIndexInRawPath =
                        restorePathCorrected.Substring(0, restorePathCorrected.Length - 1).LastIndexOf(sep);

                    if (lastIndexInRawPath > 0)
                    {
                        corrected = folderUrl.Replace(restorePathCorrected.Substring(0, lastIndexInRawPath + 1), "");
                    }
                }
                // An empty result names the restore directory or a folder above it, which has no
                // counterpart in the original tree, so the prefix and its entries are dropped.
                if (string.IsNullOrWhiteSpace(corrected))
                {
                    removalEntries.Add(rawPath.Key);
                }
                else
                {
                    string formattedCorrected;

                    // The leading separator or drive colon is put back: on Linux
                    // VolumeSeparatorChar is '/', turning "home/user/" into "/home/user/"; on
                    // Windows it is ':', turning "C\data\" into "C:\data\", where the drive letter
                    // came back as the first folder.
                    if (Platform.IsClientWindows)
                    {
                        formattedCorrected = corrected.Insert(1, Path.VolumeSeparatorChar.ToString());
                    }
                    else
                    {
                        formattedCorrected = corrected.Insert(0, Path.VolumeSeparatorChar.ToString());
                    }

                    // Only create a change, when the new path already exists
                    if (currentPrefixes.IndexOf(formattedCorrected) == -1 && currentPrefixes.Count > 0) 
                    {
                        removalEntries.Add(rawPath.Key); // the path does not exists, so we remember it for removal
                    }
                    else
                    {
                        pathUpdateEntries[rawPath.Key] = formattedCorrected;
                    }
                }
            }

            // update the paths in the db for all paths, which still exist in the current database
            foreach (var pathEntry in pathUpdateEntries)
            {
                newDb.UpdatePathPrefix(pathEntry.Key, pathEntry.Value);
            }

            // delete all paths from the db, which have no equivalent in the current database
            List<FileLookup> activeFilelookups = newDb.FileLookups.ToList();

            foreach (long pathPrefixId in removalEntries)
            {
                // Only the first lookup under a removed prefix is deleted here, its fileset entry
                // before the lookup; others with that prefix are caught by the sweep below once
                // the prefix row is gone.
                FileLookup x = activeFilelookups.FirstOrDefault(x => x.PrefixID == pathPrefixId);

                if (x != null)
                {
                    newDb.DeleteFileSetEntry(x.ID);
                    newDb.DeleteFileLookup(x.ID);
                }
                newDb.DeletePathPrefix(pathPrefixId);
            }

            // Sometimes the target directories in the FileLookups cannot be resolved because the target directory does not exists in the database at all
            // Thus, there are fileLookups that reference non existing directories
            activeFilelookups = newDb.FileLookups.ToList();
            // Rereading after the deletions lets this sweep remove every lookup whose prefix no
            // longer exists, whatever the cause.
            List<long> remainingFolders = newDb.PathPrefixes.Select(x => x.Key).ToList();

            List<FileLookup> removableFileLookups =
                activeFilelookups.Where(x => !remainingFolders.Contains(x.PrefixID)).ToList();

            foreach (FileLookup removeEntry in removableFileLookups)
            {
                newDb.DeleteFileSetEntry(removeEntry.ID);
                newDb.DeleteFileLookup(removeEntry.ID);
            }
        }

        /// <summary>
        /// Returns a random path under the system temp directory without creating it;
        /// ChangeVersionBlockSize creates it before each restore.
        /// </summary>
        private string GetTemporaryDirectory()
        {
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        }

        /// <summary>
        /// Creates the remote folder for targetUrl. A WebException carrying the FTP status
        /// ActionNotTakenFileUnavailable is absorbed after its response is closed, letting the run
        /// continue; any other exception propagates.
        /// </summary>
        private void CreateFtpFolder(string targetUrl)
        {
            using IBackend backend = BackendLoader.GetBackend(targetUrl, m_options.RawOptions);
            try
            {
                backend.CreateFolder();
            }
            catch (WebException e)
            {
                FtpWebResponse response = e.Response as FtpWebResponse;
                if (response != null && response.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
                {
                    response.Close();
                }
                else
                {
                    throw;
                }
            }
        }
    }
}
