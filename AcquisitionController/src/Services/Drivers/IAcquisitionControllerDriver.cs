using MicroscopeCommon.Services.Drivers;

namespace AcquisitionController.Services.Drivers
{
    /// <summary>
    /// Driver that creates and runs hardware acquisition sequences.
    /// </summary>
    public interface IAcquisitionControllerDriver : IDeviceDriver
    {
        #region Methods

        /// <summary>
        /// Runs the provided acquisition command.
        /// </summary>
        /// <param name="command">The acquisition command to run.</param>
        /// <returns>The error of the operation. Empty string if success.</returns>
        string Acquire(Models.AcquisitionCommand command);

        /// <summary>
        /// Creates an empty acquisition command whose total duration is T microseconds, as the
        /// callers pass it.
        /// </summary>
        Models.AcquisitionCommand GetNewAcquisitionCommand(int T);

        #endregion Methods
    }
}
