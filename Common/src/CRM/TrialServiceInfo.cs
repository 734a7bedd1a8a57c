using Newtonsoft.Json;

namespace Prisafen.CloudBackup.Common.CRM
{
    /// <summary>
    /// Trial service reply; the JSON names "serverName" and "token" are mapped to ServiceId and
    /// ActivationCode.
    /// </summary>
    public class TrialServiceInfo : CRMResult
    {
        /// <summary>
        /// Service ID
        /// </summary>
        [JsonProperty("serverName")]
        public string ServiceId { get; set; }

        /// <summary>
        /// Activation code for service
        /// </summary>
        [JsonProperty("token")]
        public string ActivationCode { get; set; }
    }
}
