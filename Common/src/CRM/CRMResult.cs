/*
 * Base for the CRM reply types, carrying the errorMessage field they share.
 */
using Newtonsoft.Json;

namespace Prisafen.CloudBackup.Common.CRM
{
    public class CRMResult
    {
        /// <summary>
        /// Error message
        /// </summary>
        [JsonProperty("errorMessage")]
        public string ErrorMessage { get; set; }
    }
}
