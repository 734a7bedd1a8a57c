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
