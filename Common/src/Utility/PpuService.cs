using System;
using Prisafen.CloudBackup.Common.CRM;

namespace Prisafen.CloudBackup.Common.Utility
{
	public static class PpuService
	{
		private static readonly string BACKUP_NOT_FOUND_ERROR = "Nie znaleziono backupu";

		/// <summary>
		/// Sprawdza czy usługa operacyjna jest usługa ppu
		/// </summary>
		public static bool IsPpuService(string serviceId, string installationId)
		{
			// The token is built inside the try block, so errors from token generation go through
			// the same filter as CRM errors.
			try
			{
				var paymentToken = TokenGenerator.GetPaymentToken(serviceId, installationId);
				return IsPpuServiceInCRM(serviceId, paymentToken);
			}
			catch(Exception ex)
			{
				// Only this exact message text from the CRM means "not PPU". Changing the server
				// wording would turn it into an exception. Every other error is rethrown with its
				// stack trace kept.
				if (ex.Message == BACKUP_NOT_FOUND_ERROR)
					return false;
				throw;
			}
		}

		/// <summary>
		/// Generuje link do strony płatności USŁUGI PPU - odnoszący się tylko do tej jednej instalacji 
		/// </summary>
		/// <param name="serviceId">Id usługi w panelu</param>
		/// <param name="installationId">Id instalacji</param>
		public static string GeneratePpuLink(string serviceId, string installationId)
		{
			// Same token flow as the payment link. The result is null if the CRM call fails.
			var paymentToken = TokenGenerator.GetPaymentToken(serviceId, installationId);
			return GetPpuLink(serviceId, paymentToken);
		}

		private static string GetPpuLink(string serviceId, string token)
		{
			var connector = new CRMConnector();
			return connector.GetPpuLink(token, serviceId);
		}
		
		private static bool IsPpuServiceInCRM(string serviceId, string token)
		{
			var connector = new CRMConnector();
			return connector.IsPpuService(token, serviceId);
		}
	}
}
