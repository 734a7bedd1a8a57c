/*
 * Result body for the add-to-cart action, carrying the returned cart link.
 */
using Newtonsoft.Json;

namespace Prisafen.CloudBackup.Common.CRM
{
	public class AddToCartLinKResponse: CRMResult
	{
		[JsonProperty("cartLink")]
		public string CartLink { get; set; }
	}
}
