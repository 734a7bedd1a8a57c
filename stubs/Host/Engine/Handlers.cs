// Stand-in for the host program's backup engine: its operations on a plain block store.
// Files are split into blocks of Blocksize, hashed, and new blocks packed into dblock volumes of
// dblock-size; each version is a dlist volume listing its files and their blocks.
using System.Security.Cryptography;
using Common.Core;
using Common.Core.Volumes;
using Common.Interface;
using Common.Logging;
using Common.Serialization;
using Common.Utility;
using Core.Database;
using Core.Volumes;
using Newtonsoft.Json;

namespace Core.Operation
{
    /// <summary>Adds data to a backup: new blocks go into the current dblock volume, which is uploaded when full.
    /// It locks the database, as the backup's other stages do.</summary>
    public class BlockStore : IDisposable
    {
        private readonly BackendManager m_backend;
        private readonly LocalDatabase m_db;
        private readonly IOptions m_options;
        private System.IO.Compression.ZipArchive m_zip;
        private MemoryStream m_data;
        private string m_name;
        private long m_volumeId, m_size;

        public BlockStore(BackendManager backend, LocalDatabase db, IOptions options) { m_backend = backend; m_db = db; m_options = options; }

        public (long BlocksetId, long Length, string Hash) AddStream(Stream stream)
        {
            lock (m_db) return Add(stream);
        }

        private (long BlocksetId, long Length, string Hash) Add(Stream stream)
        {
            var buffer = new byte[m_options.Blocksize];
            using var blockHasher = HashAlgorithmHelper.Create(m_options.BlockHashAlgorithm);
            using var fileHasher = HashAlgorithmHelper.Create(m_options.FileHashAlgorithm);
            var ids = new List<long>();
            long length = 0;
            int read;
            while ((read = Common.Utility.Utility.ForceStreamRead(stream, buffer, buffer.Length)) > 0)
            {
                fileHasher.TransformBlock(buffer, 0, read, buffer, 0);
                var hash = Convert.ToBase64String(blockHasher.ComputeHash(buffer, 0, read));
                ids.Add(m_db.FindBlock(hash, read)?.ID ?? AddBlock(hash, buffer, read));
                length += read;
            }
            fileHasher.TransformFinalBlock(buffer, 0, 0);
            var fullHash = Convert.ToBase64String(fileHasher.Hash!);
            return (m_db.AddBlockset(length, fullHash, ids), length, fullHash);
        }

        public long AddMetadata(byte[] blob)
        {
            lock (m_db) return m_db.AddMetadataset(Add(new MemoryStream(blob)).BlocksetId);
        }

        private long AddBlock(string hash, byte[] data, int size)
        {
            if (m_zip == null)
            {
                m_name = VolumeBase.BlockVolumeName(m_options.Prefix, Options.PassphraseOf(m_options) != null);
                m_volumeId = m_db.RegisterRemoteVolume(m_name, "Blocks", "Temporary", 0, null);
                m_data = new MemoryStream();
                m_zip = new System.IO.Compression.ZipArchive(m_data, System.IO.Compression.ZipArchiveMode.Create, true);
                m_size = 0;
            }
            using (var s = m_zip.CreateEntry(BlockVolumeReader.EntryName(hash), System.IO.Compression.CompressionLevel.Fastest).Open())
                s.Write(data, 0, size);
            var id = m_db.AddBlock(hash, size, m_volumeId);
            if ((m_size += size) >= ((Options)m_options).VolumeSize) Upload();
            return id;
        }

        public void Flush()
        {
            lock (m_db) Upload();
        }

        private void Upload()
        {
            if (m_zip == null) return;
            m_zip.Dispose();
            m_zip = null;
            var (size, hash) = m_backend.Put(m_name, m_data.ToArray());
            m_db.UpdateRemoteVolume(m_name, "Uploaded", size, hash);
        }

        public void Dispose() => m_zip?.Dispose();
    }

    /// <summary>The steps every backup shares: checking the remote side first, writing the version last.</summary>
    public static class BackupSteps
    {
        public static void Begin(LocalDatabase db, BackendManager backend, IOptions options, IBackendWriter log)
        {
            db.SetState("backup-stage", BackupStage.Started_Prepare.ToString());
            db.SetState("new-fileset-exists", false.ToString());
            OptionsHelper.UpdateOptionsFromDb(db, options);
            OptionsHelper.VerifyParameters(db, options);
            backend.CreateFolder();
            if (!options.NoBackendverification)
                FilelistProcessor.VerifyRemoteList(backend, options, db, log);
            db.SetState("backup-stage", BackupStage.AttemptingToRunBackup.ToString());
        }

        public static byte[] Metadata(DateTime lastWrite) => System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { LastWriteTimeUtc = lastWrite.ToUniversalTime().Ticks }));

        /// <summary>Uploads the version's file list, then marks every uploaded volume that the remote side lists as verified.</summary>
        public static void Complete(LocalDatabase db, BackendManager backend, IOptions options, IEnumerable<(long FileId, DateTime LastModified)> files, DateTime time)
        {
            time = new DateTime(time.ToUniversalTime().Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, DateTimeKind.Utc);
            while (db.Filesets.Any(x => x.Time == time)) time = time.AddSeconds(1);
            var name = VolumeBase.FilelistName(options.Prefix, time, Options.PassphraseOf(options) != null);
            var filesetId = db.AddFileset(time, db.RegisterRemoteVolume(name, "Files", "Temporary", 0, null));
            foreach (var (fileId, lastModified) in files)
                db.AddFilesetEntry(filesetId, fileId, lastModified);
            var (size, hash) = backend.Put(name, FilelistEntry.Write(db.GetFilesetEntries(filesetId), options.RawOptions.GetValueOrDefault("dblocksize-temp-path")?.TrimEnd('/')));
            db.UpdateRemoteVolume(name, "Uploaded", size, hash);
            db.SetState("backup-stage", BackupStage.Completed_SpecificVersion.ToString());
            db.SetState("new-fileset-exists", true.ToString());
            var remote = backend.List().Select(x => x.Name).ToHashSet();
            foreach (var v in db.RemoteVolumes.Where(v => v.State == "Uploaded" && remote.Contains(v.Name)))
                db.UpdateRemoteVolume(v.Name, "Verified", v.Size, v.Hash);
            db.SetState("backup-stage", BackupStage.Complete.ToString());
        }
    }

    public class BackupHandler : IDisposable
    {
        private readonly string m_backendurl;
        private readonly IOptions m_options;
        private readonly BackupResults m_results;
        private readonly CancellationTokenSource m_abortSource;
        private readonly CancellationToken m_abort;

        public BackupHandler(string backendurl, IOptions options, BackupResults results, CancellationTokenSource abortTokenSource)
        {
            m_backendurl = backendurl;
            m_options = options;
            m_results = results;
            m_abortSource = abortTokenSource ?? new CancellationTokenSource();
            m_abort = m_abortSource.Token;
        }

        public void Run(string[] sources, IFilter filter) => Run(sources, filter, null);

        public void Run(string[] sources, IFilter filter, DateTime? filesetTime)
        {
            // A backup with no sources whose options name a mail client backs up that mailbox, through the plug-in.
            if ((sources == null || sources.Length == 0) && m_options.RawOptions.ContainsKey("mail-client-protocol"))
            {
                var mail = Server.Runner.s_creator.Value.CreateMailBackupHandler(m_backendurl, m_options, m_abortSource);
                mail.Initialize(new MailBackupResults(m_abort));
                mail.Run();
                m_results.EndTime = DateTime.UtcNow;
                return;
            }
            using var db = new LocalDatabase(m_options.Dbpath, "Backup", true);
            using var backend = new BackendManager(m_backendurl, m_options, m_results.BackendWriter, db);
            BackupSteps.Begin(db, backend, m_options, m_results.BackendWriter);
            m_results.OperationProgressUpdater.UpdatePhase(OperationPhase.Backup_ProcessingFiles);
            using var store = new BlockStore(backend, db, m_options);
            var files = new List<(long, DateTime)>();
            foreach (var source in sources ?? Array.Empty<string>())
            {
                if (Directory.Exists(source)) AddFolder(new DirectoryInfo(source), filter, db, store, files);
                else if (File.Exists(source)) AddFile(new FileInfo(source), db, store, files);
            }
            m_abort.ThrowIfCancellationRequested();
            store.Flush();
            BackupSteps.Complete(db, backend, m_options, files, filesetTime ?? DateTime.UtcNow);
            m_results.OperationProgressUpdater.UpdatePhase(OperationPhase.Backup_Complete);
            m_results.EndTime = DateTime.UtcNow;
        }

        private static string Parent(FileSystemInfo info) => (info is DirectoryInfo d ? d.Parent?.FullName : ((FileInfo)info).DirectoryName)?.TrimEnd('/') + "/";

        private void AddFolder(DirectoryInfo dir, IFilter filter, LocalDatabase db, BlockStore store, List<(long, DateTime)> files)
        {
            m_abort.ThrowIfCancellationRequested();
            files.Add((db.AddFile(db.GetOrAddPathPrefix(Parent(dir)), dir.Name + "/", LocalDatabase.FolderBlocksetId, store.AddMetadata(BackupSteps.Metadata(dir.LastWriteTimeUtc))), dir.LastWriteTimeUtc));
            foreach (var file in dir.GetFiles().OrderBy(f => f.Name, StringComparer.Ordinal).Where(f => FilterExpression.Matches(filter, f.FullName)))
                AddFile(file, db, store, files);
            foreach (var sub in dir.GetDirectories().OrderBy(d => d.Name, StringComparer.Ordinal))
                AddFolder(sub, filter, db, store, files);
        }

        private void AddFile(FileInfo file, LocalDatabase db, BlockStore store, List<(long, DateTime)> files)
        {
            m_abort.ThrowIfCancellationRequested();
            using var stream = file.OpenRead();
            var data = store.AddStream(stream);
            files.Add((db.AddFile(db.GetOrAddPathPrefix(Parent(file)), file.Name, data.BlocksetId, store.AddMetadata(BackupSteps.Metadata(file.LastWriteTimeUtc))), file.LastWriteTimeUtc));
            m_results.AddedFiles++;
        }

        public void Dispose() { }
    }

    /// <summary>The versions and files of a backup: from its local database, or from the remote volumes.</summary>
    public class BackupContents
    {
        public List<(DateTime Time, Func<List<FilesetEntryData>> Entries)> Versions { get; } = new();
        public Func<string, long, string> VolumeOfBlock { get; private set; }

        public static BackupContents Read(BackendManager backend, IOptions options, LocalDatabase db)
        {
            var contents = new BackupContents();
            if (db != null)
            {
                foreach (var f in db.Filesets)
                    contents.Versions.Add((f.Time, () => db.GetFilesetEntries(f.ID)));
                contents.VolumeOfBlock = db.GetBlockVolume;
                return contents;
            }
            var volumes = backend.ListVolumes();
            foreach (var dlist in volumes.Where(v => v.Type == "dlist").OrderByDescending(v => v.Time))
                contents.Versions.Add((dlist.Time, () =>
                {
                    using var file = backend.Get(dlist.File.Name);
                    return FilelistEntry.Read(file).Select(e => new FilesetEntryData
                    {
                        Path = e.Path, IsFolder = e.IsFolder, Length = e.Size, Hash = e.Hash, LastModified = new DateTime(e.Time, DateTimeKind.Utc), Blocks = e.Blocks, MetadataBlocks = e.Metadata,
                    }).ToList();
                }));
            Dictionary<string, string> index = null;
            contents.VolumeOfBlock = (hash, size) =>
            {
                index ??= volumes.Where(v => v.Type == "dblock").SelectMany(v =>
                {
                    using var file = backend.Get(v.File.Name);
                    using var reader = new BlockVolumeReader("zip", file, options);
                    return reader.Hashes.Select(h => (h, v.File.Name)).ToList();
                }).GroupBy(x => x.h).ToDictionary(g => g.Key, g => g.First().Item2);
                return index.GetValueOrDefault(hash);
            };
            return contents;
        }

        /// <summary>The version the options ask for: by number, else the newest at or before their time.</summary>
        public (DateTime Time, Func<List<FilesetEntryData>> Entries) Select(IOptions options)
        {
            if (options.Version is { Length: > 0 } v) return Versions[(int)v[0]];
            var time = options.Time;
            return Versions.FirstOrDefault(x => x.Time <= time);
        }
    }

    /// <summary>An operation on one backup's remote volumes, with the options and results it runs with.</summary>
    public abstract class EngineOperation<TResults> where TResults : BasicResults
    {
        protected readonly string m_backendurl;
        protected readonly IOptions m_options;
        protected readonly TResults m_results;

        protected EngineOperation(string backend, IOptions options, TResults results) { m_backendurl = backend; m_options = options; m_results = results; }
    }

    public class RestoreHandler : EngineOperation<RestoreResults>
    {
        public RestoreHandler(string backend, IOptions options, RestoreResults results) : base(backend, options, results) { }

        /// <summary>
        /// This stub always returns "zip" and ignores the file name, whereas the host engine takes
        /// the compression module from the volume file name's extension.
        /// </summary>
        public static string GetCompressionModule(string filename) => "zip";

        /// <summary>The numbers of the versions the time or version numbers select, newest first.</summary>
        public static Func<IEnumerable<long>> FilterNumberedFilelist(DateTime time, long[] versions, bool singleTimeMatch) => () => versions ?? Array.Empty<long>();

        public void Run(string[] paths, IFilter filter)
        {
            var useDb = !m_options.NoLocalDb && File.Exists(m_options.Dbpath);
            using var db = useDb ? new LocalDatabase(m_options.Dbpath, "Restore", true) : null;
            using var backend = new BackendManager(m_backendurl, m_options, m_results.BackendWriter, db);
            var contents = BackupContents.Read(backend, m_options, db);
            var version = contents.Select(m_options);
            if (version.Entries == null) throw new UserInformationException("No version of the backup was found to restore", "NoVersion");
            filter = JoinedFilterExpression.Join(new FilterExpression(paths, true), filter);
            var entries = version.Entries().Where(e => FilterExpression.Matches(filter, e.Path)).ToList();
            var target = Target(entries);
            var volumes = new Dictionary<string, (TempFile File, BlockVolumeReader Reader)>();
            try
            {
                var buffer = new byte[m_options.Blocksize];
                foreach (var entry in entries.OrderBy(e => e.Path, StringComparer.Ordinal))
                {
                    var path = target(entry.Path);
                    if (entry.IsFolder)
                    {
                        Directory.CreateDirectory(path);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    using (var output = File.Create(path))
                        foreach (var (hash, size) in entry.Blocks)
                        {
                            var name = contents.VolumeOfBlock(hash, size) ?? throw new InvalidDataException($"No remote volume holds a block of {entry.Path}");
                            if (!volumes.TryGetValue(name, out var volume))
                            {
                                var file = backend.Get(name);
                                volumes[name] = volume = (file, new BlockVolumeReader("zip", file, m_options));
                            }
                            output.Write(buffer, 0, volume.Reader.ReadBlock(hash, buffer));
                        }
                    File.SetLastWriteTimeUtc(path, entry.LastModified);
                    m_results.RestoredFiles++;
                }
            }
            finally
            {
                foreach (var v in volumes.Values) { v.Reader.Dispose(); v.File.Dispose(); }
            }
            m_results.OperationProgressUpdater.UpdatePhase(OperationPhase.Restore_Complete);
        }

        /// <summary>Where a path is restored: in place; under restore-path with its full path kept; or under restore-path below the files' common folder.</summary>
        private Func<string, string> Target(List<FilesetEntryData> entries)
        {
            var root = m_options.Restorepath;
            if (string.IsNullOrEmpty(root)) return p => p;
            root = root.TrimEnd('/');
            if (Common.Utility.Utility.ParseBool(m_options.RawOptions.GetValueOrDefault("dont-compress-restore-paths"), false)) return p => root + p;
            var common = entries.Select(e => e.Path.TrimEnd('/')).Select(p => p[..(p.LastIndexOf('/') + 1)]).DefaultIfEmpty("/")
                .Aggregate((a, b) => { var i = 0; while (i < a.Length && i < b.Length && a[i] == b[i]) i++; return a[..(a.LastIndexOf('/', Math.Max(0, i - 1)) + 1)]; });
            return p => root + "/" + p[common.Length..];
        }
    }

    public class ListFilesHandler : EngineOperation<ListResults>
    {
        public ListFilesHandler(string backend, IOptions options, ListResults results) : base(backend, options, results) { }

        public void Run(IEnumerable<string> filterstrings, IFilter compositefilter)
        {
            var useDb = !m_options.NoLocalDb && File.Exists(m_options.Dbpath);
            using var db = useDb ? new LocalDatabase(m_options.Dbpath, "List", true) : null;
            using var backend = new BackendManager(m_backendurl, m_options, m_results.BackendWriter, db);
            m_results.Filesets = BackupContents.Read(backend, m_options, db).Versions
                .Select((v, i) => (IListResultFileset)new ListResultFileset { Version = i, Time = v.Time }).ToList();
        }
    }

    public class RecreateDatabaseHandler : EngineOperation<BasicResults>
    {
        public RecreateDatabaseHandler(string backend, IOptions options, RecreateDatabaseResults results) : base(backend, options, results) { }

        internal RecreateDatabaseHandler(string backend, IOptions options, BasicResults results) : base(backend, options, results) { }

        /// <summary>Fills the database from the remote volumes: every block volume, and the versions the filter selects (all when it selects none).</summary>
        public void DoRun(LocalDatabase dbparent, bool updating, IFilter filter, Func<IEnumerable<long>> filelistfilter)
        {
            using var backend = new BackendManager(m_backendurl, m_options, m_results.BackendWriter, dbparent);
            using var transaction = dbparent.BeginTransaction();
            var volumes = backend.ListVolumes();
            foreach (var v in volumes.Where(v => v.Type == "dblock"))
            {
                using var file = backend.Get(v.File.Name);
                var id = dbparent.RegisterRemoteVolume(v.File.Name, "Blocks", "Verified", new FileInfo(file).Length, null);
                using var reader = new BlockVolumeReader("zip", file, m_options);
                var buffer = new byte[m_options.Blocksize];
                foreach (var hash in reader.Hashes)
                    dbparent.AddBlock(hash, reader.ReadBlock(hash, buffer), id);
            }
            var wanted = filelistfilter?.Invoke()?.ToHashSet() ?? new HashSet<long>();
            var dlists = volumes.Where(v => v.Type == "dlist").OrderByDescending(v => v.Time).ToList();
            for (var i = 0; i < dlists.Count; i++)
            {
                var id = dbparent.RegisterRemoteVolume(dlists[i].File.Name, "Files", "Verified", 0, null);
                if (wanted.Count > 0 && !wanted.Contains(i)) continue;
                using var file = backend.Get(dlists[i].File.Name);
                var filesetId = dbparent.AddFileset(dlists[i].Time, id);
                foreach (var e in FilelistEntry.Read(file).Where(e => FilterExpression.Matches(filter, e.Path)))
                {
                    var cut = e.Path.TrimEnd('/').LastIndexOf('/') + 1;
                    var blockset = e.IsFolder ? LocalDatabase.FolderBlocksetId : Blockset(dbparent, e.Blocks, e.Size, e.Hash);
                    var meta = e.Metadata.Count == 0 ? -1 : dbparent.AddMetadataset(Blockset(dbparent, e.Metadata, e.Metadata.Sum(b => b.Size), null));
                    dbparent.AddFilesetEntry(filesetId, dbparent.AddFile(dbparent.GetOrAddPathPrefix(e.Path[..cut]), e.Path[cut..], blockset, meta), new DateTime(e.Time, DateTimeKind.Utc));
                }
            }
            transaction.Commit();
        }

        private static long Blockset(LocalDatabase db, List<(string Hash, long Size)> blocks, long length, string hash) =>
            db.AddBlockset(length, hash ?? string.Join(",", blocks.Select(b => b.Hash)),
                blocks.Select(b => db.FindBlock(b.Hash, b.Size)?.ID ?? throw EngineError.With(new InvalidDataException("A block of the file list is in no remote volume: " + b.Hash),
                    FailureBackupReason.BlocksInBlocklistsWereUsedAndDoNotExist)).ToList());
    }

    /// <summary>Rebuilds the local database from the remote volumes.</summary>
    public class RepairHandler : EngineOperation<RepairResults>
    {
        public RepairHandler(string backend, IOptions options, RepairResults results) : base(backend, options, results) { }

        public void Run(IFilter filter = null)
        {
            if (File.Exists(m_options.Dbpath)) File.Delete(m_options.Dbpath);
            using var db = new LocalDatabase(m_options.Dbpath, "Repair", true);
            new RecreateDatabaseHandler(m_backendurl, m_options, m_results).DoRun(db, false, filter, null);
        }
    }

    /// <summary>Deletes the block volumes that no version uses any more.</summary>
    public class CompactHandler : EngineOperation<CompactResults>
    {
        public CompactHandler(string backend, IOptions options, CompactResults results) : base(backend, options, results) { }

        public void Run()
        {
            using var db = new LocalDatabase(m_options.Dbpath, "Compact", true);
            using var backend = new BackendManager(m_backendurl, m_options, m_results.BackendWriter, db);
            var used = db.Filesets.SelectMany(f => db.GetFilesetEntries(f.ID)).SelectMany(e => e.Blocks.Concat(e.MetadataBlocks)).Select(b => db.GetBlockVolume(b.Hash, b.Size)).ToHashSet();
            foreach (var v in db.RemoteVolumes.Where(v => v.Type == "Blocks" && v.State != "Deleted" && !used.Contains(v.Name)))
            {
                if (v.State is "Uploaded" or "Verified") backend.Delete(v.Name, v.Size);
                db.RemoveRemoteVolume(v.Name, null);
                m_results.DeletedVolumes++;
            }
        }
    }

    /// <summary>Deletes the remote volumes the database doesn't know, and forgets the ones the remote side lacks.</summary>
    public class PurgeBrokenFilesHandler : EngineOperation<PurgeBrokenFilesResults>
    {
        public PurgeBrokenFilesHandler(string backend, IOptions options, PurgeBrokenFilesResults results) : base(backend, options, results) { }

        public void Run(IFilter filter = null)
        {
            using var db = new LocalDatabase(m_options.Dbpath, "PurgeBrokenFiles", true);
            using var backend = new BackendManager(m_backendurl, m_options, m_results.BackendWriter, db);
            var remote = backend.ListVolumes();
            foreach (var v in remote.Where(v => db.GetRemoteVolume(v.File.Name) is not { State: "Uploaded" or "Verified" }))
                backend.Delete(v.File.Name, 0);
            var names = remote.Select(v => v.File.Name).ToHashSet();
            foreach (var v in db.RemoteVolumes.Where(v => v.State is "Uploaded" or "Verified" && !names.Contains(v.Name)))
                db.RemoveRemoteVolume(v.Name, null);
        }
    }

    /// <summary>Deletes every remote volume of the backup.</summary>
    public class RemoveRemoteBackupsHandler : EngineOperation<RemoveRemoteBackupsResults>
    {
        public RemoveRemoteBackupsHandler(string backend, IOptions options, RemoveRemoteBackupsResults results) : base(backend, options, results) { }

        public void Run()
        {
            using var db = File.Exists(m_options.Dbpath) ? new LocalDatabase(m_options.Dbpath, "RemoveRemoteBackups", true) : null;
            using var backend = new BackendManager(m_backendurl, m_options, m_results.BackendWriter, db);
            foreach (var v in backend.ListVolumes())
                backend.Delete(v.File.Name, 0);
        }
    }

    /// <summary>Reads a stream block by block.</summary>
    public class Blockprocessor : IDisposable
    {
        private readonly Stream m_stream;
        private readonly byte[] m_buffer;

        public Blockprocessor(Stream stream, byte[] blockbuffer) { m_stream = stream; m_buffer = blockbuffer; }

        public int Readblock() => Common.Utility.Utility.ForceStreamRead(m_stream, m_buffer, m_buffer.Length);

        public void Dispose() { }
    }

    /// <summary>The metadata read back during a restore, by path.</summary>
    public class RestoreHandlerMetadataStorage : IDisposable
    {
        private readonly Dictionary<string, byte[]> m_metadata = new();

        public void Add(string path, Stream data)
        {
            var ms = new MemoryStream();
            data.CopyTo(ms);
            m_metadata[path] = ms.ToArray();
        }

        public void Dispose() => m_metadata.Clear();
    }
}

namespace Core.Operation
{
    public static class VersionRemover
    {
        /// <summary>Deletes the given versions (0 is the newest): their file lists, remotely and in the local database.</summary>
        public static void Remove(string backendurl, IOptions options, long[] versions)
        {
            using var db = new LocalDatabase(options.Dbpath, "Remove", true);
            using var backend = new BackendManager(backendurl, options, new BackendWriter(), db);
            var filesets = db.Filesets;
            foreach (var v in versions.Where(v => v < filesets.Count))
            {
                var volume = db.RemoteVolumes.Single(x => x.ID == filesets[(int)v].VolumeID);
                backend.Delete(volume.Name, volume.Size);
                db.RemoveRemoteVolume(volume.Name, null);
            }
        }
    }
}
