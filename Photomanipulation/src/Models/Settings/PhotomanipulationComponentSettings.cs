using MicroscopeCommon.Models.Settings;
using Newtonsoft.Json;
using System.ComponentModel;

namespace Photomanipulation.Models.Settings
{
    /// <summary>
    /// Settings for the photomanipulation component: the stage to use, whether the laser is
    /// external, and a separate pair of X/Y offsets and a separate OffsetsBase for each laser.
    /// </summary>
    public class PhotomanipulationComponentSettings : BaseComponentSettings<PhotomanipulationComponent>
    {
        #region Constructors

        public PhotomanipulationComponentSettings()
        {           
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets or sets the name of the stage xyz.
        /// </summary>
        /// <value>The name of the stage xyz.</value>
        [JsonRequired]
        public string StageXYZName { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [external laser].
        /// </summary>
        /// <value><c>true</c>if [external laser]; otherwise, <c>false</c>.</value>
        [DefaultValue(false)]
        public bool ExternalLaser { get; set; }
        /// <summary>
        /// Gets or sets the offset x.
        /// </summary>
        /// <value>The offset x.</value>
        public double InternalOffsetX { get; set; }
        /// <summary>
        /// Gets or sets the offset y.
        /// </summary>
        /// <value>The offset y.</value>
        public double InternalOffsetY { get; set; }
        /// <summary>
        /// Gets or sets the offset x.
        /// </summary>
        /// <value>The offset x.</value>
        public double ExternalOffsetX { get; set; }
        /// <summary>
        /// Gets or sets the offset y.
        /// </summary>
        /// <value>The offset y.</value>
        public double ExternalOffsetY { get; set; }
        /// <summary>
        /// Gets or sets the offsets base.
        /// </summary>
        /// <value>The offsets base.</value>
        [JsonRequired]
        public OffsetsBase OffsetsBaseInternal { get; set; } = new OffsetsBase();
        /// <summary>
        /// Gets or sets the offsets base.
        /// </summary>
        /// <value>The offsets base.</value>
        [JsonRequired]
        public OffsetsBase OffsetsBaseExternal { get; set; } = new OffsetsBase();

        #endregion Properties
    }
}
