/*
 * Checks the programs the acquisition controller hands its driver when it runs from the shipped
 * light-sheet settings. Each test builds a LightSheetRig, whose RecordingDriver keeps every
 * AcquisitionCommand passed to Acquire, then calls the device or a remote command and reads the
 * kept programs back. Durations are in microseconds: the 10 ms readout appears as 10000. Digital
 * channels are compared as strings from Levels, one duration:level pair per step, and AssertLength
 * checks that every analog and digital channel of a program spans the same total time.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AcquisitionController.Services.Drivers.Models;
using AcquisitionController.UI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MicroscopeTests
{
    /// <summary>
    /// The acquisition controller of the shipped settings (ILM_2, channels: scanners AO 0-3, lasers 488/561/638
    /// AO 4-6 and DO 3-5, cameras DO 0-1, frame DO 2, UV ablation DO 8; camera readout 10 ms).
    /// </summary>
    public class AcquisitionControllerTests
    {
        [Fact]
        public void AcquireOnILM1HandsTheDriverOneProgramFollowingTheExposurePreset()
        {
            // The model is switched in ACQ_Component.json before the rig starts, so the controller
            // builds one program instead of the readout-and-acquisition pair of the next test.
            using var rig = new LightSheetRig("ACQ", json => json["MicroscopeModel"] = "ILM_1");

            Assert.Null(rig.Acquisition.Device.Acquire("488 nm", "Side 1", true, false).Error);

            // 10 ms readout before and after the 20 ms exposure, and 5 µs for the frame line's fall.
            var program = Assert.Single(rig.Driver.Programs);
            // 40005 = 10000 readout + 20000 exposure + 10000 readout + 5 for the fall.
            AssertLength(program, 40005);
            // Camera 1 (DO 0) is high for the first 30000 µs, while camera 2 (DO 1) stays low
            // throughout.
            Assert.Equal("10000:1 20000:1 10005:0", Levels(program.DO[0]));
            Assert.Equal("10000:0 20000:0 10005:0", Levels(program.DO[1]));
            // Only the 488 line (DO 3) is lit, and only for the 20000 µs exposure; the 561 line
            // (DO 4) stays dark.
            Assert.Equal("10000:0 20000:1 10005:0", Levels(program.DO[3]));
            Assert.Equal("10000:0 20000:0 10005:0", Levels(program.DO[4]));
            // The frame line (DO 2) is one 40000 µs high step followed by the 5 µs fall.
            Assert.Equal("40000:1 5:0", Levels(program.DO[2]));
            // Side 2 is off in the preset: its scanner is parked at Illumin2Scanner1Disabled.
            Assert.All(program.AO[2], step => Assert.Equal(-5.0, step.Vo));
        }

        [Fact]
        public void AcquireOnILM2HandsTheDriverAReadoutAndAnAcquisitionFollowingTheExposurePreset()
        {
            using var rig = new LightSheetRig();

            Assert.Null(rig.Acquisition.Device.Acquire("488 nm", "Both sides", true, true).Error);

            // ILM_2 is the shipped model, so two programs arrive, the readout first; it is 20005 =
            // 20000 + 5 long, with the laser dark throughout.
            Assert.Equal(2, rig.Driver.Programs.Count);
            var readout = rig.Driver.Programs[0];
            AssertLength(readout, 20005);
            Assert.Equal("20005:0", Levels(readout.DO[3]));
            // Both sides: 10 ms each with 5 ms between them for the scanners to cross over.
            var acquisition = rig.Driver.Programs[1];
            AssertLength(acquisition, 25005);
            // 25005 = 10000 + 5000 + 10000 + 5.
            Assert.Equal("10000:1 5000:0 10000:1 5:0", Levels(acquisition.DO[3]));
            Assert.Equal("10000:0 5000:0 10000:0 5:0", Levels(acquisition.DO[4]));
            // Camera 1 stays high across both sides as a single 25000 µs step.
            Assert.Equal("25000:1 5:0", Levels(acquisition.DO[0]));
        }

        [Fact]
        public void PulsedIlluminationSplitsTheLaserLineIntoFivePulses()
        {
            using var rig = new LightSheetRig();
            rig.Acquisition.Device.PulsedIlluminationEnabled = true;

            Assert.Null(rig.Acquisition.Device.Acquire("488 nm", "Side 1", true, true).Error);

            var acquisition = rig.Driver.Programs[1];
            AssertLength(acquisition, 20005);
            // The 20000 µs exposure keeps its length, but the laser line is high in five separate
            // steps.
            Assert.Equal(5, acquisition.DO[3].Count(step => step.DO == 1));
        }

        [Fact]
        public void LaserAblateUVGivesTheRequestedNumberOfPulses()
        {
            using var rig = new LightSheetRig();

            Assert.Null(rig.Acquisition.Device.LaserAblateUV(3).Error);

            var program = Assert.Single(rig.Driver.Programs);
            AssertLength(program, 3000);
            // Each pulse is 100 µs on and 900 µs off on the UV line (DO 8), so three pulses fill
            // 3000 µs, and no readout program comes before them.
            Assert.Equal("100:1 900:0 100:1 900:0 100:1 900:0", Levels(program.DO[8]));
        }

        [Fact]
        public void PhotomanipulateSweepsTheRegionOfTheActivePosition()
        {
            // InternalOffsetX = 1 in the PHMAN settings moves the sweep centre, as the -X term in
            // the scanner check below shows.
            using var rig = new LightSheetRig("PHMAN", json => json["InternalOffsetX"] = 1.0);
            rig.Stage.Device.AddNewPosition(0, 0, 0);
            var position = rig.Stage.Device.PositionSettings.Names.Last();
            rig.Photomanipulation.PositionCoordinatesSettings.GetItem(position).Region = "Line";

            // As the time-lapse engine photomanipulates at a position.
            var region = rig.Photomanipulation.GetActiveRegionSettings(rig.Photomanipulation.GetActivePositionSettings(position).Region);
            Assert.Null(rig.Acquisition.Device.Photomanipulate("488 nm", region, true, 0).Error);

            // Start, one sweep per repetition, stop.
            Assert.Equal(1 + region.Repetitions + 1, rig.Driver.Programs.Count);
            var sweep = rig.Driver.Programs[1];
            AssertLength(sweep, 30000);
            // The 10 µm line at 0° is swept on scanner 2 by 10 µm × 0.02 V/µm around -X × 0.02 V.
            var scanner2 = sweep.AO[1][0];
            Assert.Equal(20000, scanner2.T);
            // Trace: the centre is -1 × 0.02 = -0.02 V and half the 10 µm line is 5 × 0.02 = 0.1
            // V, so the ramp starts at -0.12 V and reaches 0.08 V after T = 20000, that is, Vd =
            // 1e-5 V per µs.
            Assert.Equal(-0.12, scanner2.Vo, 9);
            Assert.Equal(0.08, scanner2.Vo + scanner2.Vd * scanner2.T, 9);
            // Scanner 1 (AO 0) does not ramp for a line at 0°.
            Assert.Equal(0.0, sweep.AO[0][0].Vd);
            // The 488 line is lit for the 20000 µs sweep, then dark for the remaining 10000 µs.
            Assert.Equal("20000:1 10000:0", Levels(sweep.DO[3]));
        }

        [Fact]
        public void RemoteAcquireAndLaserAblateUVAnswerWithTheTaskResult()
        {
            using var rig = new LightSheetRig();

            var acquire = RemoteCommands.Send(rig.Acquisition, "Acquire",
                                              new { IlluminationSettings = "561 nm", ExposureSettings = "Side 2" });
            var ablate = RemoteCommands.Send(rig.Acquisition, "LaserAblateUV", new { PulseCount = 2 });

            Assert.True((bool)acquire["Success"]);
            Assert.NotNull((double?)acquire["Time"]);
            Assert.True((bool)ablate["Success"]);
            // Acquire on ILM_2 gives two programs (readout and acquisition) and the ablation a
            // third, so DO 8 of Programs[2] carries the 2 UV pulses.
            Assert.Equal(3, rig.Driver.Programs.Count);
            Assert.Equal(2, rig.Driver.Programs[2].DO[8].Count(step => step.DO == 1));
        }

        [Fact]
        public void FrozenPresetsAreAcquiredAndSavedUntilUnfrozen()
        {
            using var rig = new LightSheetRig();
            var device = rig.Acquisition.Device;

            device.FreezeUserSettings();
            // While frozen, the 50 ms edit is pending: the acquisition still uses 20 ms
            // (Programs[1] is 20005 long) and the saved file keeps 20. After unfreezing, the next
            // acquisition uses 50 ms (Programs[3] is 50005 long).
            device.ExposureSettings.GetItem("Side 1").ExposureTime = 50;
            Assert.Null(device.Acquire("488 nm", "Side 1", true, true).Error);
            Assert.True(device.HasPendingChanges);
            Assert.Null(device.SaveUserSettings(rig.UserDirectory));
            device.UnfreezeUserSettings();
            Assert.Null(device.Acquire("488 nm", "Side 1", true, true).Error);

            AssertLength(rig.Driver.Programs[1], 20005);
            AssertLength(rig.Driver.Programs[3], 50005);
            var saved = JObject.Parse(File.ReadAllText(Path.Combine(rig.UserDirectory, "ACQ_ExposureSettings.json")));
            Assert.Equal(20, (int)saved["Items"].Single(item => (string)item["Name"] == "Side 1")["ExposureTime"]);
        }

        [Fact]
        public void IlluminationPresetEditorSavesEachLaserIntensity()
        {
            using var rig = new LightSheetRig();
            var model = rig.Acquisition.Device.IlluminationSettings.GetItem("561 nm");
            var editor = new IlluminationSettingsViewModel(model, rig.Services, rig.Acquisition.Device.IlluminationNames,
                                                           rig.Acquisition.Device.IlluminationLabels);
            editor.Update();

            // An empty intensity switches the laser off; 0, as loaded, is outside 1-100 %.
            editor.IlluminationIntensities.Single(i => i.Name == "488").IntensityEdit = "";
            // The edit field takes an expression: "20+5" is saved as 25, while 561, left unedited,
            // keeps its 10.
            editor.IlluminationIntensities.Single(i => i.Name == "638").IntensityEdit = "20+5";
            editor.Save();

            Assert.Equal(new Dictionary<string, double> { ["488"] = 0, ["561"] = 10, ["638"] = 25 }, model.IlluminIntensities);
        }

        [Fact]
        public void AcquireWithAnUnknownPresetIsRefused()
        {
            using var rig = new LightSheetRig();

            // An unknown preset is refused before anything reaches the driver, so no program is
            // kept.
            Assert.Equal("Exposure settings 'None' does not exit.", rig.Acquisition.Device.Acquire("488 nm", "None", true, true).Error);
            Assert.Empty(rig.Driver.Programs);
        }

        /// <summary>
        /// Every channel's steps add up to the program's length.
        /// </summary>
        private static void AssertLength(AcquisitionCommand program, int length)
        {
            // The T values of each AO and DO channel must sum to the given length, so a channel
            // with a step too many or too few fails here.
            Assert.All(program.AO, channel => Assert.Equal(length, channel.Sum(step => step.T)));
            Assert.All(program.DO, channel => Assert.Equal(length, channel.Sum(step => step.T)));
        }

        private static string Levels(List<AcquisitionDOCommand> channel)
        {
            // For example, steps (10000, 1) and (20000, 0) become "10000:1 20000:0".
            return string.Join(" ", channel.Select(step => step.T + ":" + step.DO));
        }
    }
}
