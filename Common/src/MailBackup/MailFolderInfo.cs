/*
 * Pairs a mailbox folder with its message count and its path.
 */
using MailKit;

namespace Prisafen.CloudBackup.Common.MailBackup
{
	public class MailFolderInfo
	{
		public IMailFolder Folder { get; set; }
		public long MessageCount { get; set; }
		public string Path { get; set; }
	}
}
