/*
 * One backup history entry from the server; its status text is derived only from Failed, giving
 * Error or Done.
 */
using Newtonsoft.Json;
using System;

namespace Prisafen.CloudBackup.Common.Activation
{
    public class HistoryRecord
    {
        [JsonProperty("ip")]
        public string IP { get; set; }

        [JsonProperty("start_time")]
        public DateTime? StartTime { get; set; }

        [JsonProperty("end_time")]
        public DateTime? EndTime { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("failed")]
        public bool Failed { get; set; }

        /// <summary>
        /// Base64 text that IsContextImapRelated decodes to look for the IMAP marker.
        /// </summary>
        [JsonProperty("context")]
        public string Context { get; set; }

        /// <summary>
        /// Get-only, so it is written when serializing and ignored when a reply is read; it holds
        /// the enum name, such as "Error".
        /// </summary>
        [JsonProperty("status")]
        public string Status
        {
            get
            {
                return StatusEnum.ToString();
            }
        }

        [JsonIgnore]
        public HistoryRecordStatus StatusEnum
        {
            get
            {
                if (Failed)
                {
                    return HistoryRecordStatus.Error;
                }
                return HistoryRecordStatus.Done;
            }
        }
    }
}
