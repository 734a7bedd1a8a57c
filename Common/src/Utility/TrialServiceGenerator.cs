/*
 * Activates a trial for an installation in two steps: the activator builds a trial token from the
 * installation id, then a new CRM connector posts that token.
 */
using Prisafen.CloudBackup.Common.Activation;
using Prisafen.CloudBackup.Common.CRM;

namespace Prisafen.CloudBackup.Common.Utility
{
	public static class TrialServiceGenerator
	{
		/// <summary>
		/// Generuje informację o trialu
		/// </summary>
		/// <param name="installationId">Id instalacji</param>
		public static TrialServiceInfo GenerateTrialInfo(string installationId)
		{
			var trialToken = GetTrialToken(installationId);
			return GetTrialInfo(trialToken);
		}
		
		private static TrialServiceInfo GetTrialInfo(string token)
		{
			var connector = new CRMConnector();
			// This gives null when the CRM call fails, because ActivateTrial logs and swallows
			// errors.
			return connector.ActivateTrial(token);
		}
		
		private static string GetTrialToken(string installationId)
		{
			IActivator activator = new CloudBackupActivator();
			return activator.GenerateTrialToken(installationId);
		}

	}
}
