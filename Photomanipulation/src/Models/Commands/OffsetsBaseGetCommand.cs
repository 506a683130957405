using MicroscopeCommon.Models.Commands;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Threading;

namespace Photomanipulation.Models.Commands
{
    /// <summary>
    /// Returns the selected OffsetsBase instance itself, not a copy.
    /// </summary>
    internal class OffsetsBaseGetResponse : BaseResponse
    {
        #region Constructors

        /// <summary>
        /// The null passed to the base is the same argument the set command passes to BaseResponse.
        /// </summary>
        public OffsetsBaseGetResponse(OffsetsBase offsetsBase) : base(null)
        {
            OffsetsBase = offsetsBase;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets the offsets base.
        /// </summary>
        /// <value>The offsets base.</value>
        [JsonRequired]
        public OffsetsBase OffsetsBase { get; }

        #endregion Properties
    }

    internal class OffsetsBaseGetCommand : BaseCommand<PhotomanipulationComponent>
    {
        #region Functions

        /// <summary>
        /// Applies the specified source.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="ct">The ct.</param>
        /// <returns>IResponse.</returns>
        public override IResponse Apply(PhotomanipulationComponent source, CancellationToken ct)
        {
            // OffsetsInternal defaults to true, so a command deserialized without the flag reads
            // the internal offsets.
            if (OffsetsInternal) return new OffsetsBaseGetResponse(source.OffsetsBaseInternal);
            else return new OffsetsBaseGetResponse(source.OffsetsBaseExternal);
        }


        #endregion Functions

        #region Properties

        /// <summary>
        /// Gets or sets the offsets internal.
        /// </summary>
        /// <value>The offsets internal.</value>
        [DefaultValue(true)]
        public bool OffsetsInternal { get; set; } = true;
        #endregion Properties
    }
}
