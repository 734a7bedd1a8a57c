// Stand-in for the host program's backup engine: helpers the engine and its plug-ins share.
using System.Security.Cryptography;
using System.Text;
using Common.Interface;

namespace Common.Utility
{
    public static class HashAlgorithmHelper
    {
        public static HashAlgorithm Create(string name) => name?.ToUpperInvariant() switch
        {
            "SHA256" => SHA256.Create(), "SHA1" => SHA1.Create(), "SHA384" => SHA384.Create(), "SHA512" => SHA512.Create(), "MD5" => MD5.Create(), _ => null,
        };
    }

    /// <summary>A temporary file, deleted when disposed.</summary>
    public class TempFile : IDisposable
    {
        public TempFile() : this(Path.GetTempFileName()) { }
        public TempFile(string path) { Name = path; }
        public string Name { get; }
        public static implicit operator string(TempFile file) => file.Name;
        public void Dispose()
        {
            if (File.Exists(Name)) File.Delete(Name);
        }
    }

    /// <summary>Paths that match: with no path given, every path; else a path equal to one or inside one given folder.</summary>
    public class FilterExpression : IFilter
    {
        private readonly string[] m_paths;

        /// <summary>
        /// This stub ignores the include argument, so every filter acts as an include list. In the
        /// engine's FilterExpression, include set to false makes a filter that excludes the paths
        /// it matches.
        /// </summary>
        public FilterExpression(IEnumerable<string> filter, bool include) { m_paths = filter?.Where(x => !string.IsNullOrEmpty(x)).ToArray() ?? Array.Empty<string>(); }

        public string Expression => string.Join(Path.PathSeparator, m_paths);

        /// <summary>
        /// Here a path matches only by being equal to a given path or lying under it as a folder.
        /// The engine's filter expressions also take wildcard and regular-expression patterns.
        /// </summary>
        public bool Matches(string path) => m_paths.Length == 0 || m_paths.Any(p => path == p || path.StartsWith(p.EndsWith('/') ? p : p + "/", StringComparison.Ordinal));

        /// <summary>Whether a path passes a filter; no filter lets every path pass.</summary>
        public static bool Matches(IFilter filter, string path) => filter switch
        {
            null => true,
            FilterExpression f => f.Matches(path),
            JoinedFilterExpression j => Matches(j.First, path) && Matches(j.Second, path),
            _ => string.IsNullOrEmpty(filter.Expression) || new FilterExpression(filter.Expression.Split(Path.PathSeparator), true).Matches(path),
        };
    }

    public class JoinedFilterExpression : IFilter
    {
        public IFilter First { get; init; }
        public IFilter Second { get; init; }
        public string Expression => First.Expression + Path.PathSeparator + Second.Expression;
        public static IFilter Join(IFilter first, IFilter second) => first == null ? second : second == null ? first : new JoinedFilterExpression { First = first, Second = second };
    }

    public static class OptionsHelper
    {
        private static readonly string[] Kept = { "blocksize", "block-hash-algorithm", "file-hash-algorithm" };

        /// <summary>Takes the block size and hash algorithms the database was made with, where the options name none.</summary>
        public static void UpdateOptionsFromDb(global::Core.Database.LocalDatabase db, Common.Core.IOptions options, System.Data.IDbTransaction transaction = null)
        {
            var stored = db.GetDbOptions(transaction);
            foreach (var key in Kept)
                if (!options.RawOptions.ContainsKey(key) && stored.TryGetValue(key, out var v))
                    options.RawOptions[key] = v;
        }

        /// <summary>Refuses options that differ from those the database was made with; a new database takes them.</summary>
        public static void VerifyParameters(global::Core.Database.LocalDatabase db, Common.Core.IOptions options, System.Data.IDbTransaction transaction = null)
        {
            var stored = db.GetDbOptions(transaction);
            var current = new Dictionary<string, string>
            {
                ["blocksize"] = options.Blocksize.ToString(), ["block-hash-algorithm"] = options.BlockHashAlgorithm, ["file-hash-algorithm"] = options.FileHashAlgorithm,
            };
            foreach (var x in current)
                if (stored.TryGetValue(x.Key, out var v) && v != x.Value && global::Core.Options.ParseSize(v).ToString() != x.Value)
                    throw new UserInformationException($"The option {x.Key} was {v} and can't change to {x.Value}", "OptionChanged");
            var passphrase = global::Core.Options.PassphraseOf(options);
            if (!stored.TryGetValue("passphrase-salt", out var salt))
            {
                var bytes = RandomNumberGenerator.GetBytes(32);
                salt = "v1:" + Utility.ByteArrayAsHexString(bytes);
            }
            var hash = passphrase == null ? "no-encryption" : Utility.ByteArrayAsHexString(Utility.RepeatedHashWithSalt(passphrase, salt, 1200));
            if (stored.TryGetValue("passphrase", out var storedHash) && storedHash != hash)
                throw new UserInformationException("The passphrase differs from the one the backup was made with", "PassphraseChanged");
            foreach (var x in current) stored[x.Key] = x.Value;
            stored["passphrase-salt"] = salt;
            stored["passphrase"] = hash;
            db.SetDbOptions(stored, transaction);
        }
    }

    public static partial class Utility
    {
        /// <summary>The failure reason an engine error (or one inside it) carries; None for other errors.</summary>
        public static FailureBackupReason GetFailureBackupReason(Exception ex)
        {
            for (var e = ex; e != null; e = e.InnerException)
                if (e.Data[nameof(FailureBackupReason)] is FailureBackupReason reason) return reason;
            return FailureBackupReason.None;
        }

        public static string ByteArrayAsHexString(byte[] data) => Convert.ToHexString(data).ToLowerInvariant();

        public static byte[] RepeatedHashWithSalt(string data, string salt, int repeats)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(salt + data));
            for (var i = 1; i < repeats; i++) hash = SHA256.HashData(hash);
            return hash;
        }

        public static bool IsRetiredException(this Exception ex) => ex is CoCoL.RetiredException || ex.InnerException?.IsRetiredException() == true;
    }
}

namespace Common.Strings
{
    public static class Common
    {
        public static string InvalidHashAlgorithm(string name) => $"The hash algorithm {name} is not supported";
        public static string InvalidCryptoSystem(string name) => $"The hash algorithm {name} can't be reused";
    }
}

namespace Common.Logging
{
    /// <summary>Logs how long the work inside it took.</summary>
    public class Timer : IDisposable
    {
        private readonly string m_tag, m_id, m_operation;
        private readonly System.Diagnostics.Stopwatch m_watch = System.Diagnostics.Stopwatch.StartNew();

        public Timer(string logtag, string id, string operation) { m_tag = logtag; m_id = id; m_operation = operation; }

        public void Dispose() => Log.WriteVerboseMessage(m_tag, m_id, "{0} took {1}", m_operation, m_watch.Elapsed);
    }
}

namespace Common.IO
{
    public interface ISystemIO
    {
        bool FileExists(string path);
        Stream FileCreate(string path);
        Stream FileOpenWrite(string path);
        Stream FileOpenRead(string path);
        long FileLength(string path);
        FileAttributes GetFileAttributes(string path);
        void SetFileAttributes(string path, FileAttributes attributes);
        string PathGetDirectoryName(string path);
        string PathGetExtension(string path);
        string PathChangeExtension(string path, string extension);
        bool DirectoryExists(string path);
        void DirectoryCreate(string path);
    }

    public class SystemIO : ISystemIO
    {
        public static ISystemIO IO_OS { get; } = new SystemIO();
        public bool FileExists(string path) => File.Exists(path);
        public Stream FileCreate(string path) => File.Create(path);
        public Stream FileOpenWrite(string path) => File.OpenWrite(path);
        public Stream FileOpenRead(string path) => File.OpenRead(path);
        public long FileLength(string path) => new FileInfo(path).Length;
        public FileAttributes GetFileAttributes(string path) => File.GetAttributes(path);
        public void SetFileAttributes(string path, FileAttributes attributes) => File.SetAttributes(path, attributes);
        public string PathGetDirectoryName(string path) => Path.GetDirectoryName(path);
        public string PathGetExtension(string path) => Path.GetExtension(path);
        public string PathChangeExtension(string path, string extension) => Path.ChangeExtension(path, extension);
        public bool DirectoryExists(string path) => Directory.Exists(path);
        public void DirectoryCreate(string path) => Directory.CreateDirectory(path);
    }

    public static class Util
    {
        public static string DirectorySeparatorString => Path.DirectorySeparatorChar.ToString();
        public static string AltDirectorySeparatorString => Path.AltDirectorySeparatorChar.ToString();
        public static string GuessDirSeparator(string path) => path.Contains('\\') && !path.Contains('/') ? "\\" : "/";
        public static string AppendDirSeparator(string path, string separator) => path.EndsWith(separator) ? path : path + separator;
    }
}
