// Stand-in for the host program's backup engine: the contracts of operation handlers, options and results.
using System.Globalization;
using Common.Interface;
using Common.Utility;

namespace Common.Core
{
    public enum CompressionHint { Default, Compressible, Noncompressible }

    /// <summary>Options of an operation, read from its raw options.</summary>
    public interface IOptions
    {
        Dictionary<string, string> RawOptions { get; }
        string Dbpath { get; }
        string BackupName { get; }
        string Prefix { get; }
        FailureBackupReason FailureBackupReason { get; }
        bool NoLocalDb { get; }
        DateTime Time { get; }
        long[] Version { get; }
        int Blocksize { get; }
        string BlockHashAlgorithm { get; }
        string FileHashAlgorithm { get; }
        bool NoBackendverification { get; }
        bool NoLocalBlocks { get; }
        string Restorepath { get; }
        bool PatchWithLocalBlocks { get; }
        bool FullBlockVerification { get; }
        bool Dryrun { get; }
        bool UnittestMode { get; }
        bool SkipMetadata { get; }
        bool Overwrite { get; }
        CompressionHint GetCompressionHintFromFilename(string filename);
    }

    /// <summary>What an operation reports on the remote files it touches.</summary>
    public interface IBackendWriter
    {
        long FilesUploaded { get; set; }
        long FilesDownloaded { get; set; }
        long FilesDeleted { get; set; }
    }

    public interface ITaskReader
    {
        /// <summary>False once the operation is asked to stop.</summary>
        Task<bool> ProgressAsync { get; }
    }

    public interface IAbortionCleanupResults : IBasicResults
    {
        void SetDatabase(object db);
        IBackendWriter BackendWriter { get; }
    }

    public interface IChangeBlockSizeResults : IBasicResults
    {
        void SetDatabase(object db);
    }

    public interface IChangePasswordResults : IBasicResults
    {
        void SetDatabase(object db);
        long ChangedFiles { get; set; }
    }

    public interface IAutoRepairResults : IBasicResults
    {
        bool Complete { get; set; }
        object BackupResults { get; }
        object PurgeBrokenFilesResults { get; }
    }

    public interface IMailBackupResults : IBasicResults
    {
        ITaskReader TaskReader { get; }
        long ChangedMessages { get; set; }
        long AddedMessages { get; set; }
        IBackendWriter BackendWriter { get; }
    }

    public interface IMailRestoreResult : IRestoreResults
    {
        object RecreateDatabaseResults { get; set; }
        IBackendWriter BackendWriter { get; }
        long MailMessagesToRestore { get; set; }
        long RestoredMailMessages { get; set; }
        long MailFoldersToRestore { get; set; }
        long RestoredMailFolders { get; set; }
    }

    public interface IAbortionCleanupHandler
    {
        void Initialize(IAbortionCleanupResults result);
        void Run();
    }

    public interface IChangeBlockSizeHandler
    {
        void Initialize(IChangeBlockSizeResults result, CancellationTokenSource abortTokenSource);
        void Run(IOptions newOptions);
    }

    public interface IChangePasswordHandler
    {
        void Initialize(IChangePasswordResults result);
        void Run();
    }

    public interface IMailRestoreHandler
    {
        void Initialize(IMailRestoreResult result);
        void Run(string[] paths, IFilter filter = null);
    }

    public interface IMailBackupHandler
    {
        void Initialize(IMailBackupResults result);
        void Run();
    }

    public interface IAutoRepairHandler
    {
        void Initialize(IAutoRepairResults result);
        void Run(string[] sources, IFilter filter);
    }

    /// <summary>The plug-in's factory of the operations the engine runs through it.</summary>
    public interface IHandlerCreator
    {
        IAbortionCleanupHandler CreateAbortionCleanupHandler(string backendUrl, IOptions options);
        IChangeBlockSizeHandler CreateChangeBlockSizeHandler(string backendUrl, IOptions options);
        IChangePasswordHandler CreateChangePasswordHandler(string backendUrl, IOptions options);
        IMailRestoreHandler CreateMailRestoreHandler(string backupUrl, IOptions options);
        IMailBackupHandler CreateMailBackupHandler(string backupUrl, IOptions options, CancellationTokenSource abortTokenSource);
        IAutoRepairHandler CreateAutoRepairHandler(string backupUrl, IOptions options, CancellationTokenSource abortTokenSource);
    }

    /// <summary>Base of the plug-in's operation handlers.</summary>
    public class Handler
    {
        public Handler(string operationName, string backendUrl, IOptions options)
        {
            OperationName = operationName;
        }

        public string OperationName { get; }
    }
}

namespace Common.Core.Database { internal static class Namespace { } }

namespace Common.Core.Volumes
{
    using System.Text.RegularExpressions;

    public class VolumeBase
    {
        /// <summary>
        /// This stub recognizes only volume names ending in .zip, optionally followed by .aes. The
        /// engine's own parser also accepts the names that its other compression and encryption
        /// modules produce.
        /// </summary>
        private static readonly Regex s_name = new(@"^(?<prefix>[A-Za-z0-9]+)-(?<id>[^.]+)\.(?<type>dblock|dindex|dlist)\.zip(\.aes)?$");

        public class ParsedVolume
        {
            public string Prefix { get; init; }
            public string Type { get; init; }
            public bool Encrypted { get; init; }
            public IFileEntry File { get; init; }

            /// <summary>The time of a dlist, from its name.</summary>
            public DateTime Time { get; init; }
        }

        /// <summary>The parts of a volume's name, or null for a name that isn't a volume's.</summary>
        public static ParsedVolume ParseFilename(IFileEntry file)
        {
            var m = s_name.Match(file.Name);
            if (!m.Success) return null;
            var type = m.Groups["type"].Value;
            return new ParsedVolume
            {
                Prefix = m.Groups["prefix"].Value, Type = type, Encrypted = file.Name.EndsWith(".aes"), File = file,
                Time = type == "dlist" ? Utility.Utility.DeserializeDateTime(m.Groups["id"].Value) : default,
            };
        }

        public static string BlockVolumeName(string prefix, bool encrypted) => $"{prefix}-b{Guid.NewGuid():N}.dblock.zip{(encrypted ? ".aes" : "")}";

        public static string FilelistName(string prefix, DateTime time, bool encrypted) => $"{prefix}-{Utility.Utility.SerializeDateTime(time)}.dlist.zip{(encrypted ? ".aes" : "")}";
    }
}
