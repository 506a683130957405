/*
 * Runs the time-lapse controller end to end on a fresh TimeLapseRig per test, which is disposed by
 * using. Some tests first edit the rig's settings through its constructor callback. Each test
 * drives the controller either directly through Start or with JSON remote commands sent through
 * rig.Send. It then checks the stage moves recorded by the wrapping driver, the files written
 * under the storage path, and the command responses. Runs happen on the controller's own thread,
 * so tests poll with WaitUntilReady or WaitFor before checking state that the run produces.
 */
using System.IO;
using System.Linq;
using BitMiracle.LibTiff.Classic;
using MicroscopeCommon.Models.Settings;
using Newtonsoft.Json.Linq;
using TimeLapseController.Services.TimeLapseController.Models;
using Xunit;

namespace MicroscopeTests
{
    /// <summary>
    /// The time-lapse controller running on the software drivers of the microscope it starts with (TimeLapseRig).
    /// </summary>
    public class TimeLapseControllerTests
    {
        /// <summary>
        /// The stage positions of the rig's stack: planes 1 to 3 lie 2 above, at and 2 below a position.
        /// </summary>
        private static readonly (double X, double Y, double Z)[] StackMoves =
        {
            (0, 0, 2), (0, 0, 0), (0, 0, -2), (100, 50, 12), (100, 50, 10), (100, 50, 8)
        };

        /// <summary>
        /// Default rig: 2 repetitions, 2 positions, a 3-plane stack and channels GFP and RFP. That
        /// gives 2×2×2 = 8 stack files of 3 planes each.
        /// </summary>
        [Fact]
        public void ClassicRunSavesEveryStackAndTheSettingsIntoTheExperimentDirectory()
        {
            using var rig = new TimeLapseRig();

            Assert.Null(rig.Controller.Start());
            rig.WaitUntilReady();

            Assert.Equal(TimeLapseControllerStatus.Ready, rig.Controller.State.Status);
            // Each time point repeats the six plane positions in order, so two repetitions give 12
            // recorded moves.
            Assert.Equal(StackMoves.Concat(StackMoves), rig.StageDriver.Moves);
            var experiment = rig.Controller.ExperimentDirectory;
            // The experiment directory sits directly in the storage path, and its name ends with
            // "_" plus the experiment name "Test".
            Assert.Equal(rig.StoragePath, Path.GetDirectoryName(experiment));
            Assert.EndsWith("_Test", experiment);
            // Relative paths with forward slashes compare the same on Windows and Unix, and they
            // are sorted to match the expected orderby.
            var images = Directory.GetFiles(experiment, "*.tif", SearchOption.AllDirectories)
                                  .Select(f => Path.GetRelativePath(experiment, f).Replace('\\', '/')).OrderBy(f => f);
            // The directory pattern "[P]_[S]" yields position plus profile name, and "[CH]_T[T]"
            // yields channel plus a four-digit time point. Files ending in "empty.tif" are left
            // out of the comparison.
            Assert.Equal(from position in new[] { "Position 1", "Position 2" }
                         from channel in new[] { "GFP", "RFP" }
                         from timePoint in new[] { "0001", "0002" }
                         orderby position, channel, timePoint
                         select $"{position}_Embryo/{channel}_T{timePoint}.tif", images.Where(f => !f.EndsWith("empty.tif")));
            using (var tiff = Tiff.Open(Path.Combine(experiment, "Position 2_Embryo", "RFP_T0002.tif"), "r"))
            {
                // In the OME-TIFF stack format each of the 3 planes is one TIFF directory.
                Assert.Equal(3, tiff.NumberOfDirectories());
            }
            // Every component owning user settings must leave at least one copy named after that
            // component in the experiment directory. The cast to IComponent supplies the name.
            foreach (var owner in rig.Components.OfType<IUserSettingsOwner>())
            {
                Assert.NotEmpty(Directory.GetFiles(experiment, ((MicroscopeCommon.Services.Components.IComponent)owner).Name + "_*.json"));
            }
            var savedSettings = JObject.Parse(File.ReadAllText(Path.Combine(experiment, "TLAPSE_AcquisitionSettings.json")));
            Assert.Equal("Embryo", (string)savedSettings["SettingsProfiles"][0]["Name"]);
        }

        [Fact]
        public void SnapReturnsAfterOneImageSetAndSavesNothing()
        {
            using var rig = new TimeLapseRig();
            var camera = ((Camera.CameraComponent)rig.Components.Single(c => c.Name == "CAM")).Device;

            // The panel selects the first profile; here its second channel is selected.
            Assert.Equal(0, rig.Controller.SelectionContext.SelectedSettingsProfile);
            // Index 1 picks RFP, because the profile lists GFP first.
            rig.Controller.SelectionContext.SelectedChannel = 1;

            var response = rig.Send("Snap");

            Assert.True((bool)response["Success"], (string)response["ErrorMessage"]);
            Assert.True(camera.Buffer.HasAcquiredAllImages());
            // Only the selected channel is acquired, one image.
            Assert.Equal(new[] { "RFP" }, camera.Buffer.Metadata.ChannelNames);
            Assert.Equal(1, camera.Buffer.GetAcquiredImageCount(0));
            // Snap does not move the stage.
            Assert.Empty(rig.StageDriver.Moves);
            // Autosave is on, yet the storage folder is never created, which shows Snap wrote
            // nothing.
            Assert.False(Directory.Exists(rig.StoragePath));
        }

        [Fact]
        public void PauseAfterPositionWaitsForContinueAndReportsWhere()
        {
            using var rig = new TimeLapseRig();

            // "PauseAfterPositionAcquired" and "PauseAfterPosition" are both accepted command
            // names, as the last test also shows.
            Assert.True((bool)rig.Send("PauseAfterPositionAcquired")["Success"]);
            Assert.True((bool)rig.Send("Start")["Success"]);

            // WaitForPause blocks up to Timeout milliseconds and reports where the run paused and
            // whether the wait timed out.
            var pause = rig.Send("WaitForPause", new { Timeout = 10000 });
            Assert.Equal(("Position 1", 1, false), ((string)pause["Position"], (int)pause["TimePoint"], (bool)pause["Timeout"]));
            // 3 moves are the three planes of Position 1 at time point 1; the pause comes right
            // after them.
            Assert.Equal(3, rig.StageDriver.Moves.Count);
            Assert.True((bool)rig.Send("ContinueFromPause")["Success"]);

            pause = rig.Send("WaitForPause", new { Timeout = 10000 });
            Assert.Equal(("Position 2", 1, false), ((string)pause["Position"], (int)pause["TimePoint"], (bool)pause["Timeout"]));
            // Switching pausing off before continuing lets the rest of the run go through
            // unpaused.
            Assert.True((bool)rig.Send("NoPauseAfterPosition")["Success"]);
            Assert.True((bool)rig.Send("ContinueFromPause")["Success"]);

            // The second time point runs through; waiting ends with the run.
            pause = rig.Send("WaitForPause", new { Timeout = 10000 });
            Assert.True((bool)pause["Timeout"]);
            rig.WaitUntilReady();
            // 12 = 2 time points × 2 positions × 3 planes, so pausing neither skipped nor repeated
            // any move.
            Assert.Equal(12, rig.StageDriver.Moves.Count);
            Assert.Equal("Cannot execute ContinueFromPause command: Time-lapse is not running.",
                         (string)rig.Send("ContinueFromPause")["ErrorMessage"]);
            // A timeout of -2 is refused with Success false.
            Assert.False((bool)rig.Send("WaitForPause", new { Timeout = -2 })["Success"]);
        }

        [Fact]
        public void StopEndsARunEarly()
        {
            // 100 repetitions 60 s apart keep the run alive far past the test, so only Stop can
            // end it. Replace matches exact text in the constant and silently changes nothing if
            // that text differs.
            using var rig = new TimeLapseRig(r => r.WriteUserSettings("TLAPSE_AcquisitionSettings.json",
                TimeLapseRig.AcquisitionSettings.Replace("\"Repetitions\": 2", "\"Repetitions\": 100").Replace("\"TimeInterval\": 0.3", "\"TimeInterval\": 60")));

            Assert.Null(rig.Controller.Start());
            // Waiting is the state between time points, reached here after time point 1.
            TimeLapseRig.WaitFor(() => rig.Controller.State.Status == TimeLapseControllerStatus.Waiting);
            Assert.True((bool)rig.Send("Stop")["Success"]);

            // The checks follow Stop without polling; the command and status are already Ready
            // when it returns.
            Assert.Equal(TimeLapseControllerCommand.Ready, rig.Controller.Command);
            Assert.Equal(TimeLapseControllerStatus.Ready, rig.Controller.State.Status);
            // Only the first time point's six moves happened.
            Assert.Equal(StackMoves, rig.StageDriver.Moves);
            Assert.Empty(Directory.GetFiles(rig.Controller.ExperimentDirectory, "*_T0002.tif", SearchOption.AllDirectories));
        }

        [Fact]
        public void PhotomanipulationRunsOnlyAtTheChosenTimePointsAndPositions()
        {
            using var rig = new TimeLapseRig(r =>
            {
                // Both positions get an offset of (5, 6, 0) and a "Line" region for
                // photomanipulation.
                r.WriteUserSettings("PHMAN_PositionCoordinatesSettings.json", @"{ ""Items"": [
                    { ""Name"": ""Position 1"", ""OffsetX"": 5.0, ""OffsetY"": 6.0, ""OffsetZ"": 0.0, ""Region"": ""Line"" },
                    { ""Name"": ""Position 2"", ""OffsetX"": 5.0, ""OffsetY"": 6.0, ""OffsetZ"": 0.0, ""Region"": ""Line"" } ],
                    ""Version"": ""3.0.0.0"" }");
                r.WriteUserSettings("TLAPSE_AcquisitionSettings.json", TimeLapseRig.AcquisitionSettings
                    .Replace("\"Repetitions\": 2", "\"Repetitions\": 3").Replace("\"TimeInterval\": 0.3", "\"TimeInterval\": 0.1"));
            });
            // Photomanipulation is limited to Position 2 at time point 2, before the run starts.
            var response = rig.Send("SetPhotomanipulationSettings", new { Positions = new[] { "Position 2" }, TimePoints = new[] { 2 } });
            Assert.True((bool)response["Success"], (string)response["ErrorMessage"]);

            Assert.Null(rig.Controller.Start());
            rig.WaitUntilReady();

            Assert.Null(rig.Controller.State.ErrorMessage);
            // After time point 2's stacks there is exactly one extra move, to (95, 44, 10):
            // Position 2 at (100, 50, 10) minus the offset (5, 6, 0). Position 1 and the other
            // time points get none.
            Assert.Equal(StackMoves.Concat(StackMoves).Append((95, 44, 10)).Concat(StackMoves), rig.StageDriver.Moves);
        }

        [Fact]
        public void RemoteCommandsReadAndChangeTheSettingsAndNameUnknownOnes()
        {
            using var rig = new TimeLapseRig();

            var acquisition = rig.Send("GetAcquisitionSettings");
            // These values come from TimeLapseRig.AcquisitionSettings.
            Assert.Equal((0.3, 2, "Test"), ((double)acquisition["TimeInterval"], (int)acquisition["Repetitions"], (string)acquisition["ExperimentName"]));
            Assert.True((bool)rig.Send("SetAcquisitionSettings", new { TimeInterval = 1.5, Repetitions = 4, ExperimentName = "Renamed" })["Success"]);
            Assert.Equal((1.5, 4, "Renamed"), (rig.Controller.AcquisitionSettings.TimeInterval, rig.Controller.AcquisitionSettings.Repetitions,
                                               rig.Controller.AcquisitionSettings.ExperimentName));
            // Device names under SettableDeviceSettings must exist.
            AssertError(rig.Send("SetAcquisitionSettings", new { SettableDeviceSettings = new { NOPE = "Default" } }), "Device 'NOPE' does not exist.");

            Assert.Equal(new[] { "Embryo", "Settings 2", "Settings 3", "Settings 4" }, rig.Send("GetSettingsProfileNames")["Names"].Values<string>());
            var profile = rig.Send("GetSettingsProfile", new { Name = "Embryo" });
            // A profile with no position list reports Positions as JSON null.
            Assert.Equal(("Stack", "View1", JTokenType.Null), ((string)profile["ZStack"], (string)profile["Views"], profile["Positions"].Type));
            AssertError(rig.Send("GetSettingsProfile", new { Name = "Larva" }), "Settings profile 'Larva' does not exist.");
            // NewName renames the profile and IsSinglePlane clears its z-stack, so the old name
            // "Embryo" is no longer found afterwards.
            Assert.True((bool)rig.Send("SetSettingsProfile", new { Name = "Embryo", NewName = "Larva", IsSinglePlane = true, Positions = new[] { "Position 2" } })["Success"]);
            var larva = rig.Controller.AcquisitionSettings.SettingsProfiles[0];
            Assert.Equal(("Larva", null, "Position 2"), (larva.Name, larva.ZStack, larva.Positions.Single()));
            AssertError(rig.Send("SetSettingsProfile", new { Name = "Embryo", Enabled = false }), "Settings profile 'Embryo' does not exist.");
            // Only the z-stack "Stack" is defined in the rig.
            AssertError(rig.Send("SetSettingsProfile", new { Name = "Larva", ZStack = "Deep" }), "Z-Stack settings 'Deep' do not exist.");

            // Only the first two names are compared; the list may hold more.
            Assert.Equal(new[] { "GFP", "RFP" }, rig.Send("GetChannelSettingsNames", new { SettingsProfile = "Larva" })["Names"].Values<string>().Take(2));
            AssertError(rig.Send("GetChannelSettingsNames", new { SettingsProfile = "Embryo" }), "Settings profile 'Embryo' does not exist.");
            var channel = rig.Send("GetChannelSettings", new { SettingsProfile = "Larva", Name = "GFP" });
            // Channel device settings come back as a name-to-setting map under
            // SettableDeviceSettings.
            Assert.Equal(("Green", "488 nm", "Default"), ((string)channel["Color"], (string)channel["Illumination"], (string)channel["SettableDeviceSettings"]["ILUM1"]));
            AssertError(rig.Send("GetChannelSettings", new { SettingsProfile = "Larva", Name = "CFP" }), "Channel settings 'CFP' do not exist in settings profile 'Larva'.");
            // The color name is parsed into ImageColor, as the next check shows.
            Assert.True((bool)rig.Send("SetChannelSettings", new { SettingsProfile = "Larva", Name = "GFP", Color = "Cyan", Exposure = "Side 2", AcquireNthTimePoint = 2 })["Success"]);
            var gfp = larva.Channels[0];
            Assert.Equal((ImageIO.Models.ImageColor.Cyan, "Side 2", 2), (gfp.Color, gfp.Exposure, gfp.AcquireNthTimePoint));
            AssertError(rig.Send("SetChannelSettings", new { SettingsProfile = "Larva", Name = "GFP", Illumination = "405 nm" }), "Illumination settings '405 nm' do not exist.");
            // AcquireNthTimePoint must come from the fixed list in the message, so 5 is refused.
            AssertError(rig.Send("SetChannelSettings", new { SettingsProfile = "Larva", Name = "GFP", AcquireNthTimePoint = 5 }),
                        "AcquireNthTimePoint must be one of 1, 2, 3, 4, 6, 8, 10, 12, 18, 24, 0.");

            var photomanipulation = rig.Send("GetPhotomanipulationSettings");
            Assert.Equal(("488 nm", 0, 0), ((string)photomanipulation["Illumination"], photomanipulation["Positions"].Count(), photomanipulation["TimePoints"].Count()));
            // ApplyNow carries the change into ActiveAcquisitionSettings as well as
            // AcquisitionSettings.
            Assert.True((bool)rig.Send("SetPhotomanipulationSettings", new { PositionsAll = true, TimePoints = new[] { 2, 3 }, IlluminationIntensityExternal = 0.0, ApplyNow = true })["Success"]);
            Assert.True(rig.Controller.ActiveAcquisitionSettings.Photomanipulation.PositionsAll);
            Assert.Equal(new[] { 2, 3 }, rig.Controller.AcquisitionSettings.Photomanipulation.TimePoints);
            AssertError(rig.Send("SetPhotomanipulationSettings", new { IlluminationFilter = "UV" }), "Illumination filter 'UV' does not exist.");
            // The rig defines only Position 1 and Position 2.
            AssertError(rig.Send("SetPhotomanipulationSettings", new { Positions = new[] { "Position 3" } }), "Position 'Position 3' does not exist.");

            // The pause command has two names, and so does its opposite; each pair sets the same
            // flag.
            Assert.True((bool)rig.Send("PauseAfterPosition")["Success"]);
            Assert.True(rig.Controller.PauseAfterPositionAcquired);
            Assert.True((bool)rig.Send("NoPauseAfterPositionAcquired")["Success"]);
            Assert.False(rig.Controller.PauseAfterPosition);
            // Without a run the experiment directory is an empty string.
            Assert.Equal("", (string)rig.Send("GetExperimentDirectory")["ExperimentDirectory"]);
        }

        /// <summary>
        /// A failed command reports Success false plus the exact message.
        /// </summary>
        private static void AssertError(JObject response, string errorMessage)
        {
            Assert.False((bool)response["Success"]);
            Assert.Equal(errorMessage, (string)response["ErrorMessage"]);
        }
    }
}
