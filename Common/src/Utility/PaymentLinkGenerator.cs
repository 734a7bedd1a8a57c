using Prisafen.CloudBackup.Common.CRM;

namespace Prisafen.CloudBackup.Common.Utility
{
	public static class PaymentLinkGenerator
	{
		/// <summary>
		/// Generuje link do strony płatności w panelu Prisafen.pl
		/// </summary>
		/// <param name="serviceId">Id usługi w panelu</param>
		/// <param name="installationId">Id instalacji</param>
		public static string GeneratePaymentLink(string serviceId, string installationId)
		{
			// The token is generated locally first and then exchanged with the CRM. The connector
			// returns null when the call fails, so callers must handle a null link.
			var paymentToken = TokenGenerator.GetPaymentToken(serviceId, installationId);
			return GetPaymentLink(serviceId, paymentToken);
		}

		private static string GetPaymentLink(string serviceId, string token)
		{
			var connector = new CRMConnector();
			return connector.GetPaymentLink(token, serviceId);
		}
	}
}
