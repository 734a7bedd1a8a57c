/*
 * Notify request params: action, run times, error flag, name and an optional encoded context on
 * top of the base identifiers.
 */
using System;

namespace Prisafen.CloudBackup.Common.Activation
{
    public class NotifyParams : BaseParams
    {
        [Newtonsoft.Json.JsonProperty("action")]
        public NotifyAction Action { get; set; }

        /// <summary>
        /// Written as "yyyy-MM-dd HH:mm:ss", so fractions of a second and any time-zone offset are
        /// dropped; 13:02:03.5 goes out as 13:02:03.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("begin_time")]
        [Newtonsoft.Json.JsonConverter(typeof(DateFormatConverter), new object[] { "yyyy-MM-dd HH:mm:ss" })]
        public DateTime BeginTime { get; set; }

        [Newtonsoft.Json.JsonProperty("end_time")]
        [Newtonsoft.Json.JsonConverter(typeof(DateFormatConverter), new object[] { "yyyy-MM-dd HH:mm:ss" })]
        public DateTime EndTime { get; set; }

        [Newtonsoft.Json.JsonProperty("error")]
        public bool Error { get; set; }

        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Base64 text from PrepareContext, or null when there is nothing to report.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("context")]
        public string Context { get; set; }


    }
}
