// Stand-in for the host program: the backend interfaces and the file:// backend, the only protocol here.
using Common.Interface;

namespace Common.Interface
{
    public interface IFileEntry
    {
        string Name { get; }
        bool IsFolder { get; }
    }

    public class FileEntry : IFileEntry
    {
        public string Name { get; set; }
        public bool IsFolder { get; set; }
    }

    public interface IBackend : IDisposable
    {
        string[] DNSName { get; }
        IEnumerable<IFileEntry> List();
        void Get(string remotename, string filename);
        void Delete(string remotename);
        void CreateFolder();
        void Test();
    }

    public interface IStreamingBackend : IBackend
    {
        void Get(string remotename, Stream stream);
        Task PutAsync(string remotename, Stream stream, CancellationToken cancelToken);
    }

    public interface IListableBackend : IBackend
    {
        void DeleteFolder(string remotename);
        void Rename(string oldname, string newname);
    }

    /// <summary>An error whose message is meant for the user.</summary>
    public class UserInformationException : Exception
    {
        public UserInformationException(string message, string helpId = null) : base(message) { HelpID = helpId; }

        public string HelpID { get; }
    }

    public enum TaskControlState { Run, Pause, Stop }

    public enum OperationPhase
    {
        Backup_Begin, Backup_ProcessingFiles, Backup_Complete,
        BackupMail_FetchAllFolders, BackupMail_FetchEmails,
        Restore_Initialize, Restore_CreateLocalDatabase, Restore_List, Restore_PreRestoreVerify, Restore_CreateFileList,
        Restore_ScanForExistingFiles, Restore_ScanForLocalBlocks, Restore_PostRestoreVerify, Restore_ProcessingRemoteBlocks, Restore_Complete,
        ChangeBlockSize_Prepare, ChangeBlockSize_Running, ChangeBlockSize_Complete,
        ChangeEncryptionPassword_Prepare, ChangeEncryptionPassword_Running, ChangeEncryptionPassword_PrepareDatabase, ChangeEncryptionPassword_Complete,
        AutoRepair_Started, AutoRepair_ApplySolution, AutoRepair_Complete,
    }

    /// <summary>Where an operation is: its phase, its progress from 0 to 1 and the files it counted.</summary>
    public interface IOperationProgressUpdater
    {
        OperationPhase Phase { get; }
        float Progress { get; }
        void UpdatePhase(OperationPhase phase);
        void UpdateProgress(float progress);
        void UpdatefileCount(long filecount, long filesize, bool done);
    }

    public interface IBasicResults
    {
        IOperationProgressUpdater OperationProgressUpdater { get; }
        TaskControlState TaskControlRendevouz();
        DateTime EndTime { get; set; }
    }

    public interface IRestoreResults : IBasicResults { }

    public enum FailureBackupReason
    {
        None, Corrupted, DatabaseIsBrokenConsiderPurgeOrRepair, DatabaseFileIsLockedByAnotherProcess, DatabaseReportedAsBrokenByCanary,
        NoRemoteFilesFoundForNonEmptyDatabase, BlocksInBlocklistsWereUsedAndDoNotExist, SqlCommandTimedOut,
        MissingRemoteFilesInDatabaseReportedAsEmpty, RemoteFilesFoundWereNotListedInDatabase
    }

    public interface IListResultFileset
    {
        long Version { get; }
        DateTime Time { get; }
    }

    public interface IListResults
    {
        IEnumerable<IListResultFileset> Filesets { get; }
    }
}

namespace Common.DynamicLoader
{
    public static class BackendLoader
    {
        public static IBackend GetBackend(string url, Dictionary<string, string> options)
        {
            // The query part of the URL is cut off and the options argument is never read, so no
            // backend option reaches the folder backend in this stub, while the host program hands
            // the URL and its options to the backend it creates.
            var uri = new Uri(url.Split('?')[0]);
            // Every scheme but file throws here, so a backup with any other kind of target cannot
            // run against this stub, unlike the host program, which picks among its loaded
            // backends by scheme.
            if (uri.Scheme != "file")
                throw new NotSupportedException("Only file:// backends are available here: " + url);
            return new FileBackend(Uri.UnescapeDataString(uri.AbsolutePath));
        }
    }

    /// <summary>A folder on this machine as backup storage.</summary>
    public class FileBackend : IStreamingBackend, IListableBackend
    {
        private readonly string m_path;

        public FileBackend(string path) { m_path = path; }

        private string Full(string name) => Path.Combine(m_path, name);

        public string[] DNSName => null;

        public IEnumerable<IFileEntry> List() =>
            new DirectoryInfo(m_path).EnumerateFileSystemInfos().Select(x => new FileEntry { Name = x.Name, IsFolder = x is DirectoryInfo }).ToList();

        public void Get(string remotename, string filename) => File.Copy(Full(remotename), filename, true);

        public void Get(string remotename, Stream stream)
        {
            using var f = File.OpenRead(Full(remotename));
            f.CopyTo(stream);
        }

        public async Task PutAsync(string remotename, Stream stream, CancellationToken cancelToken)
        {
            using var f = File.Create(Full(remotename));
            await stream.CopyToAsync(f, cancelToken);
        }

        public void Delete(string remotename) => File.Delete(Full(remotename));
        public void DeleteFolder(string remotename) => Directory.Delete(Full(remotename), true);
        public void Rename(string oldname, string newname) => Directory.Move(Full(oldname), Full(newname));
        public void CreateFolder() => Directory.CreateDirectory(m_path);

        public void Test()
        {
            if (!Directory.Exists(m_path)) throw new DirectoryNotFoundException("Folder not found: " + m_path);
        }

        public void Dispose() { }
    }
}
