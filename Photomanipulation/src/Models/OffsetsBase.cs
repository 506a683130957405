using Newtonsoft.Json;

namespace Photomanipulation.Models
{
    /// <summary>
    /// Holds one offset for each of four scanners. JsonRequired makes deserialization fail when any
    /// of the four is missing from the JSON.
    /// </summary>
    public class OffsetsBase
    {
        #region Constructors

        public OffsetsBase()
        {           
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets or sets the scanner1 offset.
        /// </summary>
        /// <value>The scanner1 offset.</value>
        [JsonRequired]
        public double Scanner1Offset { get; set; }
        /// <summary>
        /// Gets or sets the scanner2 offset.
        /// </summary>
        /// <value>The scanner2 offset.</value>
        [JsonRequired]
        public double Scanner2Offset { get; set; }
        /// <summary>
        /// Gets or sets the scanner3 offset.
        /// </summary>
        /// <value>The scanner3 offset.</value>
        [JsonRequired]
        public double Scanner3Offset { get; set; }
        /// <summary>
        /// Gets or sets the scanner4 offset.
        /// </summary>
        /// <value>The scanner4 offset.</value>
        [JsonRequired]
        public double Scanner4Offset { get; set; }

        #endregion Properties
    }
}
