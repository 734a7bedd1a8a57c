// Stand-in for the host program's backup engine: volumes (zip files, AES-encrypted with a passphrase) and the backend they go to.
using System.Data;
using System.IO.Compression;
using System.Security.Cryptography;
using Common.Core;
using Common.Core.Volumes;
using Common.DynamicLoader;
using Common.Interface;
using Common.Utility;
using Core.Database;
using Newtonsoft.Json;

namespace Core.Volumes
{
    /// <summary>Reads the blocks of a downloaded, decrypted dblock volume; each zip entry is one block named by its hash.</summary>
    public class BlockVolumeReader : IDisposable
    {
        private readonly ZipArchive m_zip;

        /// <summary>
        /// Ignores compressor and options and always reads the whole file into memory as a zip
        /// archive, while the engine loads the compression module that compressor names.
        /// </summary>
        public BlockVolumeReader(string compressor, string filename, IOptions options)
        {
            m_zip = new ZipArchive(new MemoryStream(File.ReadAllBytes(filename)), ZipArchiveMode.Read);
        }

        public static string EntryName(string hash) => hash.Replace('+', '-').Replace('/', '_');

        public IEnumerable<string> Hashes => m_zip.Entries.Select(e => e.Name.Replace('-', '+').Replace('_', '/'));

        public int ReadBlock(string hash, byte[] blockbuffer)
        {
            using var s = m_zip.GetEntry(EntryName(hash))?.Open() ?? throw new InvalidDataException("Block not found in volume: " + hash);
            return Common.Utility.Utility.ForceStreamRead(s, blockbuffer, blockbuffer.Length);
        }

        public void Dispose() => m_zip.Dispose();
    }

    /// <summary>The file list of a version, stored as filelist.json in a dlist volume.</summary>
    public class FilelistEntry
    {
        public string Path { get; set; }
        public bool IsFolder { get; set; }
        public long Size { get; set; }
        public string Hash { get; set; }
        public long Time { get; set; }
        public List<(string Hash, long Size)> Blocks { get; set; } = new();
        public List<(string Hash, long Size)> Metadata { get; set; } = new();

        /// <summary>The list of a version; with a folder given, only the paths below it, with that folder taken off their front.</summary>
        public static byte[] Write(IEnumerable<FilesetEntryData> entries, string folder = null)
        {
            var list = entries.Where(e => folder == null || e.Path.StartsWith(folder + "/") && e.Path.Length > folder.Length + 1).Select(e => new FilelistEntry
            {
                Path = folder == null ? e.Path : e.Path[folder.Length..], IsFolder = e.IsFolder, Size = e.Length, Hash = e.Hash, Time = e.LastModified.Ticks, Blocks = e.Blocks, Metadata = e.MetadataBlocks,
            });
            return Zip(("filelist.json", System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(list))));
        }

        public static List<FilelistEntry> Read(string filename)
        {
            using var zip = ZipFile.OpenRead(filename);
            using var reader = new StreamReader(zip.GetEntry("filelist.json")!.Open());
            return JsonConvert.DeserializeObject<List<FilelistEntry>>(reader.ReadToEnd());
        }

        public static byte[] Zip(params (string Name, byte[] Data)[] entries)
        {
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var (name, data) in entries)
                    using (var s = zip.CreateEntry(name, CompressionLevel.Fastest).Open())
                        s.Write(data);
            return ms.ToArray();
        }
    }
}

namespace Core
{
    /// <summary>Puts, gets, lists and deletes the volumes of one backup; encrypts and decrypts the ones named .aes.</summary>
    public class BackendManager : IDisposable
    {
        private readonly IStreamingBackend m_backend;
        private readonly IOptions m_options;
        private readonly IBackendWriter m_stats;
        private readonly LocalDatabase m_database;

        public BackendManager(string backendurl, IOptions options, IBackendWriter stats, ILocalDatabase database)
        {
            m_backend = (IStreamingBackend)BackendLoader.GetBackend(backendurl, options.RawOptions);
            m_options = options;
            m_stats = stats;
            m_database = database as LocalDatabase;
        }

        public IDbTransaction Transaction { get; set; }

        public IEnumerable<IFileEntry> List()
        {
            try { return m_backend.List().Where(x => !x.IsFolder).ToList(); }
            catch (DirectoryNotFoundException) { return new List<IFileEntry>(); }
        }

        /// <summary>The volumes of this backup's prefix on the remote side.</summary>
        public List<VolumeBase.ParsedVolume> ListVolumes() =>
            List().Select(VolumeBase.ParseFilename).Where(x => x != null && x.Prefix == m_options.Prefix).ToList();

        public void CreateFolder() => m_backend.CreateFolder();

        /// <summary>Uploads a volume; returns its size and hash as stored.</summary>
        public (long Size, string Hash) Put(string remotename, byte[] data)
        {
            if (remotename.EndsWith(".aes"))
            {
                var encrypted = new MemoryStream();
                SharpAESCrypt.SharpAESCrypt.Encrypt(Options.PassphraseOf(m_options), new MemoryStream(data), encrypted);
                data = encrypted.ToArray();
            }
            // Uploads synchronously with one attempt and returns only when it is done, while the
            // engine's BackendManager queues uploads and retries failed transfers.
            m_backend.PutAsync(remotename, new MemoryStream(data), CancellationToken.None).Wait();
            m_stats.FilesUploaded++;
            return (data.Length, Convert.ToBase64String(SHA256.HashData(data)));
        }

        /// <summary>Downloads a volume into a temporary file, decrypted.</summary>
        public TempFile Get(string remotename)
        {
            var raw = new MemoryStream();
            m_backend.Get(remotename, raw);
            m_stats.FilesDownloaded++;
            raw.Position = 0;
            var file = new TempFile();
            using (var output = File.Create(file))
                if (remotename.EndsWith(".aes")) SharpAESCrypt.SharpAESCrypt.Decrypt(Options.PassphraseOf(m_options), raw, output);
                else raw.CopyTo(output);
            return file;
        }

        public void Delete(string remotename, long size, bool synchronous = false)
        {
            m_backend.Delete(remotename);
            m_stats.FilesDeleted++;
            if (m_database?.GetRemoteVolume(remotename) is { } volume)
                m_database.UpdateRemoteVolume(remotename, "Deleted", volume.Size, volume.Hash);
        }

        /// <summary>Every transfer here is done when its call returns.</summary>
        public void WaitForComplete(ILocalDatabase db, IDbTransaction transation) { }

        public void Dispose() => m_backend.Dispose();
    }
}

namespace Core.Operation
{
    public interface IAsyncDownloadedFile
    {
        string Name { get; }
        TempFile TempFile { get; }
    }

    /// <summary>Downloads the given volumes one after another.</summary>
    public class AsyncDownloader : IEnumerable<IAsyncDownloadedFile>
    {
        private readonly IList<IRemoteVolume> m_volumes;
        private readonly BackendManager m_backend;

        public AsyncDownloader(IList<IRemoteVolume> volumes, BackendManager backend) { m_volumes = volumes; m_backend = backend; }

        private class Downloaded : IAsyncDownloadedFile
        {
            public string Name { get; init; }
            public TempFile TempFile { get; init; }
        }

        /// <summary>
        /// Fetches each volume only when enumeration reaches it, with nothing downloaded ahead,
        /// unlike the engine's downloader, which fetches the next volumes in the background.
        /// </summary>
        public IEnumerator<IAsyncDownloadedFile> GetEnumerator() =>
            m_volumes.Select(v => (IAsyncDownloadedFile)new Downloaded { Name = v.Name, TempFile = m_backend.Get(v.Name) }).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class FilelistProcessor
    {
        /// <summary>Compares the remote volumes with those the database knows; a difference is an error carrying its failure reason.</summary>
        public static void VerifyRemoteList(BackendManager backend, IOptions options, LocalDatabase database, IBackendWriter log)
        {
            var remote = backend.ListVolumes().Select(x => x.File.Name).ToHashSet();
            var known = database.RemoteVolumes.Where(x => x.State is "Uploaded" or "Verified").ToList();
            var missing = known.Where(x => !remote.Contains(x.Name)).Select(x => x.Name).ToList();
            var extra = remote.Where(x => database.GetRemoteVolume(x) is not { State: "Uploaded" or "Verified" }).ToList();
            if (known.Count > 0 && remote.Count == 0)
                throw EngineError.With(new UserInformationException($"No remote files were found, but the database lists {known.Count}", "NoRemoteFiles"), FailureBackupReason.NoRemoteFilesFoundForNonEmptyDatabase);
            if (known.Count == 0 && remote.Count > 0)
                throw EngineError.With(new UserInformationException($"The database lists no remote files, but {remote.Count} were found", "DatabaseEmpty"), FailureBackupReason.MissingRemoteFilesInDatabaseReportedAsEmpty);
            if (missing.Count > 0)
                throw EngineError.With(new UserInformationException("Remote files are missing: " + string.Join(", ", missing), "MissingRemoteFiles"), FailureBackupReason.BlocksInBlocklistsWereUsedAndDoNotExist);
            if (extra.Count > 0)
                throw EngineError.With(new UserInformationException("Remote files are not in the database: " + string.Join(", ", extra), "ExtraRemoteFiles"), FailureBackupReason.RemoteFilesFoundWereNotListedInDatabase);
        }
    }
}
