/*
 * Restores backed-up mail messages from a remote backup into a mail account instead of onto disk.
 * Run either uses the existing local database or rebuilds a temporary one from the backend, then
 * hands it to DoRun. DoRun verifies options and hash algorithms, builds the restore file list,
 * recreates the mail folder tree (which fills _folderBindings), and reuses blocks found locally.
 * It then downloads the volumes still needed, and PatchWithBlockList assembles each message in an
 * in-memory message store. Each assembled message is then parsed as MIME and appended to its bound
 * folder. Initialize must be called before Run, and the connected _mailClient, shared _blockBuffer
 * and _folderBindings are only valid inside one DoRun.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Prisafen.CloudBackup.Common.MailBackup;
using CoCoL;
using Common.Core;
using Common.Core.Database;
using Common.Interface;
using Common.IO;
using Common.Logging;
using Common.Server;
using Common.Strings;
using Common.Utility;
using Core;
using Core.Database;
using Core.Operation;
using Core.Volumes;
using Prisafen.CloudBackup.Common.Activation;
using Prisafen.CloudBackup.Common.DynamicLoader;
using MailKit;
using Timer = Common.Logging.Timer;

namespace Prisafen.CloudBackup.Core.Operation
{
    /// <summary>
    /// Handler for one mail restore operation. Instance state lasts across the phases of a run: the
    /// folder bindings created while the folder tree is rebuilt are read later, when messages are
    /// appended.
    /// </summary>
    public class MailRestoreHandler : global::Common.Core.Handler, IMailRestoreHandler
    {
        private static readonly string LogTag = Log.LogTagFromType<MailRestoreHandler>();

        private readonly string _backendUrl;
        private readonly global::Common.Core.IOptions _options;
        /// <summary>
        /// Progress, counters and stop requests all go through this object; it is only set by
        /// Initialize, so Run refuses to start before that call.
        /// </summary>
        private IMailRestoreResult _result;
        private bool _initialized;
        /// <summary>
        /// Allocated in DoRun with the configured block size and reused by every scan and patch
        /// step; each block read overwrites its contents.
        /// </summary>
        private byte[] _blockBuffer;
        /// <summary>
        /// Assigned by the using statement in DoRun, so it is connected and usable only while DoRun
        /// runs and is disposed when DoRun leaves that block.
        /// </summary>
        private IMailClient _mailClient;
        /// <summary>
        /// Maps a normalized folder path (forward slashes, no leading or trailing separator) to the
        /// mail folder that receives messages from that path; CreateDirectoryStructure adds entries
        /// and the message loop in DoRun looks them up.
        /// </summary>
        private readonly IDictionary<string, MailKit.IMailFolder> _folderBindings;

        public MailRestoreHandler(string backendUrl, global::Common.Core.IOptions options) : base("MailRestoreHandler", backendUrl, options)
        {
            _backendUrl = backendUrl;
            _options = options;
            _folderBindings = new Dictionary<string, MailKit.IMailFolder>();
        }

        /// <summary>
        /// Must run before Run. It stores the result object and sets the flag that Run checks.
        /// </summary>
        public void Initialize(IMailRestoreResult result)
        {
            _result = result;
            _initialized = true;
        }

        /// <summary>
        /// Takes one of two paths. If a local database file exists and NoLocalDb is off, the
        /// restore runs against it directly. Otherwise a temporary database is recreated from the
        /// backend first. Either way, a success or failure notification is sent only when both
        /// "sid" and "tid" raw options are present.
        /// </summary>
        public void Run(string[] paths, IFilter filter = null)
        {
            Log.WriteInformationMessage(LogTag, "Run", "Run method started.");

            // A generic Exception is thrown before any phase update or notification, so a missing
            // Initialize call is not reported to the activator.
            if (!_initialized)
                throw new Exception("Uninitialized parameters");

            // Local wall-clock start time; it is passed with the end time to both the success and
            // the failure notification.
            var startTime = DateTime.Now;

            try
            {
                _result.OperationProgressUpdater.UpdatePhase(OperationPhase.Restore_Initialize);

                // Sanitize the paths
                filter = JoinedFilterExpression.Join(new FilterExpression(paths, true), filter);

                // Check with the existing database first
                if (!_options.NoLocalDb && SystemIO.IO_OS.FileExists(_options.Dbpath))
                {
                    // The existing database is used in place; WriteResults runs only after DoRun
                    // returns normally, because an exception leaves the using block first.
                    using (var db = new LocalRestoreDatabase(_options.Dbpath))
                    {
                        db.SetResult(_result);
                        DoRun(db, filter, _result);
                        db.WriteResults();
                    }
                    // The "tid" value is passed first and "sid" second; without both keys no
                    // success notification is sent.
                    if (_options.RawOptions.ContainsKey("sid") && _options.RawOptions.ContainsKey("tid"))
                        new CloudBackupActivator().NotifySuccess(_options.RawOptions["tid"], _options.RawOptions["sid"], NotifyAction.restore, _options.BackupName, startTime, DateTime.Now);
                    Log.WriteInformationMessage(LogTag, "Run", "Run method completed.");

                    // Returning here skips the completion log at the end of the method, which is
                    // why the same message is logged just above.
                    return;
                }

                // Reached when local databases are disabled or the database file is missing; the
                // restore then needs a database rebuilt from remote file lists.
                Log.WriteInformationMessage(LogTag, "NoLocalDatabase", "No local database, building a temporary database");


                _result.OperationProgressUpdater.UpdatePhase(OperationPhase.Restore_CreateLocalDatabase);
                // The recreated database lives only in this temporary file and is not kept after
                // the restore.
                using (var tmpdb = new global::Common.Utility.TempFile())
                {
                    // The resolver picks which remote file lists to rebuild from, based on the
                    // requested Time and Version options.
                    var resolver = RestoreHandler.FilterNumberedFilelist(_options.Time, _options.Version, false);

                    using (var db = new LocalRestoreDatabase(tmpdb))
                    {
                        using (new RestoreHandlerMetadataStorage())
                        {
                            // A fresh RecreateDatabaseResults wraps the current result, and the
                            // recreate handler receives it cast back to that concrete type.
                            _result.RecreateDatabaseResults = new RecreateDatabaseResults(_result);
                            using (new Timer(LogTag, "RecreateTempDbForRestore", "Recreate temporary database for restore"))
                                new RecreateDatabaseHandler(_backendUrl, _options, (RecreateDatabaseResults)_result.RecreateDatabaseResults).DoRun(db, false, filter, resolver);
                        }

                        // If we have remote files specified, we want to patch the versions to avoid further filtering
                        if (_options.Version != null && _options.Version.Length != 0)
                            _options.RawOptions["version"] = string.Join(",", Enumerable.Range(0, _options.Version.Length).Select(x => x.ToString()));

                        // DoRun re-reads options from the database, so the version list patched
                        // just above is what filtering uses; for example, three requested versions
                        // become "0,1,2", matching the entries in the rebuilt database.
                        DoRun(db, filter, _result);
                    }
                }

                // Sent only after DoRun returned normally on the temporary-database path, with the
                // same sid and tid requirement as the other branch.
                if (_options.RawOptions.ContainsKey("sid") && _options.RawOptions.ContainsKey("tid"))
                {
                    new CloudBackupActivator().NotifySuccess(_options.RawOptions["tid"], _options.RawOptions["sid"], NotifyAction.restore, _options.BackupName, startTime, DateTime.Now);
                }
            }
            catch (Exception ex)
            {
                // Every failure from either branch ends here: it is logged, reported if sid and
                // tid are set, and then rethrown.
                Log.WriteErrorMessage(LogTag, "Restore error", ex, ex.Message);

                if (_options.RawOptions.ContainsKey("sid") && _options.RawOptions.ContainsKey("tid"))
                {
                    // The failure notification carries the exception and a flag from MailHelper
                    // telling whether the error relates to IMAP.
                    new CloudBackupActivator().Notify(_options.RawOptions["tid"], _options.RawOptions["sid"], NotifyAction.restore, _options.BackupName, startTime, DateTime.Now, true, new global::Common.Server.NotificationContextData
                    {
                        Error = ex,
                        IsImap = MailHelper.CheckIfExceptionIsImapRelated(ex)
                    });
                }

                // A bare throw keeps the original stack trace for the caller.
                throw;
            }

            // Only the temporary-database path reaches this log; the local-database path has
            // already returned.
            Log.WriteInformationMessage(LogTag, "Run", "Run method completed.");
        }

        /// <summary>
        /// Runs the full restore pipeline on a child LocalRestoreDatabase built over dbparent.
        /// Nested usings dispose in reverse order: mail client first, then metadata storage,
        /// backend manager and database. Early returns on a stop request therefore still dispose
        /// the client, but skip Disconnect, the zero-length file creation and the final phase
        /// update.
        /// </summary>
        private void DoRun(LocalDatabase dbparent, IFilter filter, IMailRestoreResult result)
        {
            using (var db = new LocalRestoreDatabase(dbparent))
            using (var bk = new BackendManager(_backendUrl, _options, result.BackendWriter, db))
            using (var metadatastorage = new RestoreHandlerMetadataStorage())
            using (_mailClient = MailClientLoader.GetModule(_options.RawOptions))
            {
                // Binds the child database to the handler's result, not to the result parameter;
                // in Run both are the same object.
                db.SetResult(_result);

                // Update any options contained in database
                OptionsHelper.UpdateOptionsFromDb(db, _options);

                // Verify options validity
                OptionsHelper.VerifyParameters(db, _options);

                // Sized after UpdateOptionsFromDb, because the block size stored in the database
                // can replace the configured one, and every block read below relies on this
                // length.
                _blockBuffer = new byte[_options.Blocksize];

                // Connects before any folder work; CreateDirectoryStructure and the message loop
                // both need a live connection.
                _mailClient.Connect(CancellationToken.None);

                // Both hashers are created once and reused for many blocks and files, which is why
                // algorithms that cannot reuse their transform are rejected below.
                var blockhasher = HashAlgorithmHelper.Create(_options.BlockHashAlgorithm);
                var filehasher = HashAlgorithmHelper.Create(_options.FileHashAlgorithm);

                // Create returns null for an unknown algorithm name; this turns that into a
                // user-facing error before any data is touched.
                if (blockhasher == null)
                    throw new global::Common.Interface.UserInformationException(global::Common.Strings.Common.InvalidHashAlgorithm(_options.BlockHashAlgorithm), "BlockHashAlgorithmNotSupported");
                if (!blockhasher.CanReuseTransform)
                    throw new global::Common.Interface.UserInformationException(global::Common.Strings.Common.InvalidCryptoSystem(_options.BlockHashAlgorithm), "BlockHashAlgorithmNotSupported");
                if (filehasher == null)
                    throw new global::Common.Interface.UserInformationException(global::Common.Strings.Common.InvalidHashAlgorithm(_options.FileHashAlgorithm), "FileHashAlgorithmNotSupported");
                if (!filehasher.CanReuseTransform)
                    throw new global::Common.Interface.UserInformationException(global::Common.Strings.Common.InvalidCryptoSystem(_options.FileHashAlgorithm), "FileHashAlgorithmNotSupported");

                // Checking the remote file list against the database can be skipped with
                // NoBackendverification.
                if (!_options.NoBackendverification)
                {
                    _result.OperationProgressUpdater.UpdatePhase(OperationPhase.Restore_List);
                    FilelistProcessor.VerifyRemoteList(bk, _options, db, result.BackendWriter);
                }

                _result.OperationProgressUpdater.UpdatePhase(OperationPhase.Restore_PreRestoreVerify);

                // Filled only after the local scans, so volumes whose blocks were all recovered
                // locally are not downloaded.
                List<IRemoteVolume> volumes;
                using (new Timer(LogTag, "PrepareBlockList", "PrepareBlockList"))
                    PrepareBlockAndFileList(db, _options, filter, result);

                _result.OperationProgressUpdater.UpdatePhase(OperationPhase.Restore_CreateFileList);
                // Must run before the message loop, because a message whose folder has no binding
                // makes that loop throw FolderNotFoundException.
                using (new Timer(LogTag, "CreateDirectory", "CreateDirectory"))
                    CreateDirectoryStructure(db);

                _result.OperationProgressUpdater.UpdatePhase(OperationPhase.Restore_ScanForExistingFiles);
                // Marks blocks already present at the target paths as restored, so they are not
                // fetched again.
                using (new Timer(LogTag, "ScanForExistingTargetBlocks", "ScanForExistingTargetBlocks"))
                    ScanForExistingTargetBlocks(db, _blockBuffer, blockhasher, filehasher, _options, result);
                // The fast local scan runs only when local blocks are allowed and a restore path
                // is set; otherwise no local source files are read.
                using (new Timer(LogTag, "ScanForExistingSourceBlocksFast", "ScanForExistingSourceBlocksFast"))
                    if (!_options.NoLocalBlocks && !string.IsNullOrEmpty(_options.Restorepath))
                    {
                        _result.OperationProgressUpdater.UpdatePhase(OperationPhase.Restore_ScanForLocalBlocks);
                        ScanForExistingSourceBlocksFast(db, _options, _blockBuffer, blockhasher, result);
                    }

                // On a stop request, pending backend work is allowed to finish before returning,
                // and the restore ends without setting EndTime or the complete phase.
                if (_result.TaskControlRendevouz() == TaskControlState.Stop)
                {
                    bk.WaitForComplete(db, null);
                    return;
                }

                // The slower scan, which tries every known source location for each block, runs
                // only when PatchWithLocalBlocks is set.
                if (_options.PatchWithLocalBlocks)
                {
                    _result.OperationProgressUpdater.UpdatePhase(OperationPhase.Restore_PostRestoreVerify);
                    using (new Timer(LogTag, "PatchWithLocalBlocks", "PatchWithLocalBlocks"))
                        ScanForExistingSourceBlocks(db, _options, _blockBuffer, blockhasher, result, metadatastorage);
                }

                if (_result.TaskControlRendevouz() == TaskControlState.Stop)
                {
                    bk.WaitForComplete(db, null);
                    return;
                }

                // Materialized once into a list, so the downloader and the count below both use
                // the same snapshot of still-missing volumes.
                using (new Timer(LogTag, "GetMissingVolumes", "GetMissingVolumes"))
                    volumes = db.GetMissingVolumes().ToList();

                if (volumes.Count() > 0)
                    Log.WriteInformationMessage(LogTag, "RemoteFileCount", "{0} remote files are required to restore", volumes.Count());

                // Collects one stream per message target path; PatchWithBlockList fills them
                // volume by volume, and they are consumed in the append loop before disposal.
                using (var blockmarker = new MailRestoreHandlerMessageStorage())
                {
                    // Each element is one downloaded volume; its temporary file is disposed as
                    // soon as its blocks are copied out.
                    foreach (var file in new AsyncDownloader(volumes, bk))
                        try
                        {
                            // Checked once per volume, so a stop takes effect between downloads,
                            // not in the middle of one.
                            if (_result.TaskControlRendevouz() == TaskControlState.Stop)
                            {
                                bk.WaitForComplete(db, null);
                                return;
                            }

                            using (var tempfile = file.TempFile)
                            using (var blocks = new BlockVolumeReader(RestoreHandler.GetCompressionModule(file.Name), tempfile, _options))
                            {
                                _result.OperationProgressUpdater.UpdatePhase(OperationPhase.Restore_ProcessingRemoteBlocks);
                                PatchWithBlockList(db, blocks, _options, result, _blockBuffer, blockmarker, metadatastorage);
                                _result.OperationProgressUpdater.UpdatePhase(OperationPhase.Backup_Complete);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure while reading a volume aborts the whole restore after
                            // logging the volume name.
                            Log.WriteErrorMessage(LogTag, "PatchingFailed", ex, "Failed to patch with remote file: \"{0}\", message: {1}", file.Name, ex.Message);
                            throw;
                        }

                    // One-based count of messages handled, used only for the progress fraction.
                    var progress = 0;

                    foreach (var item in blockmarker.Messages)
                    {
                        try
                        {
                            progress++;
                            // A single entry reports 0.5. Otherwise progress is progress/Entries;
                            // for example, with 4 entries the updates are 0.25, 0.5, 0.75 and 1.0.
                            if (blockmarker.Entries == 1)
                                result.OperationProgressUpdater.UpdateProgress(.5f);
                            else
                                result.OperationProgressUpdater.UpdateProgress((float)progress / blockmarker.Entries);
                            // Counts every assembled message, while RestoredMailMessages below
                            // counts only the ones actually appended.
                            result.MailMessagesToRestore++;

                            string targetPath = item.Key;
                            Stream messageStream = item.Value;

                            // Normalized with the same helper used for the _folderBindings keys.
                            // For example, a message path "/Inbox/Work/m1" has directory
                            // "/Inbox/Work" (or "\Inbox\Work"), which becomes "Inbox/Work".
                            string folderName = PrepareDirectoryPathIndependentPlatform(Path.GetDirectoryName(targetPath));

                            IMailFolder restoreToFolder;
                            // A message whose folder was never bound stops the restore instead of
                            // being placed elsewhere.
                            if (!_folderBindings.TryGetValue(folderName, out restoreToFolder))
                            {
                                throw new FolderNotFoundException($"Folder {folderName} not found in directory.", folderName);
                            }

                            // The folder is opened and closed around each message; if parsing or
                            // appending throws, Close is not reached before the exception
                            // propagates.
                            restoreToFolder.Open(FolderAccess.ReadWrite);

                            // Load reads from the stream's current position; PatchWithBlockList
                            // rewinds each message stream to zero for this reason.
                            var message = MimeKit.MimeMessage.Load(messageStream);
                            // Messages the client reports as already present are skipped, so
                            // repeating a restore into the same folder does not append them twice.
                            if (!_mailClient.MessageExists(restoreToFolder, message))
                            {
                                // The value returned by Append is discarded; only the counter
                                // records the append.
                                _ = restoreToFolder.Append(message);
                                result.RestoredMailMessages++;
                            }

                            restoreToFolder.Close();
                        }
                        catch (Exception ex)
                        {
                            Log.WriteErrorMessage(LogTag, "RestoreFailed", ex, "Failed to restore message \"{0}\": {1}", item.Key, ex.Message);
                            throw;
                        }
                    }

                }

                // Reached only after every message was handled; a stop request or an exception
                // leaves the disconnect to disposal of the client.
                _mailClient.Disconnect();

                // Entries of length zero have no blocks to download, so an empty file is created
                // for each and the returned stream is closed at once.
                foreach (var file in db.GetFilesToRestore(true).Where(item => item.Length == 0))
                    using (SystemIO.IO_OS.FileCreate(file.Path))
                    { }

                // Handle the hasher shutdown
                filehasher.Initialize();

                // A stop request here skips the warning, the restore-table drop and the wait for
                // the backend.
                if (_result.TaskControlRendevouz() == TaskControlState.Stop)
                    return;

                // Fires whenever nothing was appended, including when every message already
                // existed in its folder.
                if (result.RestoredMailMessages == 0)
                    Log.WriteWarningMessage(LogTag, "NoMessagesRestored", null, "Restore completed without errors but no messages were restored");

                // The restore table is dropped only on this normal path; stop requests leave it in
                // place.
                db.DropRestoreTable();
                bk.WaitForComplete(db, null);
            }

            // Set after the usings close, so the mail client, metadata storage, backend manager
            // and database are already disposed; EndTime is in UTC, unlike the local start time in
            // Run.
            _result.OperationProgressUpdater.UpdatePhase(OperationPhase.Restore_Complete);
            result.EndTime = DateTime.UtcNow;

            Thread.Sleep(TimeSpan.FromSeconds(1));
        }

        /// <summary>
        /// Copies the blocks of one downloaded volume into message streams and metadata entries.
        /// For each message with missing blocks in this volume, it writes every matching block at
        /// that block's offset in the stream stored under the message's target path. It then marks
        /// the block restored under index Offset / blocksize; for example, an offset of 204800 with
        /// a block size of 102400 gives index 2. Marks are committed once at the end of the volume.
        /// </summary>
        private void PatchWithBlockList(LocalRestoreDatabase database, BlockVolumeReader blocks, global::Common.Core.IOptions options, IRestoreResults result, byte[] blockBuffer, MailRestoreHandlerMessageStorage messageStorage, RestoreHandlerMetadataStorage metadataStorage)
        {
            var blocksize = options.Blocksize;
            long filenamecount = 0;
            bool fullblockverification = options.FullBlockVerification;
            // Only created when full verification is on; otherwise blockok starts true and the
            // hasher is never used.
            HashAlgorithm blockhasher = fullblockverification ? HashAlgorithmHelper.Create(options.BlockHashAlgorithm) : null;

            using (var blockmarker = database.CreateBlockMarker())
            using (var filelist = database.GetMissingBlockData(blocks, options.Blocksize))
            {
                foreach (var fileBlockVolumeResolver in filelist.FilesWithMissingBlocks)
                {
                    var targetpath = fileBlockVolumeResolver.Path;

                    // A dry run logs the message and never requests or writes a stream for it.
                    if (options.Dryrun)
                    {
                        Log.WriteDryrunMessage(LogTag, "WouldPatchFile", "Would patch file with remote data: {0}", targetpath);
                        continue;
                    }

                    Log.WriteVerboseMessage(LogTag, "PatchingFile", "Patching file with remote data: {0}", targetpath);

                    try
                    {
                        // The stream is keyed by the target path; the same path is later split
                        // into the folder and the message key in DoRun's append loop.
                        var targetStream = messageStorage.GetMessageStream(targetpath);

                        foreach (var targetblock in fileBlockVolumeResolver.Blocks)
                        {
                            // The position is set before the block is read, because the write
                            // below goes to the current position.
                            targetStream.Position = targetblock.Offset;
                            var size = blocks.ReadBlock(targetblock.Key, blockBuffer);
                            // A size mismatch leaves the block unmarked, so it still counts as
                            // missing after this volume.
                            if (targetblock.Size == size)
                            {
                                // Verify that the new file has the same blocks as expected
                                var blockok = !fullblockverification;
                                if (!blockok)
                                {
                                    // The hasher is reset before each block so that no state from
                                    // the previous block carries over.
                                    blockhasher.Initialize();
                                    var newhash = Convert.ToBase64String(blockhasher.ComputeHash(blockBuffer, 0, size));
                                    if (targetblock.Key == newhash)
                                    {
                                        blockok = true;
                                    }
                                    else
                                    {
                                        Log.WriteWarningMessage(LogTag, "InvalidBlock", null, "Invalid block detected for {0}, expected hash: {1}, actual hash: {2}", targetpath, targetblock.Key, newhash);
                                    }
                                }

                                if (blockok)
                                {
                                    // Only the returned size is written, so a short final block
                                    // writes only its own bytes from the shared buffer.
                                    targetStream.Write(blockBuffer, 0, size);
                                    blockmarker.SetBlockRestored(fileBlockVolumeResolver.FileID, targetblock.Offset / blocksize, targetblock.Key, size, isMetadata: false);
                                }
                            }
                            else
                            {
                                Log.WriteWarningMessage(LogTag, "WrongBlockSize", null, "Block with hash {0} should have size {1} but has size {2}", targetblock.Key, targetblock.Size, size);
                            }
                        }

                        // Rewound so that the later MimeMessage.Load reads the message from its
                        // first byte.
                        targetStream.Position = 0;

                        // Progress is pushed after every 20th message, e.g. after the 20th and
                        // 40th; the rest are pushed once after the loop.
                        if ((++filenamecount % 20) == 0)
                        {
                            blockmarker.UpdateProcessed(result.OperationProgressUpdater);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed message is logged and skipped so the rest of the volume is
                        // still processed; only unit-test mode rethrows.
                        Log.WriteWarningMessage(LogTag, "PatchFailed", ex, "Failed to patch file: \"{0}\", message: {1}, message: {1}", targetpath, ex.Message);
                        if (options.UnittestMode)
                            throw;
                    }
                }
                // Metadata blocks are ignored entirely when SkipMetadata is set.
                if (!options.SkipMetadata)
                {
                    foreach (var fileBlockVolumeResolver in filelist.MetadataWithMissingBlocks)
                    {
                        var targetpath = fileBlockVolumeResolver.Path;

                        Log.WriteVerboseMessage(LogTag, "RecordingMetadata", "Recording metadata from remote data: {0}", targetpath);

                        try
                        {
                            // Each metadata entry is rebuilt in its own memory stream, with blocks
                            // written at their recorded offsets.
                            using (var ms = new MemoryStream())
                            {
                                foreach (var targetblock in fileBlockVolumeResolver.Blocks)
                                {
                                    ms.Position = targetblock.Offset;
                                    var size = blocks.ReadBlock(targetblock.Key, blockBuffer);
                                    if (targetblock.Size == size)
                                    {
                                        ms.Write(blockBuffer, 0, size);
                                        // Marked with isMetadata set, so these marks are tracked
                                        // apart from message data blocks.
                                        blockmarker.SetBlockRestored(fileBlockVolumeResolver.FileID, targetblock.Offset / blocksize, targetblock.Key, size, isMetadata: true);
                                    }
                                }

                                ms.Position = 0;
                                // Rewound before being handed over, so the stored stream can be
                                // read from its start.
                                metadataStorage.Add(targetpath, ms);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.WriteWarningMessage(LogTag, "MetatdataRecordFailed", ex, "Failed to record metadata for file: \"{0}\", message: {1}", targetpath, ex.Message);
                            if (options.UnittestMode)
                                throw;
                        }
                    }
                }
                blockmarker.UpdateProcessed(result.OperationProgressUpdater);
                // Commits all marks made for this volume in one step; an exception escaping before
                // this point skips the commit.
                blockmarker.Commit();
            }
        }

        /// <summary>
        /// Prepares the database for a restore in a fixed order. It builds the file list for the
        /// requested time, version and filter, and reports the two returned counts as the file
        /// count. It then sets target paths with the mail-specific rule, finds missing blocks
        /// (honoring SkipMetadata) and creates the progress tracker.
        /// </summary>
        private void PrepareBlockAndFileList(LocalRestoreDatabase database, global::Common.Core.IOptions options, IFilter filter, IMailRestoreResult result)
        {
            using (new Timer(LogTag, "PrepareRestoreFileList", "PrepareRestoreFileList"))
            {
                var result_value = database.PrepareRestoreFilelist(options.Time, options.Version, filter);
                result.OperationProgressUpdater.UpdatefileCount(result_value.Item1, result_value.Item2, true);
            }

            using (new Timer(LogTag, "SetTargetPaths", "SetTargetPaths"))
                database.SetTargetPathsForMailBackup();
            using (new Timer(LogTag, "FindMissingBlocks", "FindMissingBlocks"))
                database.FindMissingBlocks(options.SkipMetadata);
            using (new Timer(LogTag, "CreateProgressTracker", "CreateProgressTracker"))
                database.CreateProgressTracker(false);
        }

        /// <summary>
        /// Recreates the mail folder tree for every target folder in the database. Each folder path
        /// is turned by the mail client into a chain of folder entries ordered from the top level
        /// down. Each entry is looked up by parent path and name, and missing ones are created. The
        /// deepest entry of each chain is then bound in _folderBindings under the normalized path.
        /// </summary>
        private void CreateDirectoryStructure(LocalRestoreDatabase database)
        {
            // Local to one call and keyed by full folder name; only folders this call tried to
            // create are added, and later chains use it to skip them and to create children under
            // the returned parent object.
            var dict = new Dictionary<string, MailKit.IMailFolder>();

            foreach (string folder in database.GetTargetFolders())
            {
                try
                {
                    string directoryPath = PrepareDirectoryPathIndependentPlatform(folder);

                    // A stop request returns before the remaining target folders are bound, so
                    // later messages for them cannot be placed.
                    if (_result.TaskControlRendevouz() == TaskControlState.Stop)
                        return;

                    // Sorting by parent-name length puts parents before children, so each folder's
                    // parent has been handled before the folder itself.
                    var stack = _mailClient.CreateMailFolderList(directoryPath).OrderBy(x => x.ParentFolderFullName.Length).ToList();
                    // The entry with the longest full name is the deepest folder, and the one
                    // messages go into; an empty chain has none.
                    Prisafen.CloudBackup.Common.MailBackup.MailFolder lastItem = stack.Any() ? stack.OrderBy(x => x.FullFolderName.Length).Last() : null;

                    foreach (var mailFolder in stack)
                    {
                        MailLog.WriteVerboseMessage(LogTag, "CreateDirectoryStructure", "Trying to recreate directory [{0}] from source path [{1}].", mailFolder.FullFolderName, directoryPath);

                        // Skips the rest of the loop body for folders already created in this
                        // call, including the binding step below.
                        if (dict.ContainsKey(mailFolder.FullFolderName))
                        {
                            continue;
                        }

                        // Despite its name, this is true only for the first entry after sorting,
                        // which is the top-level folder; only that entry's own name is run through
                        // the reserved-name replacement.
                        bool isLastInChain = stack[0] == mailFolder;
                        string parentFolderPath = mailFolder.ParentFolderFullName;
                        string folderName = mailFolder.FolderName;

                        if (isLastInChain)
                        {
                            folderName = _mailClient.GetReplacementReservedFolderName(mailFolder.FolderName);
                            if (folderName != mailFolder.FolderName)
                            {
                                Log.WriteVerboseMessage(LogTag, "CreateDirectoryStructure", "Folder [{0}] has replacement folder [{1}].", mailFolder.FolderName, folderName);
                            }
                        }

                        // For nested folders, the first segment of the parent path is replaced in
                        // the same way, so children are looked up under the renamed top-level
                        // folder; for example, a parent "A/B" whose top-level "A" maps to "A2"
                        // becomes "A2/B".
                        if (!string.IsNullOrEmpty(mailFolder.ParentFolderFullName))
                        {
                            var splittedFolder = _mailClient.SplitFolderPath(mailFolder.ParentFolderFullName);
                            if (splittedFolder.Length > 0)
                            {
                                splittedFolder[0] = _mailClient.GetReplacementReservedFolderName(splittedFolder[0]);
                                parentFolderPath = _mailClient.BuildFolderPath(splittedFolder);
                            }
                        }

                        // An existing folder is reused as it is: it is not counted, not created
                        // and not added to the local dictionary.
                        IMailFolder targetFolder = _mailClient.GetFolderByName(parentFolderPath, folderName);

                        if (targetFolder == null)
                        {
                            // Counted for every folder not found on the server, including in a dry
                            // run where nothing is created.
                            _result.MailFoldersToRestore++;
                            Log.WriteVerboseMessage(LogTag, "CreateFolder", "Creating folder: {0}", directoryPath);
                            if (_options.Dryrun)
                            {
                                Log.WriteDryrunMessage(LogTag, "WouldCreateFolder", "Would create folder: {0}", directoryPath);
                            }
                            else
                            {
                                IMailFolder restoreToFolder = null;
                                // A parent created earlier in this call is passed as an object;
                                // otherwise creation goes by the parent path string.
                                if (dict.TryGetValue(parentFolderPath, out IMailFolder parentFolder))
                                {
                                    restoreToFolder = _mailClient.CreateFolderIfNotExists(parentFolder, folderName);
                                }
                                else
                                {
                                    restoreToFolder = _mailClient.CreateFolderIfNotExists(parentFolderPath, folderName);
                                }

                                // Only a non-null result from the client counts as a restored
                                // folder.
                                if (restoreToFolder != null)
                                {
                                    _result.RestoredMailFolders++;
                                    targetFolder = restoreToFolder;
                                }
                            }

                            // A dry run creates no folder, so it has none to bind.
                            if (targetFolder == null && !_options.Dryrun)
                            {
                                // Outside a dry run, a folder that could not be created stops the
                                // restore; the catch below logs it and rethrows.
                                throw new NullReferenceException($"Restored folder {directoryPath} cannot be null.");
                            }

                            // In a dry run the stored value can be null, because no folder was
                            // created.
                            dict.Add(mailFolder.FullFolderName, targetFolder);
                        }

                        MailLog.WriteVerboseMessage(LogTag, "CreateDirectoryStructure", "Directory [{0}] recreated.", mailFolder.FullFolderName);

                        // Only the deepest folder of the chain receives messages, so only it is
                        // bound under the normalized path.
                        if (mailFolder == lastItem)
                            _folderBindings.Add(directoryPath, targetFolder);
                    }
                }
                catch (Exception ex)
                {
                    // Any folder failure is logged with the original database path and rethrown,
                    // ending the restore.
                    Log.WriteWarningMessage(LogTag, "FolderCreateFailed", ex, "Failed to create folder: \"{0}\", message: {1}", folder, ex.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// For each target file with a known local source file, reads the source at each needed
        /// block's offset, hashes the bytes and, on a match, writes them into the target file on
        /// disk at the same offset and marks the block restored. Files whose source is missing are
        /// only logged. A stop request returns without reaching the final Commit.
        /// </summary>
        private void ScanForExistingSourceBlocksFast(LocalRestoreDatabase database, global::Common.Core.IOptions options, byte[] blockbuffer, HashAlgorithm hasher, IRestoreResults result)
        {
            using (var blockmarker = database.CreateBlockMarker())
            {
                long filecount = 0;

                foreach (var candidate in database.GetFilesAndSourceBlocksFast(options.Blocksize))
                {
                    var targetpath = candidate.TargetPath;
                    var targetfileid = candidate.TargetFileID;
                    var sourcepath = candidate.SourcePath;
                    // Despite its name, this becomes true as soon as any single block matches, not
                    // only when the whole file is complete.
                    var filecomplete = false;

                    try
                    {
                        if (SystemIO.IO_OS.FileExists(sourcepath))
                        {
                            var targetfolder = SystemIO.IO_OS.PathGetDirectoryName(targetpath);
                            // In a dry run no folder is created and no target stream is opened, so
                            // the target stream below is null.
                            if (!options.Dryrun && !(SystemIO.IO_OS.DirectoryExists(targetfolder)))
                            {
                                Log.WriteWarningMessage(LogTag, "CreateMissingFolder", null, "Creating missing folder {0} for  file {1}", targetfolder, targetpath);
                                SystemIO.IO_OS.DirectoryCreate(targetfolder);
                            }

                            using (var targetstream = options.Dryrun ? null : SystemIO.IO_OS.FileOpenWrite(targetpath))
                            {
                                try
                                {
                                    using (var sourcestream = SystemIO.IO_OS.FileOpenRead(sourcepath))
                                    {
                                        foreach (var targetblock in candidate.Blocks)
                                        {
                                            if (result.TaskControlRendevouz() == TaskControlState.Stop)
                                                return;

                                            // Blocks that start at or beyond the source file's end
                                            // cannot be taken from it and are skipped.
                                            if (sourcestream.Length > targetblock.Offset)
                                            {
                                                sourcestream.Position = targetblock.Offset;
                                                // Reads up to a full buffer, so only a block of
                                                // exactly the expected size matches. For example,
                                                // with a 100 KiB block size, the block at 200 KiB of
                                                // a 250 KiB file reads 50 KiB, which matches its
                                                // recorded size of 50 KiB.
                                                var size = global::Common.Utility.Utility.ForceStreamRead(sourcestream, blockbuffer, blockbuffer.Length);

                                                if (size == targetblock.Size)
                                                {
                                                    var newhash = Convert.ToBase64String(hasher.ComputeHash(blockbuffer, 0, size));
                                                    if (newhash == targetblock.Hash)
                                                    {
                                                        filecomplete = true;

                                                        if (!options.Dryrun)
                                                        {
                                                            targetstream.Position = targetblock.Offset;
                                                            targetstream.Write(blockbuffer, 0, size);
                                                        }

                                                        // Marked even in a dry run, so the marks are updated
                                                        // as if the block had been written.
                                                        blockmarker.SetBlockRestored(targetfileid, targetblock.Index, newhash, size, false);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Read errors on one file are logged and the scan continues;
                                    // only ThreadAbortException propagates from here.
                                    Log.WriteWarningMessage(LogTag, "PatchingFileLocalFailed", ex, "Failed to patch file: \"{0}\" with data from local file \"{1}\", message: {2}", targetpath, sourcepath, ex.Message);
                                    if (ex is ThreadAbortException)
                                        throw;
                                }
                            }

                            // Only files whose source exists count toward the every-20-files
                            // progress update.
                            if ((++filecount) % 20 == 0)
                            {
                                blockmarker.UpdateProcessed(result.OperationProgressUpdater);
                                if (result.TaskControlRendevouz() == TaskControlState.Stop)
                                    return;
                            }
                        }
                        else
                        {
                            Log.WriteVerboseMessage(LogTag, "LocalSourceMissing", "Local source file not found: {0}", sourcepath);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The outer handler covers errors such as failing to open the target; it
                        // rethrows on thread abort and in unit-test mode.
                        Log.WriteWarningMessage(LogTag, "PatchingFileLocalFailed", ex, "Failed to patch file: \"{0}\" with local data, message: {1}", targetpath, ex.Message);
                        if (ex is ThreadAbortException)
                            throw;

                        if (options.UnittestMode)
                            throw;
                    }

                    if (filecomplete)
                        Log.WriteVerboseMessage(LogTag, "FilePatchedWithLocal", "Target file is patched with some local data: {0}", targetpath);
                    else
                        Log.WriteVerboseMessage(LogTag, "FilePatchedWithLocal", "Target file is not patched any local data: {0}", targetpath);
                    if (filecomplete && options.Dryrun)
                    {
                        Log.WriteDryrunMessage(LogTag, "WouldPatchWithLocal", "Would patch file with local data: {0}", targetpath);
                    }
                }

                blockmarker.UpdateProcessed(result.OperationProgressUpdater);
                // The marks are committed once after all candidates, followed by a final progress
                // push.
                blockmarker.Commit();
            }
        }

        /// <summary>
        /// Tries to fill each target block from any recorded local source location. For each block,
        /// the sources are tried in order, and the first one whose bytes have the expected size and
        /// hash is used: data goes into the target file at the block's offset, metadata into the
        /// metadata storage. Metadata sources are skipped.
        /// </summary>
        private void ScanForExistingSourceBlocks(LocalRestoreDatabase database, global::Common.Core.IOptions options, byte[] blockbuffer, HashAlgorithm hasher, IRestoreResults result, RestoreHandlerMetadataStorage metadatastorage)
        {
            using (var blockmarker = database.CreateBlockMarker())
            {
                long filecount = 0;

                foreach (var file in database.GetFilesAndSourceBlocks(options.SkipMetadata, options.Blocksize))
                {
                    // True if at least one block of this file was taken from a local source, used
                    // only for the log lines below.
                    bool anyComplete = false;
                    var targetpath = file.TargetPath;
                    var targetfileid = file.TargetFileID;

                    try
                    {
                        if (result.TaskControlRendevouz() == TaskControlState.Stop)
                            return;

                        var targetfolder = SystemIO.IO_OS.PathGetDirectoryName(targetpath);
                        if (!options.Dryrun && !(SystemIO.IO_OS.DirectoryExists(targetfolder)))
                        {
                            Log.WriteWarningMessage(LogTag, "CreateMissingFolder", null, "Creating missing folder {0} for  file {1}", targetfolder, targetpath);
                            SystemIO.IO_OS.DirectoryCreate(targetfolder);
                        }

                        // The target file is opened once for all of its blocks; in a dry run the
                        // stream is null and nothing is written.
                        using (var targetstream = options.Dryrun ? null : SystemIO.IO_OS.FileOpenWrite(targetpath))
                            // Source, Target
                            foreach (var targetblock in file.Blocks)
                            {
                                foreach (var sourceblock in targetblock.Blocksources)
                                {
                                    try
                                    {
                                        if (result.TaskControlRendevouz() == TaskControlState.Stop)
                                            return;

                                        if (SystemIO.IO_OS.FileExists(sourceblock.Path))
                                        {
                                            // Sources recorded as metadata are never read, so a
                                            // metadata block can only be filled from a
                                            // non-metadata source.
                                            if (sourceblock.IsMetadata)
                                                // Not implemented yet
                                                continue;

                                            using (var sourcestream = SystemIO.IO_OS.FileOpenRead(sourceblock.Path))
                                            {
                                                sourcestream.Position = sourceblock.Offset;
                                                var size = global::Common.Utility.Utility.ForceStreamRead(sourcestream, blockbuffer, blockbuffer.Length);
                                                // Reads a full buffer from the source offset, so a
                                                // block matches only when exactly its recorded size
                                                // is read and the hash agrees.
                                                if (size == targetblock.Size)
                                                {
                                                    var newhash = Convert.ToBase64String(hasher.ComputeHash(blockbuffer, 0, size));
                                                    if (newhash == targetblock.Hash)
                                                    {
                                                        if (!options.Dryrun)
                                                        {
                                                            // Metadata blocks are stored by target path instead
                                                            // of being written into the file.
                                                            if (targetblock.IsMetadata)
                                                                metadatastorage.Add(targetpath, new MemoryStream(blockbuffer, 0, size));
                                                            else
                                                            {
                                                                targetstream.Position = targetblock.Offset;
                                                                targetstream.Write(blockbuffer, 0, size);
                                                            }
                                                        }

                                                        blockmarker.SetBlockRestored(targetfileid, targetblock.Index, newhash, targetblock.Size, false);
                                                        anyComplete = true;
                                                        // The first matching source fills the block, so the
                                                        // remaining sources for that block are not read.
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure on one source is logged and the next source is
                                        // tried; only ThreadAbortException escapes.
                                        Log.WriteWarningMessage(LogTag, "PatchingFileLocalFailed", ex, "Failed to patch file: \"{0}\" with data from local file \"{1}\", message: {2}", targetpath, sourceblock.Path, ex.Message);
                                        if (ex is ThreadAbortException)
                                            throw;
                                    }
                                }
                            }

                        // Progress is pushed after every 20th file and once more after the loop.
                        if ((++filecount) % 20 == 0)
                        {
                            blockmarker.UpdateProcessed(result.OperationProgressUpdater);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteWarningMessage(LogTag, "PatchingFileLocalFailed", ex, "Failed to patch file: \"{0}\" with local data, message: {1}", targetpath, ex.Message);
                        // Errors outside the per-source handler skip the rest of this file; only
                        // unit-test mode rethrows.
                        if (options.UnittestMode)
                            throw;
                    }

                    if (anyComplete)
                        Log.WriteVerboseMessage(LogTag, "FilePatchedWithLocal", "Target file is patched with some local data: {0}", targetpath);
                    else
                        Log.WriteVerboseMessage(LogTag, "FilePatchedWithLocal", "Target file is not patched any local data: {0}", targetpath);
                    if (anyComplete && options.Dryrun)
                    {
                        Log.WriteDryrunMessage(LogTag, "WouldPatchWithLocal", string.Format("Would patch file with local data: {0}", targetpath));
                    }
                }

                blockmarker.UpdateProcessed(result.OperationProgressUpdater);
                blockmarker.Commit();
            }
        }

        /// <summary>
        /// Checks files that already exist at their target paths. With Overwrite on, an existing
        /// file is truncated if longer and its matching blocks are marked restored. With Overwrite
        /// off, a differing file is kept and the restore is redirected to a dated name, or to an
        /// existing dated copy whose hash matches. A file hash that matches the expected file hash
        /// marks the target as verified.
        /// </summary>
        private void ScanForExistingTargetBlocks(LocalRestoreDatabase database, byte[] blockbuffer, HashAlgorithm blockhasher, HashAlgorithm filehasher, global::Common.Core.IOptions options, IRestoreResults result)
        {
            using (var blockmarker = database.CreateBlockMarker())
            {
                long filecount = 0;
                foreach (var file in database.GetExistingFilesWithBlocks())
                {
                    // True when overwriting is off, meaning an existing file that differs must not
                    // be changed and the restore needs another name.
                    var restoreFile = !options.Overwrite;
                    var targetpath = file.TargetPath;
                    var targetfileid = file.TargetFileID;
                    var targetfilehash = file.TargetHash;
                    var targetsize = file.Length;

                    if (SystemIO.IO_OS.FileExists(targetpath))
                    {
                        try
                        {
                            if (result.TaskControlRendevouz() == TaskControlState.Stop)
                                return;

                            var existingsize = SystemIO.IO_OS.FileLength(targetpath);
                            bool patched = false;
                            // Only when overwriting and the file is longer, it is cut to the
                            // expected length; for example, 1200 existing bytes with 1000 expected
                            // becomes 1000, after clearing any read-only flag.
                            if (!restoreFile && existingsize > targetsize)
                            {
                                var attr = SystemIO.IO_OS.GetFileAttributes(targetpath);
                                if ((attr & System.IO.FileAttributes.ReadOnly) != 0)
                                {
                                    if (options.Dryrun)
                                        Log.WriteDryrunMessage(LogTag, "WouldResetReadOnlyAttribute", "Would reset read-only attribute on file: {0}", targetpath);
                                    else
                                        SystemIO.IO_OS.SetFileAttributes(targetpath, attr & ~System.IO.FileAttributes.ReadOnly);
                                }

                                if (options.Dryrun)
                                    Log.WriteDryrunMessage(LogTag, "WouldTruncateFile", "Would truncate file '{0}' to length of {1:N0} bytes", targetpath, targetsize);
                                else
                                {
                                    using (var fs = SystemIO.IO_OS.FileOpenWrite(targetpath))
                                        fs.SetLength(targetsize);
                                    existingsize = targetsize;
                                }
                                // Set even in a dry run, so the later read-only reset is skipped
                                // and the log notes the truncation.
                                patched = true;
                            }

                            // With overwriting off and a different size, no blocks are read; the
                            // file is treated as different and goes straight to the rename search.
                            if (!restoreFile || existingsize == targetsize)
                            {
                                // A whole-file hash is only useful when sizes match; it is
                                // abandoned at the first bad block.
                                var needscompletehash = existingsize == targetsize;
                                if (needscompletehash)
                                    filehasher.Initialize();

                                using (var targetstream = SystemIO.IO_OS.FileOpenRead(targetpath))
                                using (var blockprocessor = new Blockprocessor(targetstream, blockbuffer))
                                    foreach (var block in file.Blocks)
                                    {
                                        var size = blockprocessor.Readblock();
                                        // A file shorter than its block list ends the loop early,
                                        // leaving the remaining blocks unmarked.
                                        if (size <= 0)
                                        {
                                            // End of stream
                                            break;
                                        }

                                        var validblock = false;
                                        if (size == block.Size)
                                        {
                                            Task filehashertask = null;
                                            if (needscompletehash)
                                            {
                                                // The file hash runs on another task over the same
                                                // buffer while the block hash is computed; waiting
                                                // below keeps the next read from overwriting the
                                                // buffer too early.
                                                filehashertask = Task.Run(() => filehasher.TransformBlock(blockbuffer, 0, size, blockbuffer, 0));
                                            }

                                            var newblockhash = Convert.ToBase64String(blockhasher.ComputeHash(blockbuffer, 0, size));

                                            if (filehashertask != null)
                                            {
                                                filehashertask.Wait();
                                            }

                                            if (newblockhash == block.Hash)
                                            {
                                                blockmarker.SetBlockRestored(targetfileid, block.Index, newblockhash, size, false);
                                                validblock = true;
                                            }
                                        }

                                        // After the first mismatching block, the file hash is
                                        // finished and dropped; with overwriting off, nothing more
                                        // is read because the file will not be patched in place.
                                        if (needscompletehash && !validblock)
                                        {
                                            filehasher.TransformFinalBlock(blockbuffer, 0, 0);
                                            needscompletehash = false;
                                            if (restoreFile)
                                                break;
                                        }
                                    }

                                var filekeyok = false;
                                // Reached with the hash still pending only if every block read so
                                // far matched; the final hash is then compared with the expected
                                // file hash.
                                if (needscompletehash)
                                {
                                    filehasher.TransformFinalBlock(blockbuffer, 0, 0);
                                    filekeyok = Convert.ToBase64String(filehasher.Hash) == targetfilehash;
                                }

                                // If we have a target file to patch
                                // and we have failed (which could be caused by a removed or empty block list)
                                // clear the ReadOnly flag so the file can be patched
                                if (!restoreFile && !filekeyok && !patched)
                                {
                                    // With overwriting on, a file that is not verified and was not
                                    // already truncated gets its read-only flag cleared so later
                                    // steps can write into it.
                                    var attr = SystemIO.IO_OS.GetFileAttributes(targetpath);
                                    if ((attr & System.IO.FileAttributes.ReadOnly) != 0)
                                    {
                                        if (options.Dryrun)
                                            Log.WriteDryrunMessage(LogTag, "WouldResetReadOnlyAttribyte", "Would reset read-only attribute on file: {0}", targetpath);
                                        else
                                            SystemIO.IO_OS.SetFileAttributes(targetpath, attr & ~System.IO.FileAttributes.ReadOnly);
                                    }
                                }

                                if (filekeyok)
                                {
                                    // A verified file needs no restore, so clearing restoreFile
                                    // also prevents the rename search.
                                    blockmarker.SetFileDataVerified(targetfileid);
                                    Log.WriteVerboseMessage(LogTag, "TargetExistsInCorrectVersion", "Target file exists{1} and is correct version: {0}", targetpath, patched ? " (but was truncated)" : "");
                                    restoreFile = false;
                                }
                                else if (restoreFile)
                                {
                                    // With overwriting off and the same size but different
                                    // content, all blocks are marked missing before the rename
                                    // search picks a new path.
                                    blockmarker.SetAllBlocksMissing(targetfileid);
                                }
                            }

                            if ((++filecount) % 20 == 0)
                            {
                                // A stop request is only checked at these every-20-files progress
                                // points inside this branch.
                                blockmarker.UpdateProcessed(result.OperationProgressUpdater);
                                if (result.TaskControlRendevouz() == TaskControlState.Stop)
                                    return;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Read errors are logged and the file is left as is; thread aborts and
                            // unit-test mode rethrow.
                            Log.WriteWarningMessage(LogTag, "TargetFileReadError", ex, "Failed to read target file: \"{0}\", message: {1}", targetpath, ex.Message);
                            if (ex is ThreadAbortException)
                                throw;
                            if (options.UnittestMode)
                                throw;
                        }
                    }
                    else
                    {
                        Log.WriteVerboseMessage(LogTag, "MissingTargetFile", "Target file does not exist: {0}", targetpath);
                        // A missing target needs no new name; it is restored at its original path.
                        restoreFile = false;
                    }

                    //At this point, the file is not correct, so check the existing candidates

                    // We didn't succeed with the target name, so try to find another
                    if (restoreFile)
                    {
                        // The extension is forced to start with a dot; for example "eml" becomes
                        // ".eml", and a file without an extension keeps none.
                        var candidateext = SystemIO.IO_OS.PathGetExtension(targetpath) ?? "";
                        if (!string.IsNullOrEmpty(candidateext) && !candidateext.StartsWith(".", StringComparison.Ordinal))
                            candidateext = "." + candidateext;

                        var basecandidatepath = SystemIO.IO_OS.PathChangeExtension(targetpath, null);

                        // The first candidate inserts the restore date in local time, formatted
                        // "yyyy-MM-dd", before the extension, e.g. "msg.<date>.eml".
                        var candidatepath = basecandidatepath + "." + database.RestoreTime.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + candidateext;
                        var candidateindex = 0;

                        // The search stops at the first candidate name that does not exist, or
                        // after 1000 numbered names, in which case the last name built is used
                        // whether or not it exists.
                        while (SystemIO.IO_OS.FileExists(candidatepath) && candidateindex < 1000)
                        {
                            try
                            {
                                // The file hasher is reset before each whole-file hash, since it
                                // may still hold state from the block scan.
                                filehasher.Initialize();
                                string hash;
                                using (var s = SystemIO.IO_OS.FileOpenRead(candidatepath))
                                {
                                    hash = Convert.ToBase64String(filehasher.ComputeHash(s));
                                }

                                // A dated copy with the right content counts as already restored,
                                // so all its blocks are marked restored and verified, and the
                                // search stops on that name.
                                if (hash == targetfilehash)
                                {
                                    blockmarker.SetAllBlocksRestored(targetfileid, false);
                                    blockmarker.SetFileDataVerified(targetfileid);
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.WriteWarningMessage(LogTag, "FailedToReadRestoreTarget", ex, "Failed to read candidate restore target {0}", candidatepath);
                                if (options.UnittestMode)
                                    throw;
                            }

                            // Later candidates add a counter, e.g. "msg.<date> (0).eml", then
                            // "msg.<date> (1).eml".
                            candidatepath = basecandidatepath + "." + database.RestoreTime.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " (" + (candidateindex++) + ")" + candidateext;
                        }

                        // We either found the correct file, or an existing file we need to patch
                        targetpath = candidatepath;
                        Log.WriteVerboseMessage(LogTag, "TargetFileRetargeted", "Target file exists and will be restored to: {0}", targetpath);
                        // The database now points at either the matching copy or the first free
                        // name, so later steps write there instead of over the existing file.
                        database.UpdateTargetPath(targetfileid, targetpath);
                    }
                }

                blockmarker.UpdateProcessed(result.OperationProgressUpdater);
                // All marks from this scan are committed once, after a final progress push.
                blockmarker.Commit();
            }
        }

        /// <summary>
        /// Normalizes a folder path so keys built from database folder paths and from message paths
        /// match. One leading and one trailing separator of either kind are removed, and
        /// backslashes become forward slashes; for example "\Inbox\Work\" becomes "Inbox/Work".
        /// Null or empty input is returned unchanged.
        /// </summary>
        private string PrepareDirectoryPathIndependentPlatform(string directoryPath)
        {
            string result = directoryPath;

            if (!string.IsNullOrEmpty(result))
            {
                // Only a single leading separator is removed, so a path starting with two
                // separators keeps one of them.
                if (result.StartsWith(global::Common.IO.Util.DirectorySeparatorString) || result.StartsWith(global::Common.IO.Util.AltDirectorySeparatorString))
                {
                    result = result.Substring(1);
                }

                if (result.EndsWith(global::Common.IO.Util.DirectorySeparatorString) || result.EndsWith(global::Common.IO.Util.AltDirectorySeparatorString))
                {
                    result = result.Substring(0, result.Length - 1);
                }

                result = result.Replace("\\", "/");
            }

            return result;
        }
    }
}
