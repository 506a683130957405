using MicroscopeCommon.Services.Drivers;

namespace StageXYZ.Services.Drivers
{
    /// <summary>
    /// Driver for the three-axis stage; each call returns null on success or an error message.
    /// </summary>
    public interface IStageXYZDriver : IDeviceDriver
    {
        /// <summary>
        /// [mm]
        /// </summary>
        string Move(double x, double y, double z);
        /// <summary>
        /// [mm]
        /// </summary>
        string MoveX(double x);
        /// <summary>
        /// [mm]
        /// </summary>
        string MoveY(double y);
        /// <summary>
        /// [mm]
        /// </summary>
        string MoveZ(double z);

        /// <summary>
        /// [mm/s]
        /// </summary>
        string SetSpeedX(double speedX);
        /// <summary>
        /// [mm/s]
        /// </summary>
        string SetSpeedY(double speedY);
        /// <summary>
        /// [mm/s]
        /// </summary>
        string SetSpeedZ(double speedZ);

        /// <summary>
        /// [mm]
        /// </summary>
        string GetPosition(out double x, out double y, out double z);
    }
}
