/*
 * Declares the driver call that sends one branch's three translation and two rotation values and
 * returns a string.
 */
using IlluminationModule.Models;
using IlluminationModule.Models.Settings;
using MicroscopeCommon.Services.Drivers;
using SoftwareCommon.Models.Settings;

namespace IlluminationModule.Services.Drivers
{
    public interface IIlluminationModuleDriver : IDeviceDriver
    {
        string Set(int branch, double translX, double rotX, double translY, double translZ, double rotZ);
    }
}
