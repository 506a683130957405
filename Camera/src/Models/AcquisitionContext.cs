namespace Camera.Models
{
    /// <summary>
    /// An immutable struct that represents an experiment context
    /// </summary>
    public readonly struct AcquisitionContext
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="AcquisitionContext"/> struct.
        /// </summary>
        /// <param name="mode">Acquisition mode.</param>
        /// <param name="isFirstImage">Defines if an acquired image is the first image</param>
        public AcquisitionContext(AcquisitionMode mode, bool isFirstImage)
        {
            // Being a readonly struct, a default instance has Mode Live and IsFirstImage false.
            Mode = mode;
            IsFirstImage = isFirstImage;
        }

        #endregion

        #region Acquisition mode

        /// <summary>
        /// Acquisition mode is divided into two categories:
        ///     1) Live
        ///     2) Experiment
        /// </summary>
        public enum AcquisitionMode
        {
            /// <summary>
            /// Live is the zero value, so an unset mode reads as Live.
            /// </summary>
            Live,
            Experiment
        }

        #endregion

        #region Properties

        public AcquisitionMode Mode { get; }

        public bool IsFirstImage { get; }

        #endregion
    }
}
