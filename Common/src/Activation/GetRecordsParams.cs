/*
 * History query params with a flag that ImapErrorsHistory sets to true.
 */
using Newtonsoft.Json;

namespace Prisafen.CloudBackup.Common.Activation
{
    public class GetRecordsParams : BaseParams
    {
        [JsonProperty("with_errors")]
        public bool WithErrors { get; set; }
    }
}
