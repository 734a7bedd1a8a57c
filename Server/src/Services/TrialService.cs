/*
 * Activates a trial service for this installation. It follows the same sequence as the settings
 * service's Activate (salt, activation, remote config search, then settings and block size), and
 * in addition stores the service id and marks the service as a trial.
 */
using System;
using Common.Server;
using Common.Utility;
using Prisafen.CloudBackup.Common.Activation;
using Prisafen.CloudBackup.Common.Utility;

namespace Prisafen.CloudBackup.Server.Services
{
    public class TrialService : BaseService, ITrialService
    {
        public bool ActivateTrial()
        {
            // This check sits outside the try, so its ServiceException is not rewrapped.
            if (!string.IsNullOrWhiteSpace(global::Server.Program.DataConnection.ApplicationSettings.ServiceId))
            {
                throw new ServiceException("Service already activated");
            }

            try
            {
                // Generated for the installation id; a null result is turned into a
                // ServiceException.
                var trialInfo = TrialServiceGenerator.GenerateTrialInfo(global::Server.Program.InstallationId);

                if (trialInfo == null)
                {
                    throw new ServiceException("Unable to generate trial info.");
                }

                global::Server.Program.ServiceProvider.ServerSettingsService.SaveSaltIfNotExists();

                // The trial service id is cut at its first dot before use.
                var serviceId =
                    global::Server.Program.ServiceProvider.ServerSettingsService.GetServiceId(trialInfo.ServiceId);

                var activationResponse = Activator.Activate(trialInfo.ActivationCode, serviceId,
                    global::Server.Program.InstallationId, global::Server.Program.DataConnection.ApplicationSettings.PasswordSalt);

                if (!activationResponse.Valid)
                {
                    throw new ServiceException("Unable to activate application");
                }

                var foundConfig =
                    global::Server.Program.ServiceProvider.ServerSettingsService.FindConfig(activationResponse.TargetUrl);

                ProgramExtender.ExtraServerSettings.ActivationVerified = true;
                global::Server.Program.DataConnection.ApplicationSettings.TargetUrl = activationResponse.TargetUrl;
                ProgramExtender.ExtraServerSettings.FoundConfigs = foundConfig;

                // Stored only after activation has succeeded and the config search has returned.
                global::Server.Program.DataConnection.ApplicationSettings.ServiceId = serviceId;

                ProgramExtender.ExtraServerSettings.IsTrial = true;

                global::Server.Program.ServiceProvider.ServerSettingsService.SaveBlockSize(foundConfig);

                return foundConfig;
            }
            catch (TrialAlreadyUsedException)
            {
                throw new ServiceException("Trial already used.");
            }
            catch (Exception exp)
            {
                // Every other exception, including the ServiceExceptions thrown above, is rethrown
                // as a new ServiceException with the same message.
                throw new ServiceException(exp.Message);
            }
        }
    }
}
