/*
 * Server configuration reply, whose time serves as the start for activation and expiry dates.
 */
using System;

namespace Prisafen.CloudBackup.Common.Activation
{
    public class ConfigResponse
    {
        [Newtonsoft.Json.JsonProperty("time")]
        public DateTime CurrentDateTime { get; set; }

        [Newtonsoft.Json.JsonProperty("grace_period")]
        public int Period { get; set; }
    }
}
