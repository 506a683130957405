/*
 * Queries WMI for plug-and-play entities of one device class and turns each into a record of COM
 * name, USB vendor ID, product ID and serial number. ListSerialPorts keeps only entities where
 * GetSerialPortInfo found a vendor ID, product ID and COM name; a WMI failure ends the search with
 * an empty or partial list instead of an exception.
 */
using System.Collections.Generic;
using System.Management;
using System.Text.RegularExpressions;

namespace FilterWheel.Services.Drivers.Models;

internal class SerialPortInfo
{
    public string COM { get; }

    public string VID { get; }

    public string PID { get; }

    public string SN { get; }

    private SerialPortInfo( string com, string vid, string pid, string serial )
    {
        COM = com;
        VID = vid;
        PID = pid;
        SN  = serial;
    }

    public static List<SerialPortInfo> ListSerialPorts()
    {
        List<SerialPortInfo> Infos = new List<SerialPortInfo>();
        try
        {
            ManagementObjectSearcher Searcher =
                new ManagementObjectSearcher( "root\\CIMV2",
                                              "SELECT * FROM Win32_PnPEntity WHERE ClassGuid=\"{4d36e978-e325-11ce-bfc1-08002be10318}\"" );


            foreach ( ManagementBaseObject Entity in Searcher.Get() )
            {
                SerialPortInfo Info = GetSerialPortInfo(( ManagementObject )Entity);
                if ( Info != null ) Infos.Add( Info );
            }
        }
        catch ( ManagementException )
        {
        }

        return Infos;
    }

    private static SerialPortInfo GetSerialPortInfo( ManagementObject serialPort )
    {
        string VID    = null;
        string PID    = null;
        string SN     = null;
        string COM    = null;
        // The first segment after both VID_ and PID_ is taken as the serial number, which stays
        // null if none follows; USB\VID_1234&PID_5678\ABC gives VID 1234, PID 5678 and SN ABC.
        string[] Infos = serialPort.GetPropertyValue("PNPDeviceID").ToString().Split(new[] {'+', '&', '\\'});
        foreach ( string Info in Infos )
        {
            if ( Info.StartsWith( "VID_" ) ) { VID                                             = Info.Substring( 4 ); }
            else if ( Info.StartsWith( "PID_" ) ) { PID                                         = Info.Substring( 4 ); }
            else if ( VID != null && PID != null ) { SN                                        = Info; break; }
        }

        string Name = serialPort.GetPropertyValue("Name").ToString();
        // The greedy .* makes the last parenthesised COM token win; "USB Serial Device (COM7)"
        // gives COM7.
        Regex rxCom = new Regex( @".*\((?<COMPort>COM[0-9]+)\)" );
        Match match = rxCom.Match( Name );

        if ( match.Success ) { COM = match.Groups[ "COMPort" ].Value; }

        if ( VID != null && PID != null && COM != null )
            return new SerialPortInfo( COM, VID, PID, SN );
        return null;
    }
}
