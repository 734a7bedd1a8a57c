using Newtonsoft.Json;

namespace Prisafen.CloudBackup.Common.CRM
{
    /// <summary>
    /// Billing reply; HasAdvanceAccount falls back to false when the field is missing from the
    /// JSON.
    /// </summary>
    public class HasAdvanceAccountResponse : CRMResult
    {
        /// <summary>
        /// Indicates whether client already has advance account or not
        /// </summary>
        [JsonProperty("hasAdvanceAccount")]
        public bool HasAdvanceAccount { get; set; }
    }
}
