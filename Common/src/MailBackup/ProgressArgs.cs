/*
 * Immutable event payload carrying a single progress value as a float.
 */
namespace Prisafen.CloudBackup.Common.MailBackup
{
    public struct ProgressArgs
    {
        public ProgressArgs(float progress)
        {
	        Progress = progress;
        }

        public float Progress { get; }
    }
}
