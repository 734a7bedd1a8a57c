/*
 * Register params written in the order sid, tid, lid; unlike BaseParams, a null tid is still sent.
 */
using Newtonsoft.Json;

namespace Prisafen.CloudBackup.Common.Activation
{
    public class RegisterParams
    {
        [JsonProperty("lid", Order = 3)]
        public string ActivationCode { get; set; }

        [JsonProperty("tid", Order = 2)]
        public string ServiceId { get; set; }

        [JsonProperty("sid", Order = 1)]
        public string InstallationId { get; set; }
    }
}
