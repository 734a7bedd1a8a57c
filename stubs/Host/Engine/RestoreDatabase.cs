// Stand-in for the host program's backup engine: what a restore keeps track of, over a local database.
using Common.Interface;
using Common.Utility;
using Core.Volumes;

namespace Core.Database
{
    public interface IBlockSource
    {
        string Path { get; }
        long Offset { get; }
        bool IsMetadata { get; }
    }

    public interface IBlockDescriptor
    {
        string Key { get; }
        string Hash { get; }
        long Offset { get; }
        long Size { get; }
        long Index { get; }
        bool IsMetadata { get; }
        IEnumerable<IBlockSource> Blocksources { get; }
    }

    public interface IFileBlockVolumeResolver
    {
        long FileID { get; }
        string Path { get; }
        IEnumerable<IBlockDescriptor> Blocks { get; }
    }

    public interface IFilesAndMetadata : IDisposable
    {
        IEnumerable<IFileBlockVolumeResolver> FilesWithMissingBlocks { get; }
        IEnumerable<IFileBlockVolumeResolver> MetadataWithMissingBlocks { get; }
    }

    public interface IFileToRestore
    {
        string Path { get; }
        long Length { get; }
    }

    public interface ILocalBlockSource
    {
        string TargetPath { get; }
        long TargetFileID { get; }
        string SourcePath { get; }
        IEnumerable<IBlockDescriptor> Blocks { get; }
    }

    public interface IExistingFileWithBlocks
    {
        string TargetPath { get; }
        long TargetFileID { get; }
        string TargetHash { get; }
        long Length { get; }
        IEnumerable<IBlockDescriptor> Blocks { get; }
    }

    public interface IBlockMarker : IDisposable
    {
        void SetBlockRestored(long targetfileid, long index, string hash, long blocksize, bool isMetadata);
        void SetAllBlocksMissing(long targetfileid);
        void SetAllBlocksRestored(long targetfileid, bool includeMetadata);
        void SetFileDataVerified(long targetfileid);
        void UpdateProcessed(IOperationProgressUpdater updater);
        void Commit();
    }

    /// <summary>
    /// Keeps the restore's files, folders and block states in in-memory lists that
    /// PrepareRestoreFilelist fills, while the engine's restore database keeps them in temporary
    /// tables of its local database.
    /// </summary>
    public class LocalRestoreDatabase : LocalDatabase
    {
        private class Block : IBlockDescriptor, IBlockSource
        {
            public string Key { get; init; }
            public string Hash => Key;
            public long Offset { get; init; }
            public long Size { get; init; }
            public long Index { get; init; }
            public bool IsMetadata { get; init; }
            public string Path { get; init; }
            public string Volume { get; init; }
            public bool Missing { get; set; }
            public IEnumerable<IBlockSource> Blocksources => new[] { this };
        }

        private class RestoreFile : IFileToRestore, IFileBlockVolumeResolver, ILocalBlockSource, IExistingFileWithBlocks
        {
            public long FileID { get; init; }
            public FilesetEntryData Entry { get; init; }
            public string TargetPath { get; set; }
            public bool Verified { get; set; }
            public List<Block> DataBlocks { get; } = new();
            public List<Block> MetaBlocks { get; } = new();
            public string Path => TargetPath;
            public long Length => Entry.Length;
            public long TargetFileID => FileID;
            public string SourcePath => Entry.Path;
            public string TargetHash => Entry.Hash;
            public IEnumerable<IBlockDescriptor> Blocks => DataBlocks;
        }

        private class Resolver : IFileBlockVolumeResolver
        {
            public long FileID { get; init; }
            public string Path { get; init; }
            public IEnumerable<IBlockDescriptor> Blocks { get; init; }
        }

        private class MissingBlockData : IFilesAndMetadata
        {
            public IEnumerable<IFileBlockVolumeResolver> FilesWithMissingBlocks { get; init; }
            public IEnumerable<IFileBlockVolumeResolver> MetadataWithMissingBlocks { get; init; }
            public void Dispose() { }
        }

        private class BlockMarker : IBlockMarker
        {
            private readonly LocalRestoreDatabase m_db;
            public BlockMarker(LocalRestoreDatabase db) { m_db = db; }
            private IEnumerable<Block> Of(long id, bool metadata) => m_db.File(id) is { } f ? (metadata ? f.MetaBlocks : f.DataBlocks) : Enumerable.Empty<Block>();
            public void SetBlockRestored(long targetfileid, long index, string hash, long blocksize, bool isMetadata)
            {
                foreach (var b in Of(targetfileid, isMetadata).Where(b => b.Index == index && b.Key == hash)) b.Missing = false;
            }
            public void SetAllBlocksMissing(long targetfileid) { foreach (var b in Of(targetfileid, false)) b.Missing = true; }
            public void SetAllBlocksRestored(long targetfileid, bool includeMetadata)
            {
                foreach (var b in Of(targetfileid, false).Concat(includeMetadata ? Of(targetfileid, true) : Enumerable.Empty<Block>())) b.Missing = false;
            }
            public void SetFileDataVerified(long targetfileid) { if (m_db.File(targetfileid) is { } f) f.Verified = true; }
            public void UpdateProcessed(IOperationProgressUpdater updater)
            {
                var all = m_db.m_files.SelectMany(f => f.DataBlocks).ToList();
                updater.UpdateProgress(all.Count == 0 ? 1 : all.Count(b => !b.Missing) / (float)all.Count);
            }
            /// <summary>
            /// Does nothing in this stub, because every mark above already changes the in-memory
            /// blocks when it is made; the engine's marker applies its marks to the database when
            /// it commits.
            /// </summary>
            public void Commit() { }
            public void Dispose() { }
        }

        private List<RestoreFile> m_files = new();
        private List<FilesetEntryData> m_folders = new();

        public LocalRestoreDatabase(string path) : base(path, "Restore", true) { }

        public LocalRestoreDatabase(LocalDatabase dbparent) : base(dbparent) { }

        public DateTime RestoreTime { get; private set; }

        private RestoreFile File(long id) => m_files.FirstOrDefault(f => f.FileID == id);

        /// <summary>Selects the version (by number, else the newest at or before the time) and its entries that pass the filter; returns their count and size.</summary>
        public Tuple<long, long> PrepareRestoreFilelist(DateTime restoretime, long[] versions, IFilter filter)
        {
            var filesets = Filesets;
            var fileset = versions is { Length: > 0 } ? filesets[(int)versions[0]] : filesets.FirstOrDefault(f => f.Time <= restoretime.ToUniversalTime());
            if (fileset.ID == 0) throw new UserInformationException("No version of the backup was found to restore", "NoVersion");
            RestoreTime = fileset.Time;
            var entries = GetFilesetEntries(fileset.ID).Where(e => FilterExpression.Matches(filter, e.Path)).ToList();
            m_folders = entries.Where(e => e.IsFolder).ToList();
            m_files = entries.Where(e => !e.IsFolder).Select(e => new RestoreFile { FileID = e.FileID, Entry = e, TargetPath = e.Path }).ToList();
            return Tuple.Create((long)m_files.Count, m_files.Sum(f => f.Length));
        }

        /// <summary>Messages go back to where they were backed up from.</summary>
        public void SetTargetPathsForMailBackup()
        {
            foreach (var f in m_files) f.TargetPath = f.Entry.Path;
        }

        public void FindMissingBlocks(bool skipMetadata)
        {
            foreach (var f in m_files)
            {
                f.DataBlocks.Clear();
                f.MetaBlocks.Clear();
                long offset = 0, index = 0;
                foreach (var (hash, size) in f.Entry.Blocks)
                {
                    f.DataBlocks.Add(new Block { Key = hash, Size = size, Offset = offset, Index = index++, Path = f.Entry.Path, Volume = GetBlockVolume(hash, size), Missing = true });
                    offset += size;
                }
                if (skipMetadata) continue;
                offset = index = 0;
                foreach (var (hash, size) in f.Entry.MetadataBlocks)
                {
                    f.MetaBlocks.Add(new Block { Key = hash, Size = size, Offset = offset, Index = index++, Path = f.Entry.Path, Volume = GetBlockVolume(hash, size), Missing = true, IsMetadata = true });
                    offset += size;
                }
            }
        }

        /// <summary>
        /// Does nothing in this stub, which counts progress from the Missing flags of the blocks
        /// instead, while the engine's database sets up tables here to track the restored blocks.
        /// </summary>
        public void CreateProgressTracker(bool createFilesNewlyDoneTracker) { }

        /// <summary>The folders of the version being restored, and those holding its files.</summary>
        public IEnumerable<string> GetTargetFolders() =>
            m_folders.Select(f => f.Path).Concat(m_files.Select(f => Path.GetDirectoryName(f.TargetPath) + "/")).Select(p => p.TrimEnd('/') + "/").Distinct().OrderBy(p => p, StringComparer.Ordinal).ToList();

        public IEnumerable<IRemoteVolume> GetMissingVolumes() =>
            m_files.SelectMany(f => f.DataBlocks.Concat(f.MetaBlocks)).Where(b => b.Missing).Select(b => b.Volume).Distinct()
                .Select(name => (IRemoteVolume)GetRemoteVolume(name ?? throw new UserInformationException("A block to restore is in no remote volume", "MissingBlock"))).ToList();

        public IFilesAndMetadata GetMissingBlockData(BlockVolumeReader blocks, long blocksize)
        {
            var inVolume = blocks.Hashes.ToHashSet();
            IEnumerable<IFileBlockVolumeResolver> Of(Func<RestoreFile, List<Block>> select) => m_files
                .Select(f => new Resolver { FileID = f.FileID, Path = f.TargetPath, Blocks = select(f).Where(b => b.Missing && inVolume.Contains(b.Key)).ToList() })
                .Where(r => r.Blocks.Any()).ToList();
            return new MissingBlockData { FilesWithMissingBlocks = Of(f => f.DataBlocks), MetadataWithMissingBlocks = Of(f => f.MetaBlocks) };
        }

        public IBlockMarker CreateBlockMarker() => new BlockMarker(this);

        public IEnumerable<IFileToRestore> GetFilesToRestore(bool onlyNonVerified) => m_files.Where(f => !onlyNonVerified || !f.Verified).ToList();

        public IEnumerable<ILocalBlockSource> GetFilesAndSourceBlocksFast(long blocksize) => m_files.Where(f => f.DataBlocks.Any(b => b.Missing)).ToList();

        /// <summary>
        /// Ignores both arguments and gives the same files as GetFilesAndSourceBlocksFast, unlike
        /// the engine, where the two are separate queries.
        /// </summary>
        public IEnumerable<ILocalBlockSource> GetFilesAndSourceBlocks(bool skipMetadata, long blocksize) => GetFilesAndSourceBlocksFast(blocksize);

        public IEnumerable<IExistingFileWithBlocks> GetExistingFilesWithBlocks() => m_files.ToList();

        public void UpdateTargetPath(long id, string newname)
        {
            if (File(id) is { } f) f.TargetPath = newname;
        }

        public void DropRestoreTable()
        {
            m_files = new();
            m_folders = new();
        }
    }
}
