// Stand-in for the host program's backup engine: options and results.
using System.Globalization;
using Common.Core;
using Common.Interface;
using Common.Utility;

namespace Core
{
    public class Options : IOptions
    {
        public static string DefaultVolumeSize => "50mb";

        public Options(Dictionary<string, string> options) { RawOptions = options; }

        public Dictionary<string, string> RawOptions { get; }

        private string Get(string name) => RawOptions.TryGetValue(name, out var v) ? v : null;
        private bool Flag(string name) => Utility.ParseBool(Get(name), false);

        /// <summary>A size like "4mb", "100kb" or a number of bytes.</summary>
        public static long ParseSize(string value)
        {
            var v = value.Trim().ToLowerInvariant();
            foreach (var (unit, factor) in new[] { ("tb", 1L << 40), ("gb", 1L << 30), ("mb", 1L << 20), ("kb", 1L << 10), ("b", 1L) })
                if (v.EndsWith(unit)) return (long)(double.Parse(v[..^unit.Length], CultureInfo.InvariantCulture) * factor);
            return long.Parse(v, CultureInfo.InvariantCulture);
        }

        public string Dbpath => Get("dbpath");
        public string BackupName => Get("backup-name");
        public string Prefix => Get("prefix") ?? "backup";
        public string Passphrase => PassphraseOf(this);

        /// <summary>The passphrase volumes are encrypted with, or null without encryption.</summary>
        public static string PassphraseOf(IOptions options) =>
            Utility.ParseBool(options.RawOptions.GetValueOrDefault("no-encryption"), false) || string.IsNullOrEmpty(options.RawOptions.GetValueOrDefault("passphrase"))
                ? null : options.RawOptions["passphrase"];
        public long VolumeSize => ParseSize(Get("dblock-size") ?? DefaultVolumeSize);
        public int Blocksize => (int)ParseSize(Get("blocksize") ?? "100kb");
        public string BlockHashAlgorithm => Get("block-hash-algorithm") ?? "SHA256";
        public string FileHashAlgorithm => Get("file-hash-algorithm") ?? "SHA256";
        public FailureBackupReason FailureBackupReason => Enum.TryParse<FailureBackupReason>(Get("failure-reason"), out var r) ? r : FailureBackupReason.None;
        public bool NoLocalDb => Flag("no-local-db");
        public bool NoBackendverification => Flag("no-backend-verification");
        public bool NoLocalBlocks => !RawOptions.ContainsKey("no-local-blocks") || Flag("no-local-blocks");
        public string Restorepath => Get("restore-path");
        public bool PatchWithLocalBlocks => Flag("patch-with-local-blocks");
        public bool FullBlockVerification => Flag("full-block-verification");
        public bool Dryrun => Flag("dry-run");
        public bool UnittestMode => Flag("unittest-mode");
        public bool SkipMetadata => Flag("skip-metadata");
        public bool Overwrite => Flag("overwrite");

        /// <summary>The restore time: the "time" option as written by the engine or as an interval, else now.</summary>
        public DateTime Time
        {
            get
            {
                var t = Get("time");
                if (string.IsNullOrEmpty(t)) return DateTime.UtcNow;
                try { return t.DeserializeDateTime(); }
                catch (FormatException) { return Timeparser.ParseTimeInterval(t, DateTime.UtcNow).ToUniversalTime(); }
            }
        }

        public long[] Version => string.IsNullOrEmpty(Get("version")) ? null
            : Get("version").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => long.Parse(x.Trim(), CultureInfo.InvariantCulture)).ToArray();

        /// <summary>
        /// Always gives CompressionHint.Default in this stub, whatever the file name, while the
        /// engine's Options picks the hint from the file's extension.
        /// </summary>
        public CompressionHint GetCompressionHintFromFilename(string filename) => CompressionHint.Default;
    }

    public class OperationProgressUpdater : IOperationProgressUpdater
    {
        public OperationPhase Phase { get; private set; }
        public float Progress { get; private set; }
        public long FileCount { get; private set; }
        public long FileSize { get; private set; }
        public void UpdatePhase(OperationPhase phase) { Phase = phase; Progress = 0; }
        public void UpdateProgress(float progress) => Progress = progress;
        public void UpdatefileCount(long filecount, long filesize, bool done) { FileCount = filecount; FileSize = filesize; }
    }

    public class BackendWriter : IBackendWriter
    {
        public long FilesUploaded { get; set; }
        public long FilesDownloaded { get; set; }
        public long FilesDeleted { get; set; }
    }

    /// <summary>Results of every operation: progress, the stop request and the remote files touched.</summary>
    public class BasicResults : IBasicResults, ITaskReader
    {
        public BasicResults(CancellationToken stop = default) { Stop = stop; }

        public CancellationToken Stop { get; }
        public IOperationProgressUpdater OperationProgressUpdater { get; } = new OperationProgressUpdater();
        public IBackendWriter BackendWriter { get; } = new BackendWriter();
        public DateTime EndTime { get; set; }
        public object Database { get; private set; }
        public TaskControlState TaskControlRendevouz() => Stop.IsCancellationRequested ? TaskControlState.Stop : TaskControlState.Run;
        public Task<bool> ProgressAsync => Task.FromResult(!Stop.IsCancellationRequested);
        public ITaskReader TaskReader => this;
        public void SetDatabase(object db) => Database = db;
    }

    public class ListResults : BasicResults, IListResults
    {
        public IEnumerable<IListResultFileset> Filesets { get; set; } = new List<IListResultFileset>();
    }

    public class ListResultFileset : IListResultFileset
    {
        public long Version { get; set; }
        public DateTime Time { get; set; }
    }

    public class BackupResults : BasicResults
    {
        public BackupResults(CancellationToken stop = default) : base(stop) { }
        public long AddedFiles { get; set; }
        public long ModifiedFiles { get; set; }
        public long UnchangedFiles { get; set; }
    }

    public class RestoreResults : BasicResults, IRestoreResults
    {
        public long RestoredFiles { get; set; }
    }

    public class RepairResults : BasicResults { }
    public class RemoveRemoteBackupsResults : BasicResults { }
    public class PurgeBrokenFilesResults : BasicResults { }

    public class CompactResults : BasicResults
    {
        public CompactResults(IBasicResults parent) { }
        public long DeletedVolumes { get; set; }
    }

    public class RecreateDatabaseResults : BasicResults
    {
        public RecreateDatabaseResults(IBasicResults parent) { }
    }

    public class AbortionCleanupResults : BasicResults, IAbortionCleanupResults { }
    public class ChangeBlockSizeResults : BasicResults, IChangeBlockSizeResults { }

    public class ChangePasswordResults : BasicResults, IChangePasswordResults
    {
        public long ChangedFiles { get; set; }
    }

    public class AutoRepairResults : BasicResults, IAutoRepairResults
    {
        public AutoRepairResults(CancellationToken stop) : base(stop) { }
        public bool Complete { get; set; }
        public object BackupResults { get; } = new BackupResults();
        public object PurgeBrokenFilesResults { get; } = new PurgeBrokenFilesResults();
    }

    public class MailBackupResults : BackupResults, IMailBackupResults
    {
        public MailBackupResults(CancellationToken stop) : base(stop) { }
        public long ChangedMessages { get; set; }
        public long AddedMessages { get; set; }
    }

    public class MailRestoreResults : RestoreResults, IMailRestoreResult
    {
        public object RecreateDatabaseResults { get; set; }
        public long MailMessagesToRestore { get; set; }
        public long RestoredMailMessages { get; set; }
        public long MailFoldersToRestore { get; set; }
        public long RestoredMailFolders { get; set; }
    }
}
