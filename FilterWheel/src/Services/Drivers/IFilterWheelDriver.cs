/*
 * Slot-level driver contract; each method returns an error message, or null on success.
 */
using MicroscopeCommon.Services.Drivers;

namespace FilterWheel.Services.Drivers;

public interface IFilterWheelDriver : IDeviceDriver
{
    #region Methods
    string Move( int position );

    string GetPosition( out int position );
    #endregion
}
