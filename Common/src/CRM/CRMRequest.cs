/*
 * JSON body posted for each CRM action; a null token or service id is left out of the JSON, as
 * trial activation passes no service id.
 */
using Prisafen.CloudBackup.Common.Activation;
using Newtonsoft.Json;

namespace Prisafen.CloudBackup.Common.CRM
{
	public class CRMRequest
	{
		[JsonProperty("tid", NullValueHandling = NullValueHandling.Ignore)]
		public string ServiceId { get; set; }

		[JsonProperty("token", NullValueHandling = NullValueHandling.Ignore)]
		public string Token { get; set; }
		
		[JsonProperty("actionType")]
		public CRMActionType ActionType { get; set; }
	}
}
