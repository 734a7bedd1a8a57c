/*
 * Login reply data; Login fills HttpStatusCode from the HTTP response, not from JSON.
 */
using System.Net;

namespace Prisafen.CloudBackup.Common.Activation
{
    public class LoginResponse
    {
        [Newtonsoft.Json.JsonProperty("appVersion")]
        public AppVersion AppVersion { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public HttpStatusCode HttpStatusCode { get; set; }
    }
}
