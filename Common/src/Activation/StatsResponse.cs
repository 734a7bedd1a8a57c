using Newtonsoft.Json;

namespace Prisafen.CloudBackup.Common.Activation
{
    /// <summary>
    /// Reply of GetStats.
    /// </summary>
    public class StatsResponse
    {
        [JsonProperty("quota")]
        public Quota Quota { get; set; }
    }

    /// <summary>
    /// Reply of GenerateTrialToken and GeneratePaymentToken.
    /// </summary>
    public class TokenResponse
    {
        [JsonProperty("token")]
        public string Token { get; set; }
    }

    /// <summary>
    /// ValidateToken request.
    /// </summary>
    public class ValidateTokenParams : BaseParams
    {
        [JsonProperty("token")]
        public string OneTimeToken { get; set; }

        [JsonProperty("context")]
        public TokenContext Context { get; set; }
    }
}
