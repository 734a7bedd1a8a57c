// Stand-in for the host program's backup engine: its channels (CoCoL) and the backup pipeline's stages and data.
using System.Reflection;
using System.Security.Cryptography;
using CoCoL;
using Common.Core;
using Core.Database;

namespace CoCoL
{
    /// <summary>Thrown by a read from a channel whose writer is done and which holds nothing more.</summary>
    public class RetiredException : Exception
    {
        public RetiredException() : base("The channel is retired") { }
    }

    public interface IReadChannel<T>
    {
        Task<T> ReadAsync();
    }

    public interface IWriteChannel<T>
    {
        Task WriteAsync(T value);
        void Retire();
    }

    public class Channel<T> : IReadChannel<T>, IWriteChannel<T>
    {
        /// <summary>
        /// This stub buffers up to 16 values, so a write returns before any reader takes it; a
        /// CoCoL channel made without a buffer size is unbuffered, and a write there waits for a
        /// reader.
        /// </summary>
        private readonly System.Threading.Channels.Channel<T> m_channel = System.Threading.Channels.Channel.CreateBounded<T>(16);

        public async Task<T> ReadAsync()
        {
            try { return await m_channel.Reader.ReadAsync(); }
            catch (System.Threading.Channels.ChannelClosedException) { throw new RetiredException(); }
        }

        public async Task WriteAsync(T value) => await m_channel.Writer.WriteAsync(value);

        public void Retire() => m_channel.Writer.TryComplete();
    }

    public static class AutomationExtensions
    {
        /// <summary>Runs a stage; when it ends, the channels it writes are retired, so the stages reading them end too.</summary>
        public static Task RunTask<T>(T channels, Func<T, Task> method, bool catchRetiredExceptions = true) => Task.Run(async () =>
        {
            try { await method(channels); }
            catch (RetiredException) when (catchRetiredExceptions) { }
            finally
            {
                foreach (var p in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    if (p.GetValue(channels) is { } value && value.GetType().GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IWriteChannel<>)))
                        value.GetType().GetMethod(nameof(IWriteChannel<object>.Retire))!.Invoke(value, null);
            }
        });
    }
}

namespace Core.Operation.Backup
{
    public class ChannelMarkerWrapper<T>
    {
        private readonly Channel<T> m_channel = new();
        public IReadChannel<T> ForRead => m_channel;
        public IWriteChannel<T> ForWrite => m_channel;
    }

    /// <summary>The channels of the running backup; Reset makes new ones for the next run.</summary>
    public static class Channels
    {
        public static ChannelMarkerWrapper<MailEntry> SourceMails { get; private set; } = new();
        public static ChannelMarkerWrapper<MailEntry> AcceptedChangedMail { get; private set; } = new();
        public static ChannelMarkerWrapper<DataBlock> StreamBlock { get; private set; } = new();

        public static void Reset()
        {
            SourceMails = new();
            AcceptedChangedMail = new();
            StreamBlock = new();
        }
    }

    public interface IMetahash
    {
        string FileHash { get; }
        byte[] Blob { get; }
    }

    public class Metahash : IMetahash
    {
        public Metahash(byte[] blob)
        {
            Blob = blob;
            FileHash = Convert.ToBase64String(SHA256.HashData(blob));
        }

        public string FileHash { get; }
        public byte[] Blob { get; }
    }

    /// <summary>A mail folder or message on its way through the backup.</summary>
    public class MailEntry
    {
        public string Path { get; set; }
        public bool IsDirectory { get; set; }
        public string UniqueId { get; set; }
        public DateTime LastWrite { get; set; }
        public byte[] Data { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public long DbId { get; set; } = -1;
        public bool MetadataChanged { get; set; }
        public IMetahash MetaHashAndSize { get; set; }
        public long PathPrefixId { get; set; }
        public string FileName { get; set; }
    }

    /// <summary>Data to store, with the blockset it becomes once stored.</summary>
    public class DataBlock
    {
        public byte[] Data { get; init; }
        public bool IsMetadata { get; init; }
        public TaskCompletionSource<(long BlocksetId, long Length, string Hash)> Stored { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public class StreamProcessResult
    {
        public long Streamlength { get; init; }
        public string Streamhash { get; init; }
        public long Blocksetid { get; init; }
    }

    public static class StreamBlock
    {
        /// <summary>Sends a stream's data to be stored and waits for its blockset.</summary>
        public static async Task<StreamProcessResult> ProcessStream(IWriteChannel<DataBlock> channel, string path, Stream stream, bool isMetadata, CompressionHint hint)
        {
            var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            var block = new DataBlock { Data = ms.ToArray(), IsMetadata = isMetadata };
            await channel.WriteAsync(block);
            var (id, length, hash) = await block.Stored.Task;
            return new StreamProcessResult { Blocksetid = id, Streamlength = length, Streamhash = hash };
        }
    }

    public static class MetadataPreProcess
    {
        public static async Task<Tuple<bool, long>> AddMetadataToOutputAsync(string path, IMetahash meta, BackupDatabase database, IWriteChannel<DataBlock> streamblockchannel)
        {
            var stored = await StreamBlock.ProcessStream(streamblockchannel, path, new MemoryStream(meta.Blob), true, CompressionHint.Default);
            return Tuple.Create(true, await database.AddMetadatasetAsync(stored.Blocksetid));
        }
    }

    /// <summary>The last stage: stores what reaches the block channel.</summary>
    public static class DataBlockProcessor
    {
        public static Task Run(Operation.BlockStore store) => AutomationExtensions.RunTask(new { Input = Channels.StreamBlock.ForRead }, async self =>
        {
            while (true)
            {
                var block = await self.Input.ReadAsync();
                try { block.Stored.SetResult(store.AddStream(new MemoryStream(block.Data))); }
                catch (Exception ex) { block.Stored.SetException(ex); }
            }
        });
    }

    public class BackupStatsCollector
    {
        public long OpenedFiles, AddedFiles, ModifiedFiles, Size;
        public Task AddOpenedFile(long size) { Interlocked.Increment(ref OpenedFiles); Interlocked.Add(ref Size, size); return Task.CompletedTask; }
        public Task AddAddedFile(long size) { Interlocked.Increment(ref AddedFiles); return Task.CompletedTask; }
        public Task AddModifiedFile(long size) { Interlocked.Increment(ref ModifiedFiles); return Task.CompletedTask; }
    }

    /// <summary>The local database as the backup's stages use it; it also collects the files of the new version.</summary>
    public class BackupDatabase
    {
        private readonly LocalDatabase m_db;
        private readonly long m_previousFileset;

        public BackupDatabase(LocalDatabase db)
        {
            m_db = db;
            m_previousFileset = db.Filesets.Select(x => x.ID).DefaultIfEmpty(-1).First();
        }

        public List<(long FileId, DateTime LastModified)> Files { get; } = new();

        private Task<T> Locked<T>(Func<T> work) { lock (m_db) return Task.FromResult(work()); }

        public Task<long> GetOrAddPathPrefixAsync(string prefix) => Locked(() => m_db.GetOrAddPathPrefix(prefix));

        public Task<long> AddMetadatasetAsync(long blocksetId) => Locked(() => m_db.AddMetadataset(blocksetId));

        /// <summary>The entry of this path in the previous version: its id and metadata hash and size.</summary>
        public Task<(long Id, string MetaHash, long MetaSize)?> GetPreviousEntryAsync(long prefixId, string name) => Locked(() => m_db.GetFileInFileset(m_previousFileset, prefixId, name));

        public Task<string> GetFileHashAsync(long fileid) => Locked(() => m_db.GetFileHash(fileid));

        public Task<Tuple<bool, long>> GetMetadataIDAsync(string hash, long size) => Locked(() => m_db.FindMetadataset(hash, size) is long id ? Tuple.Create(true, id) : Tuple.Create(false, -1L));

        public Task AddFileAsync(long pathprefixid, string filename, DateTime lastmodified, long blocksetid, long metadataid) =>
            Locked(() => { Files.Add((m_db.AddFile(pathprefixid, filename, blocksetid, metadataid), lastmodified)); return 0; });

        public Task AddUnmodifiedAsync(long fileid, DateTime lastModified) => Locked(() => { Files.Add((fileid, lastModified)); return 0; });
    }
}
