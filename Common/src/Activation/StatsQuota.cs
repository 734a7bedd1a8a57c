/*
 * One point of the usage series, whose Date joins Year, Month and Day into a DateTime.
 */
using Newtonsoft.Json;
using System;

namespace Prisafen.CloudBackup.Common.Activation
{
    public class StatsQuota
    {
        [JsonProperty("day")]
        public int? Day { get; set; }

        [JsonProperty("month")]
        public int Month { get; set; }

        [JsonProperty("year")]
        public int Year { get; set; }

        [JsonProperty("value")]
        public decimal Value { get; set; }

        [JsonIgnore]
        public DateTime Date
        {
            get
            {
                // A missing Day falls back to 1; parts that do not form a real date, such as month
                // 0, make the DateTime constructor throw ArgumentOutOfRangeException.
                return new DateTime(Year, Month, Day ?? 1);
            }
        }
    }
}
