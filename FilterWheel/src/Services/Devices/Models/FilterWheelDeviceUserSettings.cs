/*
 * Holds the name of the filter the device moves to on connect.
 */
using Newtonsoft.Json;
using MicroscopeCommon.Utilities;
using SoftwareCommon.Models.Settings.UserSettings;

namespace FilterWheel.Services.Devices.Models;

internal class FilterWheelDeviceUserSettings : BaseUserSettings
{
    #region Properties
    private string _filterSettings;

    [JsonRequired]
    public string FilterSettings
    {
        get => GetProperty( ref _filterSettings );
        set => SetProperty( ref _filterSettings, value );
    }
    #endregion


    #region Overridden Methods
    public override object Clone()
    {
        lock ( ObjectLock )
        {
            // Copies ModifiedVersion as well, so a fresh clone compares equal to its pending
            // original in HasPendingChanges.
            return new FilterWheelDeviceUserSettings { FilterSettings = FilterSettings, ModifiedVersion = ModifiedVersion };
        }
    }
    #endregion
}
