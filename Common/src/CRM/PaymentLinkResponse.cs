/*
 * CRM reply carrying a payment link alongside the inherited error message.
 */
using Newtonsoft.Json;

namespace Prisafen.CloudBackup.Common.CRM
{
    public class PaymentLinkResponse : CRMResult
    {
        /// <summary>
        /// Payment link
        /// </summary>
        [JsonProperty("paymentLink")]
        public string PaymentLink { get; set; }
    }
}
