/*
 * Wraps the resolution choice of a template's output options.
 */
using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    public class OutputOptionsDto
    {
        public OutputOptionsDto()
        {
        }

        [JsonProperty("resolution")]
        public ResolutionOptionDto Resolution { get; set; }
    }
}
