using System.Collections.Generic;
using System.Linq;
using MicroscopeCommon.Services.Devices;
using MicroscopeCommon.Services.Hardware;
using NetworkDevices;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MicroscopeTests
{
    /// <summary>
    /// The shipped Hardware drivers set over the device stand-ins (HardwareRig). The drivers' own timeouts are
    /// constants (MCS 45 s, MAC6000 10 s, RTC 1 2 s), so a lost device is a dropped connection, which they see at
    /// once; only the serial wheel's timeout is a setting (200 ms here).
    /// </summary>
    public class HardwareDriversTests
    {
        [Fact]
        public void AcquisitionSendsTheRTC1ControllerTheProgramComputedForIt()
        {
            // A controller with 10 AO outputs: the ranges of outputs 0-9 are set and the program's AO channels 10
            // and 11 are not sent.
            using var rig = new HardwareRig((name, driver) =>
            {
                if (name != "ACQ") { return; }
                driver["AOCount"] = 10;
                driver["AOVoltages"] = new JArray(driver["AOVoltages"].Take(10));
            });
            Assert.Null(rig.Start());
            Assert.Equal(new int?[] { 3, 3, 3, 3, 0, 0, 0, 3, 0, 3, null, null }, rig.RTC1.Ranges);

            Assert.Null(rig.Acquisition.Device.Acquire("488 nm", "Both sides", true, true).Error);

            // ILM_2: a readout program (2 × 10 ms + 5 µs), then the acquisition: both sides 10 ms each with 5 ms
            // between them, + 5 µs; in 5 µs samples.
            Assert.Equal(2, rig.RTC1.Programs.Count);
            Assert.Equal(4001, rig.RTC1.Programs[0].DO[0].Sum(step => step.Samples));
            var acquisition = rig.RTC1.Programs[1];
            Assert.Equal(Enumerable.Range(0, 10), acquisition.AO.Keys.OrderBy(k => k));
            Assert.Equal("2000:1 1000:0 2000:1 1:0", Levels(acquisition.DO[3]));
            Assert.Equal("5000:1 1:0", Levels(acquisition.DO[0]));
            // The 488 nm laser at 10 % of 5 V = 0.5 V on its 0-5 V output while lit.
            Assert.Equal(6553, acquisition.AO[4][0].Start);
        }

        [Fact]
        public void AcquisitionWithAStepTooLongForTheRTC1ControllerIsRefused()
        {
            using var rig = new HardwareRig();
            Assert.Null(rig.Start());

            // 400 ms are 80,000 samples of 5 µs, more than a step holds.
            Assert.Equal("A step of the acquisition command is too long for the RTC 1 controller.",
                         rig.Acquisition.Device.Acquire("488 nm", "Both sides", true, true, exposureTime: 400).Error);

            // Only the readout program, which does not depend on the exposure, reached the controller.
            Assert.Single(rig.RTC1.Programs);
            Assert.Equal(DeviceStatus.Ready, rig.Acquisition.Device.DeviceStatus);
        }

        [Fact]
        public void StageReachesANamedPositionOnMCSAndReadsItBack()
        {
            using var rig = new HardwareRig();
            Assert.Null(rig.Start());
            var stage = rig.Stage.Device;
            stage.UpdatePosition("Position 1", 1000.5, -2000, 300);

            Assert.Null(stage.Move("Position 1").Error);

            Assert.Equal(new[] { 1000500, -2000000, 300000 }, rig.StageMCS.Positions);
            Assert.Null(stage.Disconnect().Error);
            Assert.Null(stage.CurrentPositionX);
            Assert.Null(stage.Connect().Error);
            Assert.Equal((1000.5, -2000.0, 300.0), (stage.CurrentPositionX, stage.CurrentPositionY, stage.CurrentPositionZ));
        }

        [Fact]
        public void StageReachesANamedPositionOnMCS2AndReadsItBackAtTheSpeedSet()
        {
            var port = HardwareRig.NewMCS2Port();
            using var rig = new HardwareRig((name, driver) =>
            {
                if (name != "STAGE") { return; }
                driver["Controller"] = "MCS2";
                driver["Port"] = port;
            });
            Assert.Null(rig.Start());
            var stage = rig.Stage.Device;
            stage.UpdatePosition("Position 1", 1000.5, -2000, 300);

            // The menu's "Fast (10mm/s)".
            Assert.Null(stage.SetSpeedX(10000).Error);
            Assert.Null(stage.Move("Position 1").Error);

            Assert.Null(stage.Disconnect().Error);
            Assert.Null(stage.Connect().Error);
            Assert.Equal((1000.5, -2000.0, 300.0), (stage.CurrentPositionX, stage.CurrentPositionY, stage.CurrentPositionZ));
            // The controller moves X at 10 mm/s = 10^10 pm/s.
            uint handle = 0;
            Assert.Equal(SmarActCTL.ERROR_NONE, SmarActCTL.Open(ref handle, "network:127.0.0.1:" + port));
            SmarActCTL.GetProperty_i64(handle, 0, SmarActCTL.PKEY_MOVE_VELOCITY, out var velocity);
            SmarActCTL.Close(handle);
            Assert.Equal(10_000_000_000L, velocity);
        }

        [Fact]
        public void IlluminationPresetMovesTheIlluminationAxes()
        {
            using var rig = new HardwareRig();
            Assert.Null(rig.Start());
            var module = rig.Illumination1.Device;
            var preset = module.IlluminationSettings.GetItem("Default");
            preset.TranslationY = 0.5;
            preset.TranslationZ = 10;
            preset.RotationZ = 0.1;

            Assert.Null(module.Set("Default").Error);

            // Y translation, then the two mirror angles for Z 10 and rotation 0.1 (branch 1, offsets 0).
            Assert.Equal(new[] { 50000, 112241, 74044 }, rig.IlluminationMCS.Positions);
        }

        [Fact]
        public void MAC6000WheelReachesTheFilterAskedFor()
        {
            using var rig = new HardwareRig();
            Assert.Null(rig.Start());

            Assert.Null(rig.EmissionWheel.Device.Move("600/50").Error);

            Assert.Equal(3, rig.MAC6000.Slot(1));
            Assert.Equal("600/50", rig.EmissionWheel.Device.CurrentFilter);
        }

        [Fact]
        public void SerialWheelReachesTheFilterAskedFor()
        {
            using var rig = new HardwareRig();
            Assert.Null(rig.Start());

            Assert.Null(rig.IlluminationWheel.Device.Move("ND 2.0").Error);

            Assert.Equal(3, rig.SerialWheel.Slot);
            Assert.Equal("ND 2.0", rig.IlluminationWheel.Device.CurrentFilter);
        }

        [Fact]
        public void RTC1ControllerRefusingAProgramLeavesTheAcquisitionControllerDisconnected()
        {
            using var rig = new HardwareRig();
            Assert.Null(rig.Start());
            rig.RTC1.Fault = true;

            Assert.Equal("Received error response received from RTC 1 controller.", rig.Acquisition.Device.LaserAblateUV(1).Error);

            Assert.Equal(DeviceStatus.Disconnected, rig.Acquisition.Device.DeviceStatus);
        }

        [Fact]
        public void StageMCSDroppingTheLinkLeavesTheStageDisconnected()
        {
            using var rig = new HardwareRig();
            Assert.Null(rig.Start());
            var stage = rig.Stage.Device;

            // The stage reads its position every half second.
            rig.StageMCS.CloseConnections();

            HardwareRig.WaitFor(() => stage.DeviceStatus == DeviceStatus.Disconnected);
            Assert.Equal("Received error response from the MCS controller.", stage.DeviceTaskState.Error);
        }

        [Fact]
        public void IlluminationMCSDroppingTheLinkLeavesTheModuleDisconnected()
        {
            using var rig = new HardwareRig();
            Assert.Null(rig.Start());
            var module = rig.Illumination1.Device;
            module.IlluminationSettings.GetItem("Default").TranslationZ = 10;

            rig.IlluminationMCS.CloseConnections();

            Assert.Equal("Received error response from the MCS controller.", module.Set("Default").Error);
            Assert.Equal(DeviceStatus.Disconnected, module.DeviceStatus);
        }

        [Fact]
        public void MAC6000DroppingTheLinkLeavesTheWheelDisconnected()
        {
            using var rig = new HardwareRig();
            Assert.Null(rig.Start());
            var wheel = rig.EmissionWheel.Device;

            rig.MAC6000.CloseConnections();

            Assert.Equal("Cannot move filter wheel. Filter wheel controller did not respond.", wheel.Move("525/50").Error);
            Assert.Equal(DeviceStatus.Disconnected, wheel.DeviceStatus);
            // The next connect opens a new session.
            Assert.Null(wheel.Connect().Error);
            Assert.Null(wheel.Move("525/50").Error);
            Assert.Equal(2, rig.MAC6000.Slot(1));
        }

        [Fact]
        public void SerialWheelThatStopsAnsweringIsLeftDisconnected()
        {
            using var rig = new HardwareRig();
            Assert.Null(rig.Start());
            var wheel = rig.IlluminationWheel.Device;

            rig.SerialWheel.Silent = true;

            Assert.Equal("Could not move filter wheel to the specified position.", wheel.Move("ND 1.0").Error);
            Assert.Equal(DeviceStatus.Disconnected, wheel.DeviceStatus);
        }

        /// <summary>
        /// A DO channel's steps as "samples:level" pairs.
        /// </summary>
        private static string Levels(List<RTC1DOStep> steps) => string.Join(" ", steps.Select(step => step.Samples + ":" + step.Level));
    }
}
