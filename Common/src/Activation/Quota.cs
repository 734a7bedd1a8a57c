/*
 * Daily usage series; the list starts empty, so a reply without daily data still gives an empty
 * list.
 */
using System.Collections.Generic;

namespace Prisafen.CloudBackup.Common.Activation
{
    public class Quota
    {
        public Quota()
        {
            Daily = new List<StatsQuota>();
        }

        [Newtonsoft.Json.JsonProperty("daily")]
        public List<StatsQuota> Daily { get; set; }
    }
}
