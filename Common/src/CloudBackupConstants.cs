/*
 * Fixed service addresses plus the wildcard certificate name, built at type initialization from
 * the backend domain that CloudBackupApp reads.
 */
namespace Prisafen.CloudBackup.Common
{
	public static class CloudBackupConstants
	{
		public static string CloudBackupCertificateCn = "*." + CloudBackupApp.CloudBackupAppBackendDomain;
		
		public const string ServiceRenewUrl = @"https://panel.prisafen.pl/pk-twoje-backupy.html";
		
		public const string ServiceBackupUrl = @"https://www.prisafen.pl/backup/";
	}
}
