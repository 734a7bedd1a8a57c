using Prisafen.CloudBackup.Common.Activation;

namespace Prisafen.CloudBackup.Common.Utility
{
	public static class TokenGenerator
	{
		/// <summary>
		/// Generuje token do płatności w CRM
		/// </summary>
		/// <param name="serviceId">Id usługi w panelu</param>
		/// <param name="installationId">Id instalacji</param>
		public static string GetPaymentToken(string serviceId, string installationId)
		{
			// A new activator is created on every call. The token depends only on the two ids
			// passed in.
			IActivator activator = new CloudBackupActivator();
			return activator.GeneratePaymentToken(serviceId, installationId);
		}
	}
}
