/*
 * Simulates a filter wheel in memory. Connect, Disconnect, Ping and Move first sleep for the
 * configured delay; Move checks the slot range before sleeping, then the two error slots. Position
 * 0 means unknown: Initialize and Disconnect set it, and Connect moves to slot 1 only when not
 * already connected.
 */
using System.Threading;
using FilterWheel.Services.Drivers.Models.Settings;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Drivers;
using Newtonsoft.Json;

namespace FilterWheel.Services.Drivers;

internal class SoftwareFilterWheelDriver : IFilterWheelDriver
{
    private int                                  currentPosition;
    private SoftwareFilterWheelDriverSettings settings;

    #region IFilterWheelDriver Members
    public bool IsConnected { get; private set; }

    public string Initialize( string name, MicroscopeAppServices services )
    {
        string Error = services.SettingsManager.LoadDriverSettings( name, out settings );
        if ( Error != null ) return "Configuration file of software filter wheel driver is not valid. " + Error;

        currentPosition = 0; // Filter wheel is unknown

        return null;
    }

    public string Connect()
    {
        if ( settings.Delay != 0 )
        {
            Thread.Sleep( settings.Delay );
        }

        // A repeated Connect keeps the current slot instead of resetting it to 1.
        if ( !IsConnected )
        {
            currentPosition = 1;
        }

        IsConnected = true;
        return null;
    }

    public string Disconnect()
    {
        if ( settings.Delay != 0 )
        {
            Thread.Sleep( settings.Delay );
        }

        IsConnected     = false;
        currentPosition = 0; // Filter wheel is unknown
        return null;
    }

    public string Ping()
    {
        if ( settings.Delay != 0 )
        {
            Thread.Sleep( settings.Delay );
        }

        if ( IsConnected ) return null;
        return "The filter wheel device is not connected.";
    }

    public string Move( int position )
    {
        // With FilterCount 6, slots 1 to 6 are accepted; 0 or 7 fail before any delay.
        if ( position < 1 || position > settings.FilterCount )
            return $"Filter position must be larger or equal to 1 and smaller or equal to {settings.FilterCount}.";

        if ( settings.Delay != 0 )
        {
            Thread.Sleep( settings.Delay );
        }

        // A command error leaves position and connection unchanged, while a device error
        // disconnects, which resets the position to 0 and sleeps the delay a second time.
        if ( position == settings.CommandErrorPosition ) return "Software simulated command error occurred.";

        if ( position == settings.DeviceErrorPosition )
        {
            Disconnect();
            return "Software simulated device error occurred.";
        }

        currentPosition = position;
        return null;
    }

    public string GetPosition( out int position )
    {
        if ( IsConnected )
        {
            position = currentPosition;
            return null;
        }

        position = 0;
        return "The filter wheel device is not connected.";
    }
    #endregion


    #region IDeviceDriver Members
    public string Update()
    {
        if ( !IsConnected ) return "The filter wheel device is not connected.";

        return null;
    }
    #endregion
}
