/*
 * Reply envelopes: the generic one adds a typed response, the plain one suits calls that read no
 * data, and CloudBackupResponseResult reads only an error from a failed reply body.
 */
using Newtonsoft.Json;

namespace Prisafen.CloudBackup.Common.Activation
{
    public class CloudBackupResponseResult
    {
        /// <summary>
        /// Error for query
        /// </summary>
        public string Error { get; set; }
    }

    public class CloudBackupResponse<T>
    {
        [JsonProperty("na-json-rpc")]
        public string Version { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("response")]
        public T Response { get; set; }
    }

    public class CloudBackupResponse
    {
        [JsonProperty("na-json-rpc")]
        public string Version { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }
    }
}
