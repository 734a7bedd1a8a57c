/*
 * CRM reply with a link in ppuLink, plus the inherited error message.
 */
using Newtonsoft.Json;

namespace Prisafen.CloudBackup.Common.CRM
{
    public class GetPpuLinkResponse : CRMResult
    {
        /// <summary>
        /// Ppu link
        /// </summary>
        [JsonProperty("ppuLink")]
        public string PpuLink { get; set; }
    }
}
