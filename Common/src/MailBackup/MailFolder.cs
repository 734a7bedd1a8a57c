/*
 * One path level: folder name, parent's full path, and the two joined.
 */
namespace Prisafen.CloudBackup.Common.MailBackup
{
	public class MailFolder
	{
		public string ParentFolderFullName { get; set; }
		public string FullFolderName { get; set; }
		public string FolderName { get; set; }
	}
}
