/*
 * Adds a free-text desc field to the base identifiers for SetDescription.
 */
using Newtonsoft.Json;

namespace Prisafen.CloudBackup.Common.Activation
{
    public class DescriptionParams : BaseParams
    {
        [JsonProperty("desc")]
        public string Description { get; set; }
    }
}
