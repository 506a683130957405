// Runner of the device stand-ins (plain simulations on this machine) at the addresses of the shipped Hardware
// drivers set (MicroscopeControl/Settings/Drivers/Hardware): the RTC 1 controller on 127.0.0.1:5100, the MCS
// controllers of the stage and of light sheet 1 on 5101 and 5102, the MAC6000 controller on 5123 and, on Linux,
// the serial filter wheel on the pseudo-terminal linked at /tmp/microscope-ilfw. Light sheet 2's MCS2 controller
// is simulated inside the program (stubs/SmarActCTL). Runs until Ctrl+C (or SIGTERM).
using System;
using System.Runtime.InteropServices;
using System.Threading;
using NetworkDevices;
using SerialDevices;

internal static class Program
{
    private static void Main()
    {
        using var rtc1 = new RTC1StandIn(5100);
        using var stageMCS = new MCSStandIn(5101);
        using var illuminationMCS = new MCSStandIn(5102);
        using var mac6000 = new MAC6000StandIn(5123);
        using var wheel = OperatingSystem.IsLinux() ? new FilterWheelStandIn("/tmp/microscope-ilfw") : null;

        Console.WriteLine("RTC 1 controller        127.0.0.1:" + rtc1.Port);
        Console.WriteLine("MCS controller (STAGE)  127.0.0.1:" + stageMCS.Port);
        Console.WriteLine("MCS controller (ILUM1)  127.0.0.1:" + illuminationMCS.Port);
        Console.WriteLine("MAC6000 controller      127.0.0.1:" + mac6000.Port);
        Console.WriteLine(wheel != null
            ? "Serial filter wheel     " + wheel.PortName + " (" + wheel.SlotCount + " slots)"
            : "Serial filter wheel     needs Linux (a pseudo-terminal); not started");
        Console.WriteLine("Ctrl+C stops.");

        var stop = new ManualResetEventSlim();
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        stop.Wait();

        void Stop(PosixSignalContext context)
        {
            context.Cancel = true;
            stop.Set();
        }
    }
}
