/*
 * Declares the billing CRM calls, which take a token and return links, trial details or a yes/no,
 * and an enum of CRM action types.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Prisafen.CloudBackup.Common.CRM
{
	/// <summary>
	/// Calls of the billing CRM, as CRMConnector makes them.
	/// </summary>
	public interface ICRMConnector
	{
		string GetPaymentLink(string token, string serviceId);
		string GetPpuLink(string token, string serviceId);
		TrialServiceInfo ActivateTrial(string token);
		string GetAddToCartLink(string token, string serviceId);
		bool IsPpuService(string token, string serviceId);
	}

	/// <summary>
	/// StringEnumConverter makes Json.NET write and read these values by member name, so renaming a
	/// member changes the JSON while reordering members does not.
	/// </summary>
	[JsonConverter(typeof(StringEnumConverter))]
	public enum CRMActionType
	{
		GetPaymentLink,
		GetPpuLink,
		ActivateTrial,
		GetAddToCartLink,
		HasAdvanceAccount
	}
}
