using MicroscopeCommon.Models.Commands;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Threading;

namespace Photomanipulation.Models.Commands
{
    /// <summary>
    /// Replaces the component's internal or external OffsetsBase with the instance it carries.
    /// </summary>
    internal class OffsetsBaseSetCommand : BaseCommand<PhotomanipulationComponent>
    {
        #region Properties

        /// <summary>
        /// Gets or sets the offsets base.
        /// </summary>
        /// <value>The offsets base.</value>
        [JsonRequired]
        public OffsetsBase OffsetsBase { get; set; }

        #endregion Properties

        #region Functions

        /// <summary>
        /// Applies the specified source.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="ct">The ct.</param>
        /// <returns>IResponse.</returns>
        public override IResponse Apply(PhotomanipulationComponent source, CancellationToken ct)
        {
            // Stores this reference directly, so later changes to the same instance also change
            // the component's offsets.
            if (OffsetsInternal) source.OffsetsBaseInternal = OffsetsBase;
            else source.OffsetsBaseExternal = OffsetsBase;
            return new BaseResponse(null);
        }

        #endregion Functions
        /// <summary>
        /// Gets or sets the offsets internal.
        /// </summary>
        /// <value>The offsets internal.</value>
        [DefaultValue(true)]
        public bool OffsetsInternal = true;
    }
}
