/*
 * Envelope for each licence API call: a fixed protocol version, the method and a typed params
 * object, all serialized to JSON.
 */
using Newtonsoft.Json;

namespace Prisafen.CloudBackup.Common.Activation
{
    public class CloudBackupRequest<T>
    {
        public CloudBackupRequest(Method method)
        {
            this.Method = method;
            Version = "1.0";
        }

        [JsonProperty("na-json-rpc")]
        public string Version { get; set; }

        [JsonProperty("method")]
        public Method Method { get; set; }

        [JsonProperty("params")]
        public T Params { get; set; }
    }
}
