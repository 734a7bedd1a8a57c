/*
 * Calls the backup CRM web service and turns each reply into a plain value. Every public method
 * logs the target URL, then goes through the generic Call, which posts a CRMRequest as JSON to one
 * fixed endpoint and blocks until the typed reply arrives. A reply marked with errors becomes an
 * exception. The payment, PPU, cart and trial methods log any failure and return null, while
 * IsPpuService logs and rethrows. The constructor registers a per-URL Flurl client whose handler
 * factory decides how the server certificate is checked.
 */
using System;
using System.Net.Http;
using Common.Logging;
using Flurl;
using Flurl.Http;
using Flurl.Http.Configuration;
using Newtonsoft.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Prisafen.CloudBackup.Common.CRM
{
	public class CRMConnector: ICRMConnector
	{
		private static readonly string LOGTAG = Log.LogTagFromType<CRMConnector>();

		private const string ServiceUrl = @"https://www.prisafen.pl/panel/CloudBackupApi";
		
		
		public CRMConnector()
		{
			// Flurl keeps this per-URL configuration process-wide, so every new connector
			// re-applies the same handler factory for this URL.
			FlurlHttp.ConfigureClient(ServiceUrl, cli => cli.Settings.HttpClientFactory = new UntrustedCertClientFactory());
		}
		

		public string GetPaymentLink(string token, string serviceId)
		{
			Log.WriteInformationMessage(LOGTAG, "GetPaymentLink", "GetPaymentLink call to: {0}", ServiceUrl);
			try
			{
				var result = Call<PaymentLinkResponse>(CRMActionType.GetPaymentLink, token, serviceId);
				return result.PaymentLink;
			}
			catch(Exception exc)
			{
				Log.WriteErrorMessage(LOGTAG, "GetPaymentLink", exc, "GetPaymentLink call failed: {0}", exc.Message);
				// Callers get null both for a transport failure and for an error reply, so null
				// only means no link was obtained.
				return null;
			}
		}
		
		public string GetPpuLink(string token, string serviceId)
		{
			Log.WriteInformationMessage(LOGTAG, "GetPpuLink", "GetPpuLink call to: {0}", ServiceUrl);
			try
			{
				var result = Call<GetPpuLinkResponse>(CRMActionType.GetPpuLink, token, serviceId);
				return result.PpuLink;
			}
			catch(Exception exc)
			{
				Log.WriteErrorMessage(LOGTAG, "GetPpuLink", exc, "GetPpuLink call failed: {0}", exc.Message);
				return null;
			}
		}
		
		public TrialServiceInfo ActivateTrial(string token)
		{
			Log.WriteInformationMessage(LOGTAG, "ActivateTrial", "ActivateTrial call to: {0}", ServiceUrl);
			try
			{
				return Call<TrialServiceInfo>(CRMActionType.ActivateTrial, token, null);
			}
			catch(Exception exc)
			{
				Log.WriteErrorMessage(LOGTAG, "ActivateTrial", exc, "ActivateTrial call failed: {0}", exc.Message);
				return null;
			}
		}
		
		public string GetAddToCartLink(string token, string serviceId)
		{
			Log.WriteInformationMessage(LOGTAG, "GetAddToCartLink", "GetAddToCartLink call to: {0}", ServiceUrl);
			try
			{
				var result = Call<AddToCartLinKResponse>(CRMActionType.GetAddToCartLink, token, serviceId);
				return result.CartLink;
			}
			catch(Exception exc)
			{
				Log.WriteErrorMessage(LOGTAG, "GetAddToCartLink", exc, "GetAddToCartLink call failed: {0}", exc.Message);
				return null;
			}
		}
		
		public bool IsPpuService(string token, string serviceId)
		{
			Log.WriteInformationMessage(LOGTAG, "IsPpuService", "IsPpuService call to: {0}", ServiceUrl);
			try
			{
				var hasAdvanceAccountResponse = Call<HasAdvanceAccountResponse>(CRMActionType.HasAdvanceAccount, token, serviceId);
				return hasAdvanceAccountResponse.HasAdvanceAccount;
			}
			catch(Exception exc)
			{
				Log.WriteErrorMessage(LOGTAG, "IsPpuService", exc, "IsPpuService call failed: {0}", exc.Message);
				// Unlike the other calls, the failure propagates, so PpuService can map the
				// server's backup-not-found message to false.
				throw exc;
			}
		}

		/// <summary>
		/// Builds the request from the action, token and service id, posts it, waits for the typed
		/// envelope and unwraps Result. It throws on transport or deserialization failure and when
		/// the envelope reports errors.
		/// </summary>
		private T Call<T>(CRMActionType type, string token, string serviceId) where T : CRMResult
		{
			var request = new CRMRequest
			{
				ActionType = type,
				ServiceId = serviceId,
				Token = token
			};

			var responseTask = PrepareServiceUrl().PostJsonAsync(request).ReceiveJson<CRMResponse<T>>();
			// Reading Result blocks the calling thread for the whole HTTP round trip, and a
			// failure inside the task arrives wrapped in an AggregateException.
			var response = responseTask.Result;
			// The exception raised here is not wrapped, so its Message is exactly the server's
			// ErrorMessage text, which PpuService compares against.
			if (response.HasErrors)
				throw new Exception(response.Result.ErrorMessage);
			return response.Result;
		}

		private IFlurlRequest PrepareServiceUrl()
		{
			// Every action goes to this same URL; the action type inside the JSON body selects
			// what the server does.
			return ServiceUrl.WithHeader("Content-type", "application/json");
		}

	}
	/// <summary>
	/// HttpClient factory whose handler accepts a server certificate only when the platform reports
	/// no SSL policy errors for it.
	/// </summary>
	public class UntrustedCertClientFactory : DefaultHttpClientFactory {
		public override HttpMessageHandler CreateMessageHandler() {
			return new HttpClientHandler { 
				ServerCertificateCustomValidationCallback = (req, cert, chain, errors) => errors == SslPolicyErrors.None 
			};
		}
	}
}
