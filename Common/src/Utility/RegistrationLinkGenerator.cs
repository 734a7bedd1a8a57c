using Prisafen.CloudBackup.Common.CRM;

namespace Prisafen.CloudBackup.Common.Utility
{
	/// <summary>
	/// Klasa do generowania linku do strony z dodaniem koszyka.
	/// </summary>
	public static class RegistrationLinkGenerator
	{
		/// <summary>
		/// Generuje link do dodania usługi do koszyka.
		/// </summary>
		/// <param name="serviceId">Id usługi w panelu</param>
		/// <param name="installationId">Id instalacji</param>
		public static string GenerateAddToCartLink(string serviceId, string installationId)
		{
			// The token is built from both ids before the CRM call. A CRM failure returns null
			// rather than throwing.
			var paymentToken = TokenGenerator.GetPaymentToken(serviceId, installationId);
			return GetAddToCartLink(serviceId, paymentToken);
		}

		private static string GetAddToCartLink(string serviceId, string token)
		{
			var connector = new CRMConnector();
			return connector.GetAddToCartLink(token, serviceId);
		}
	}
}
