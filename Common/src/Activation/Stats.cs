/*
 * Combined status object with its own JSON shape, covering whether a service id and passphrase
 * exist, usage totals, the Stats reply, history and new-version flags. The constructor gives
 * Statistics an empty StatsResponse and History an empty list, so both are non-null unless later
 * set to null.
 */
using System;
using System.Collections.Generic;

namespace Prisafen.CloudBackup.Common.Activation
{
    public class Stats
    {
        public Stats()
        {
            Statistics = new StatsResponse();
            History = new List<HistoryRecord>();
        }
        [Newtonsoft.Json.JsonProperty("hasServiceId")]
        public bool HasServiceId { get; set; }

        [Newtonsoft.Json.JsonProperty("hasPassphrase")]
        public bool HasPassphrase { get; set; }

        /// <summary>
        /// Serialized under the name total, not totalUsage.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("total")]
        public decimal TotalUsage { get; set; }

        [Newtonsoft.Json.JsonProperty("used")]
        public decimal Used { get; set; }

        [Newtonsoft.Json.JsonProperty("stats")]
        public StatsResponse Statistics { get; set; }

        [Newtonsoft.Json.JsonProperty("history")]
        public List<HistoryRecord> History { get; set; }

        [Newtonsoft.Json.JsonProperty("serviceId")]
        public string ServiceId { get; set; }

        /// <summary>
        /// Kept as text rather than a DateTime, so its format is whatever the code filling it
        /// writes.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("expirationDate")]
        public string ExpirationDate { get; set; }

        [Newtonsoft.Json.JsonProperty("description")]
        public string Description { get; set; }

        [Newtonsoft.Json.JsonProperty("version")]
        public string Version { get; set; }

        [Newtonsoft.Json.JsonProperty("newVersionAvailable")]
        public bool NewVersionAvailable { get; set; }

        [Newtonsoft.Json.JsonProperty("newMandatoryVersionAvailable")]
        public bool NewMandatoryVersionAvailable { get; set; }
    }
}
