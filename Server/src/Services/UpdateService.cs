/*
 * Checks whether an update exists and whether it is mandatory. Before registration, any update
 * found is treated as mandatory. An unauthorized response clears the activation info and reports
 * no update, because appVersion stays null.
 */
using Common.AutoUpdater;
using Common.Server;
using Prisafen.CloudBackup.Common.Activation;

namespace Prisafen.CloudBackup.Server.Services
{
    public class UpdateService : BaseService, IUpdateService
    {
        public bool CheckForUpdate()
        {
            AppVersion appVersion = null;

            // Without a service id there is no remote version info, so "current" is checked with a
            // mandatory update type.
            if (IsBeforeRegistration())
            {
                // We have nothing in settings
                appVersion = new AppVersion
                {
                    Latest = "current",
                    UpdateType = UpdateType.Mandatory
                };
            }
            else
            {
                try
                {
                    appVersion = UpdateHelper.GetAppVersion();
                }
                catch (CloudBackupUnauthorizedException)
                {
                    // Clear activation info
                    ProgramExtender.ExtraServerSettings.Clear();
                }
            }

            if (appVersion != null)
            {
                var info = UpdaterManager.CheckForUpdate(ReleaseType.Release, appVersion.Latest);

                if (info == null)
                {
                    return false;
                }

                // The update info is stored even when the update is not mandatory; in that case
                // false is returned.
                global::Server.Program.DataConnection.ApplicationSettings.UpdatedVersion = info;

                return appVersion.UpdateType == UpdateType.Mandatory;
            }

            return false;
        }

        private static bool IsBeforeRegistration()
        {
            return string.IsNullOrEmpty(global::Server.Program.DataConnection.ApplicationSettings.ServiceId);
        }
    }
}
