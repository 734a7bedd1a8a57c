/*
 * Envelope around every CRM reply; when HasErrors is set, the connector reads the error text from
 * Result and throws.
 */
using Newtonsoft.Json;

namespace Prisafen.CloudBackup.Common.CRM
{
	public class CRMResponse<T> where T: CRMResult
	{
		[JsonProperty("hasErrors")]
		public bool HasErrors { get; set; }
		
		[JsonProperty("result")]
		public T Result { get; set; }
		
		[JsonProperty("limitExceeded")]
		public bool LimitExceeded { get; set; }
	}
}
