// Stand-in for the host program: Common.Server types.
namespace Common.Server
{
    /// <summary>Extra facts about an operation sent with a notification.</summary>
    public class NotificationContextData
    {
        public bool? IsImap { get; set; }
        public long? BackupSize { get; set; }
        public long? BlockSize { get; set; }
        public long? RestoreSize { get; set; }
        public Exception Error { get; set; }
    }
}

namespace Common.Server
{
    using Common.Serialization;

    public class ServiceException : Exception
    {
        public ServiceException(string message) : base(message) { }
    }

    public enum ExtraSettingType { Passphrase, ServiceId, URL, ActivationCode }

    /// <summary>The plug-in that the server starts, initializes and cleans up.</summary>
    public interface IServerStartup
    {
        string DynamicId { get; }
        void InitializeServices();
        void InitializeExtensions();
        void InitializeLogs(Dictionary<string, string> options);
        void RunExtensions();
        void CleanUpExtensions();
    }

    public interface IApplicationService
    {
        bool IsMailBackup();
        bool IsPpuTopUpNeeded();
    }

    public interface IBlockSizeService
    {
        string GetBlockSize();
        void ChangeBlockSizeBackups(string blockSize);
        void ChangeBlockSizeBackup(IBackup backup, string blockSize);
        void FixInterruptedChangeBlockSizeBackups(IBackup originalbackup, IBackup interruptedBackup, string blockSize);
        void SetDefaultDblockSize();
    }

    public interface IChangePasswordService
    {
        bool IsChangePasswordProcessOnGoing();
    }

    public interface IServerSettingsService
    {
        void SaveSaltIfNotExists();
        string GetServiceId(string serviceId);
        bool FindConfig(string targetUrl);
        void SaveBlockSize(bool foundConfig);
    }

    /// <summary>
    /// These service interfaces declare no members in this stub, so nothing can be called through
    /// them, unlike the host program's services, which carry its operations.
    /// </summary>
    public interface IBackupService { }
    public interface IBackupDefaultsService { }
    public interface IFileSystemService { }
    public interface ITaskService { }
    public interface ITrialService { }
    public interface INotificationService { }
    public interface IUpdateService { }
    public interface IMailService { }
    public interface IQuotaService { }
    public interface IRecoverService { }
}

namespace Common.Server.ErrorHandling
{
    /// <summary>The server's error handling; nothing of it is called here.</summary>
    internal static class ErrorHandling { }
}
