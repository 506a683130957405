/*
 * Holds one branch's four scanner offsets as JSON-bound data. Clone gives a separate copy, because
 * every property is a value type.
 */
using Newtonsoft.Json;

namespace IlluminationModule.Models
{
    public class OffsetsBase
    {
        /// <summary>
        /// With JsonRequired on all five properties, deserialization fails if any one of them is
        /// missing from the JSON.
        /// </summary>
        [JsonRequired]
        public int Branch { get; set; }
        [JsonRequired]
        public double Scanner1Offset { get; set; }
        [JsonRequired]
        public double Scanner2Offset { get; set; }
        [JsonRequired]
        public double Scanner3Offset { get; set; }
        [JsonRequired]
        public double Scanner4Offset { get; set; }

        public OffsetsBase Clone()
        {
            return new OffsetsBase
            {
                Branch = Branch,
                Scanner1Offset = Scanner1Offset,
                Scanner2Offset = Scanner2Offset,
                Scanner3Offset = Scanner3Offset,
                Scanner4Offset = Scanner4Offset,
            };
        }
    }
}
