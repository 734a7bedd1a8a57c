/*
 * Holds the service and installation identifiers that most request params share; other params
 * types extend it.
 */
using Newtonsoft.Json;

namespace Prisafen.CloudBackup.Common.Activation
{
    public class BaseParams
    {
        /// <summary>
        /// Left out of the JSON when null, which lets GenerateTrialToken send the installation id
        /// alone.
        /// </summary>
        [JsonProperty("tid", NullValueHandling = NullValueHandling.Ignore)]
        public string ServiceId { get; set; }

        [JsonProperty("sid")]
        public string InstallationId { get; set; }
    }
}
