// Stand-in for the host program's backup engine: the local database (SQLite) of a backup.
using System.Data;
using Common.Interface;
using Microsoft.Data.Sqlite;

namespace Core.Database
{
    public interface ILocalDatabase { }

    public interface IRemoteVolume
    {
        string Name { get; }
        long Size { get; }
    }

    public class RemoteVolumeEntry : IRemoteVolume
    {
        public long ID { get; init; }
        public string Name { get; init; }
        public string Type { get; init; }
        public string State { get; init; }
        public long Size { get; init; }
        public string Hash { get; init; }
    }

    public class FileLookup
    {
        public long ID { get; init; }
        public long PrefixID { get; init; }
        public string Path { get; init; }
        public long BlocksetID { get; init; }
        public long MetadataID { get; init; }
    }

    /// <summary>A file or folder of a version, with the hashes of its data and metadata blocks.</summary>
    public class FilesetEntryData
    {
        public long FileID { get; init; }
        public string Path { get; init; }
        public bool IsFolder { get; init; }
        public long Length { get; init; }
        public string Hash { get; init; }
        public DateTime LastModified { get; init; }
        public List<(string Hash, long Size)> Blocks { get; init; } = new();
        public List<(string Hash, long Size)> MetadataBlocks { get; init; } = new();
    }

    public interface ILocalDeleteDatabase : ILocalDatabase
    {
        IEnumerable<IRemoteVolume> GetNotVerifiedRemoteVolumes(IDbTransaction transaction);
        void RemoveRemoteVolume(string name, IDbTransaction transaction);
    }

    public class LocalDatabase : ILocalDatabase, IDisposable
    {
        public const long FolderBlocksetId = -100;

        /// <summary>
        /// This stub creates the schema only where it is missing, with no version record and no
        /// upgrade step. It has far fewer tables and columns than the engine's own local database,
        /// which checks and upgrades its schema version when opened.
        /// </summary>
        private const string Schema = @"
CREATE TABLE IF NOT EXISTS Configuration (Key TEXT PRIMARY KEY, Value TEXT);
CREATE TABLE IF NOT EXISTS State (Key TEXT PRIMARY KEY, Value TEXT);
CREATE TABLE IF NOT EXISTS RemoteVolume (ID INTEGER PRIMARY KEY, Name TEXT UNIQUE, Type TEXT, State TEXT, Size INTEGER, Hash TEXT);
CREATE TABLE IF NOT EXISTS Block (ID INTEGER PRIMARY KEY, Hash TEXT, Size INTEGER, VolumeID INTEGER);
CREATE TABLE IF NOT EXISTS Blockset (ID INTEGER PRIMARY KEY, Length INTEGER, FullHash TEXT);
CREATE TABLE IF NOT EXISTS BlocksetEntry (BlocksetID INTEGER, ""Index"" INTEGER, BlockID INTEGER);
CREATE TABLE IF NOT EXISTS Metadataset (ID INTEGER PRIMARY KEY, BlocksetID INTEGER);
CREATE TABLE IF NOT EXISTS PathPrefix (ID INTEGER PRIMARY KEY, Prefix TEXT);
CREATE TABLE IF NOT EXISTS FileLookup (ID INTEGER PRIMARY KEY, PrefixID INTEGER, Path TEXT, BlocksetID INTEGER, MetadataID INTEGER);
CREATE TABLE IF NOT EXISTS Fileset (ID INTEGER PRIMARY KEY, Timestamp INTEGER, VolumeID INTEGER);
CREATE TABLE IF NOT EXISTS FilesetEntry (FilesetID INTEGER, FileID INTEGER, Lastmodified INTEGER);";

        protected readonly SqliteConnection m_connection;
        private readonly bool m_owner;
        private SqliteTransaction m_transaction;

        /// <summary>
        /// This stub ignores the operation name and shouldclose. It never records an operation,
        /// always owns its connection, and closes it on Dispose. The engine's database records each
        /// operation it is opened for and closes the connection only when shouldclose is true.
        /// </summary>
        public LocalDatabase(string path, string operation, bool shouldclose)
        {
            m_owner = true;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                m_connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false, DefaultTimeout = 5 }.ToString());
                m_connection.Open();
                Execute(Schema);
            }
            catch (SqliteException ex)
            {
                m_connection?.Dispose();
                throw EngineError.With(new UserInformationException($"The local database {path} can't be used: {ex.Message}", "DatabaseBroken"),
                    ex.SqliteErrorCode is 5 or 6 ? FailureBackupReason.DatabaseFileIsLockedByAnotherProcess : FailureBackupReason.DatabaseIsBrokenConsiderPurgeOrRepair);
            }
        }

        public LocalDatabase(LocalDatabase parent)
        {
            m_connection = parent.m_connection;
        }

        public IDbTransaction BeginTransaction() => m_transaction = m_connection.BeginTransaction();

        private SqliteCommand Command(string sql, object[] args)
        {
            var cmd = m_connection.CreateCommand();
            cmd.CommandText = sql;
            if (m_transaction?.Connection != null) cmd.Transaction = m_transaction;
            for (var i = 0; i < args.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            return cmd;
        }

        protected int Execute(string sql, params object[] args)
        {
            using var cmd = Command(sql, args);
            return cmd.ExecuteNonQuery();
        }

        protected long Insert(string sql, params object[] args)
        {
            using var cmd = Command(sql + "; SELECT last_insert_rowid()", args);
            return (long)cmd.ExecuteScalar();
        }

        protected object Scalar(string sql, params object[] args)
        {
            using var cmd = Command(sql, args);
            var v = cmd.ExecuteScalar();
            return v is DBNull ? null : v;
        }

        protected List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params object[] args)
        {
            using var cmd = Command(sql, args);
            using var reader = cmd.ExecuteReader();
            var result = new List<T>();
            while (reader.Read()) result.Add(read(reader));
            return result;
        }

        /// <summary>A value the engine recorded in the State table of a local database, or null.</summary>
        public static string ReadState(string dbPath, string key)
        {
            if (string.IsNullOrEmpty(dbPath) || !File.Exists(dbPath)) return null;
            try
            {
                using var db = new LocalDatabase(dbPath, "ReadState", true);
                return db.GetState(key);
            }
            catch (UserInformationException) { return null; }
        }

        public string GetState(string key) => Scalar("SELECT Value FROM State WHERE Key = @p0", key) as string;
        public void SetState(string key, string value) => Execute("INSERT OR REPLACE INTO State (Key, Value) VALUES (@p0, @p1)", key, value);

        public IDictionary<string, string> GetDbOptions(IDbTransaction transaction) =>
            Query("SELECT Key, Value FROM Configuration", r => (r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1))).ToDictionary(x => x.Item1, x => x.Item2);

        public void SetDbOptions(IDictionary<string, string> options, IDbTransaction transaction)
        {
            Execute("DELETE FROM Configuration");
            foreach (var x in options)
                Execute("INSERT INTO Configuration (Key, Value) VALUES (@p0, @p1)", x.Key, x.Value);
        }

        private IBasicResults m_result;
        public void SetResult(IBasicResults result) => m_result = result;

        /// <summary>Records where the operation ended.</summary>
        public void WriteResults()
        {
            if (m_result != null) SetState("last-operation-phase", m_result.OperationProgressUpdater.Phase.ToString());
        }

        private static RemoteVolumeEntry ReadVolume(SqliteDataReader r) => new()
        {
            ID = r.GetInt64(0), Name = r.GetString(1), Type = r.GetString(2), State = r.GetString(3), Size = r.GetInt64(4), Hash = r.IsDBNull(5) ? null : r.GetString(5)
        };

        public List<RemoteVolumeEntry> RemoteVolumes => Query("SELECT ID, Name, Type, State, Size, Hash FROM RemoteVolume", ReadVolume);

        public RemoteVolumeEntry GetRemoteVolume(string name) =>
            Query("SELECT ID, Name, Type, State, Size, Hash FROM RemoteVolume WHERE Name = @p0", ReadVolume, name).FirstOrDefault();

        public long RegisterRemoteVolume(string name, string type, string state, long size, string hash) =>
            Insert("INSERT INTO RemoteVolume (Name, Type, State, Size, Hash) VALUES (@p0, @p1, @p2, @p3, @p4)", name, type, state, size, hash);

        public void UpdateRemoteVolume(string name, string state, long size, string hash) =>
            Execute("UPDATE RemoteVolume SET State = @p1, Size = @p2, Hash = @p3 WHERE Name = @p0", name, state, size, hash);

        /// <summary>Forgets a remote volume with its blocks and the version it holds.</summary>
        public void RemoveRemoteVolume(string name, IDbTransaction transaction)
        {
            var id = Scalar("SELECT ID FROM RemoteVolume WHERE Name = @p0", name);
            if (id == null) return;
            Execute("DELETE FROM FilesetEntry WHERE FilesetID IN (SELECT ID FROM Fileset WHERE VolumeID = @p0)", id);
            Execute("DELETE FROM Fileset WHERE VolumeID = @p0", id);
            Execute("DELETE FROM Block WHERE VolumeID = @p0", id);
            Execute("DELETE FROM RemoteVolume WHERE ID = @p0", id);
        }

        public IEnumerable<IRemoteVolume> GetNotVerifiedRemoteVolumes(IDbTransaction transaction) =>
            RemoteVolumes.Where(x => x.State != "Verified");

        /// <summary>The versions, newest first: (ID, time, dlist volume ID).</summary>
        public List<(long ID, DateTime Time, long VolumeID)> Filesets =>
            Query("SELECT ID, Timestamp, VolumeID FROM Fileset ORDER BY Timestamp DESC", r => (r.GetInt64(0), DateTimeOffset.FromUnixTimeSeconds(r.GetInt64(1)).UtcDateTime, r.GetInt64(2)));

        public long AddFileset(DateTime time, long volumeId) =>
            Insert("INSERT INTO Fileset (Timestamp, VolumeID) VALUES (@p0, @p1)", new DateTimeOffset(time).ToUnixTimeSeconds(), volumeId);

        public void AddFilesetEntry(long filesetId, long fileId, DateTime lastModified) =>
            Execute("INSERT INTO FilesetEntry (FilesetID, FileID, Lastmodified) VALUES (@p0, @p1, @p2)", filesetId, fileId, lastModified.ToUniversalTime().Ticks);

        public (long ID, long VolumeID)? FindBlock(string hash, long size) =>
            Query("SELECT Block.ID, VolumeID FROM Block JOIN RemoteVolume ON RemoteVolume.ID = VolumeID WHERE Block.Hash = @p0 AND Block.Size = @p1 AND RemoteVolume.State != 'Deleted'",
                r => ((long, long)?)(r.GetInt64(0), r.GetInt64(1)), hash, size).FirstOrDefault();

        public long AddBlock(string hash, long size, long volumeId) =>
            Insert("INSERT INTO Block (Hash, Size, VolumeID) VALUES (@p0, @p1, @p2)", hash, size, volumeId);

        /// <summary>The blockset of the given blocks, reused when one with the same content exists.</summary>
        public long AddBlockset(long length, string fullHash, IList<long> blockIds)
        {
            if (Scalar("SELECT ID FROM Blockset WHERE FullHash = @p0 AND Length = @p1", fullHash, length) is long existing) return existing;
            var id = Insert("INSERT INTO Blockset (Length, FullHash) VALUES (@p0, @p1)", length, fullHash);
            for (var i = 0; i < blockIds.Count; i++)
                Execute("INSERT INTO BlocksetEntry (BlocksetID, \"Index\", BlockID) VALUES (@p0, @p1, @p2)", id, i, blockIds[i]);
            return id;
        }

        public long AddMetadataset(long blocksetId) =>
            Scalar("SELECT ID FROM Metadataset WHERE BlocksetID = @p0", blocksetId) as long? ?? Insert("INSERT INTO Metadataset (BlocksetID) VALUES (@p0)", blocksetId);

        public long GetOrAddPathPrefix(string prefix) =>
            Scalar("SELECT ID FROM PathPrefix WHERE Prefix = @p0", prefix) as long? ?? Insert("INSERT INTO PathPrefix (Prefix) VALUES (@p0)", prefix);

        public long AddFile(long prefixId, string name, long blocksetId, long metadataId) =>
            Scalar("SELECT ID FROM FileLookup WHERE PrefixID = @p0 AND Path = @p1 AND BlocksetID = @p2 AND MetadataID = @p3", prefixId, name, blocksetId, metadataId) as long?
            ?? Insert("INSERT INTO FileLookup (PrefixID, Path, BlocksetID, MetadataID) VALUES (@p0, @p1, @p2, @p3)", prefixId, name, blocksetId, metadataId);

        public IEnumerable<KeyValuePair<long, string>> PathPrefixes =>
            Query("SELECT ID, Prefix FROM PathPrefix", r => new KeyValuePair<long, string>(r.GetInt64(0), r.GetString(1)));

        public void UpdatePathPrefix(long id, string prefix) => Execute("UPDATE PathPrefix SET Prefix = @p1 WHERE ID = @p0", id, prefix);
        public void DeletePathPrefix(long prefixId) => Execute("DELETE FROM PathPrefix WHERE ID = @p0", prefixId);
        public void DeleteFileLookup(long fileId) => Execute("DELETE FROM FileLookup WHERE ID = @p0", fileId);
        public void DeleteFileSetEntry(long fileId) => Execute("DELETE FROM FilesetEntry WHERE FileID = @p0", fileId);

        public IEnumerable<FileLookup> FileLookups => Query("SELECT ID, PrefixID, Path, BlocksetID, MetadataID FROM FileLookup",
            r => new FileLookup { ID = r.GetInt64(0), PrefixID = r.GetInt64(1), Path = r.GetString(2), BlocksetID = r.GetInt64(3), MetadataID = r.GetInt64(4) });

        private List<(string, long)> BlocksOf(long blocksetId) =>
            Query("SELECT Block.Hash, Block.Size FROM BlocksetEntry JOIN Block ON Block.ID = BlockID WHERE BlocksetID = @p0 ORDER BY \"Index\"", r => (r.GetString(0), r.GetInt64(1)), blocksetId);

        /// <summary>The files and folders of a version.</summary>
        public List<FilesetEntryData> GetFilesetEntries(long filesetId) => Query(@"
SELECT FileLookup.ID, PathPrefix.Prefix || FileLookup.Path, FileLookup.BlocksetID, Blockset.Length, Blockset.FullHash, FilesetEntry.Lastmodified, Metadataset.BlocksetID
FROM FilesetEntry JOIN FileLookup ON FileLookup.ID = FilesetEntry.FileID JOIN PathPrefix ON PathPrefix.ID = FileLookup.PrefixID
LEFT JOIN Blockset ON Blockset.ID = FileLookup.BlocksetID LEFT JOIN Metadataset ON Metadataset.ID = FileLookup.MetadataID
WHERE FilesetEntry.FilesetID = @p0", r => (r.GetInt64(0), r.GetString(1), r.GetInt64(2), r.IsDBNull(3) ? 0 : r.GetInt64(3), r.IsDBNull(4) ? null : r.GetString(4), r.GetInt64(5), r.IsDBNull(6) ? -1 : r.GetInt64(6)), filesetId)
            .Select(x => new FilesetEntryData
            {
                FileID = x.Item1, Path = x.Item2, IsFolder = x.Item3 == FolderBlocksetId, Length = x.Item4, Hash = x.Item5,
                LastModified = new DateTime(x.Item6, DateTimeKind.Utc),
                Blocks = x.Item3 == FolderBlocksetId ? new() : BlocksOf(x.Item3),
                MetadataBlocks = x.Item7 < 0 ? new() : BlocksOf(x.Item7),
            }).ToList();

        /// <summary>A file of a version by prefix and name: its id and the hash and size of its metadata.</summary>
        public (long Id, string MetaHash, long MetaSize)? GetFileInFileset(long filesetId, long prefixId, string name) => Query(@"
SELECT FileLookup.ID, Blockset.FullHash, Blockset.Length FROM FilesetEntry JOIN FileLookup ON FileLookup.ID = FilesetEntry.FileID
LEFT JOIN Metadataset ON Metadataset.ID = FileLookup.MetadataID LEFT JOIN Blockset ON Blockset.ID = Metadataset.BlocksetID
WHERE FilesetEntry.FilesetID = @p0 AND FileLookup.PrefixID = @p1 AND FileLookup.Path = @p2",
            r => ((long, string, long)?)(r.GetInt64(0), r.IsDBNull(1) ? null : r.GetString(1), r.IsDBNull(2) ? 0 : r.GetInt64(2)), filesetId, prefixId, name).FirstOrDefault();

        public string GetFileHash(long fileId) =>
            Scalar("SELECT Blockset.FullHash FROM FileLookup JOIN Blockset ON Blockset.ID = FileLookup.BlocksetID WHERE FileLookup.ID = @p0", fileId) as string;

        public long? FindMetadataset(string hash, long size) =>
            Scalar("SELECT Metadataset.ID FROM Metadataset JOIN Blockset ON Blockset.ID = Metadataset.BlocksetID WHERE Blockset.FullHash = @p0 AND Blockset.Length = @p1", hash, size) as long?;

        /// <summary>The remote volume that holds a block.</summary>
        public string GetBlockVolume(string hash, long size) =>
            Scalar("SELECT RemoteVolume.Name FROM Block JOIN RemoteVolume ON RemoteVolume.ID = VolumeID WHERE Block.Hash = @p0 AND Block.Size = @p1 AND RemoteVolume.State != 'Deleted'", hash, size) as string;

        public void Dispose()
        {
            if (m_owner) m_connection.Dispose();
        }
    }

    public class LocalDeleteDatabase : LocalDatabase, ILocalDeleteDatabase
    {
        public LocalDeleteDatabase(string path, string operation) : base(path, operation, true) { }
    }

    public class LocalListDatabase : LocalDatabase
    {
        public LocalListDatabase(string path) : base(path, "List", true) { }
    }
}

namespace Core
{
    /// <summary>The failure reason an engine error carries, for Utility.GetFailureBackupReason to read back.</summary>
    public static class EngineError
    {
        public static Exception With(Exception ex, FailureBackupReason reason)
        {
            ex.Data[nameof(FailureBackupReason)] = reason;
            return ex;
        }
    }
}
