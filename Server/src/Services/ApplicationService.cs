/*
 * Answers the server's questions that depend on the application mode. Most members branch on
 * CloudBackupApp.MailBackup to pick the volume size, storage folder, restore operation type and
 * which settings get encrypted or validated. Account questions such as login state, quota and
 * delete-copy tokens go to the Activator inherited from BaseService. IsPpuTopUpNeeded asks for a
 * pay-per-use link to be generated and then reports whether the stored link is non-empty.
 */
using Prisafen.CloudBackup.Common;
using Prisafen.CloudBackup.Common.Utility;
using System;
using System.IO;
using Server;
using Common.Server;
using Common.Serialization;
using Prisafen.CloudBackup.Common.Activation;

namespace Prisafen.CloudBackup.Server.Services
{
    public class ApplicationService : BaseService, IApplicationService
    {
        /// <summary>
        /// Sizes are kept as text with a unit suffix, and DefaultVolumeSize picks the smaller mail
        /// value when in mail mode.
        /// </summary>
        private const string DEFAULT_VOLUME_SIZE = "16mb";
        private const string MAIL_DEFAULT_VOLUME_SIZE = "4mb";

        private const string TopFolder = "prisafen.pl";
        private const string MailBackupFolder = "Mail Backup";
        private const string CloudBackupFolder = "Cloud Backup";

        public string ServiceRenewUrl { get { return "https://panel.backupvendor.example/backups.html"; } }
        public string ServiceBackupUrl { get { return "https://www.backupvendor.example/backup/"; } }

        public string DynamicId { get { return "ApplicationService"; } }

        /// <summary>
        /// The body is an expression, so the mode flag is read on every get rather than once at
        /// construction.
        /// </summary>
        public string DefaultVolumeSize => CloudBackupApp.MailBackup ? MAIL_DEFAULT_VOLUME_SIZE : DEFAULT_VOLUME_SIZE;
        /// <summary>
        /// The path comes out as "prisafen.pl/Mail Backup" or "prisafen.pl/Cloud Backup".
        /// </summary>
        public string ApplicationFolder => Path.Combine(TopFolder, CloudBackupApp.MailBackup ? MailBackupFolder : CloudBackupFolder);

        public OperationType EvalRestoreOperation() => CloudBackupApp.MailBackup ? OperationType.MailRestore : OperationType.OtherRestore;

        public bool IsLoggedIn(string serviceId, string installationId) => Activator.IsLoggedIn(serviceId, installationId);

        /// <summary>
        /// A single Info call fills both out values, so total and used come from the same returned
        /// object.
        /// </summary>
        public void Quota(string serviceId, string installationId, out decimal total, out decimal used)
        {
            var info = Activator.Info(serviceId, installationId);
            total = info.Quota.Total;
            used = info.Quota.Used;
        }

        public bool ShouldEncryptBackupSettings() => CloudBackupApp.MailBackup;

        public bool ShouldValidateMailSettings() => CloudBackupApp.MailBackup;
        /// <summary>
        /// This is the inverse of ShouldValidateMailSettings, so in either mode exactly one of the
        /// two returns true.
        /// </summary>
        public bool ShouldValidateSourceList() => !CloudBackupApp.MailBackup;
        public bool IsMailBackup() => CloudBackupApp.MailBackup;

        public bool ValidateDeleteCopyToken(string serviceId, string installationId, string oneTimeToken) => Activator.ValidateToken(serviceId, installationId, oneTimeToken, TokenContext.DeleteCopy);

        /// <summary>
        /// Outside a pay-per-use service this returns false without generating a link. Otherwise
        /// GeneratePpuLink runs first, and the stored PpuLink is checked only afterwards.
        /// </summary>
        public bool IsPpuTopUpNeeded()
        {
            if (!ProgramExtender.ExtraServerSettings.IsPpuService)
                return false;

            ProgramExtender.GeneratePpuLink();
            return !string.IsNullOrEmpty(Program.DataConnection.ApplicationSettings.PpuLink);
        }
    }
}
