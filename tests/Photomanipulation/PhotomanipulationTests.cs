/*
 * Checks the photomanipulation component over a light-sheet rig's settings. Freezing user settings
 * keeps the active position and region values at what they were when frozen, while later edits
 * only mark pending changes. A position editor evaluates its text fields into offsets that are
 * saved with the user settings. Remote commands keep the external base offsets apart from the
 * internal ones. Each test builds its own LightSheetRig and disposes it with using.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Photomanipulation.UI;
using Xunit;

namespace MicroscopeTests
{
    /// <summary>
    /// PHMAN of the shipped settings: the region "Line" (10 µm at 0°, 20 ms, 10 repetitions), base offsets 0,
    /// one position setting per stage position.
    /// </summary>
    public class PhotomanipulationTests
    {
        [Fact]
        public void ActivePositionAndRegionSettingsFollowTheStageAndStayFrozenUntilUnfrozen()
        {
            using var rig = new LightSheetRig();
            var photomanipulation = rig.Photomanipulation;
            // Adding a stage position gives it a photomanipulation position setting under the same
            // name, taken here as the last stage position name.
            rig.Stage.Device.AddNewPosition(0, 0, 0);
            var position = rig.Stage.Device.PositionSettings.Names.Last();
            var positionSettings = photomanipulation.PositionCoordinatesSettings.GetItem(position);
            positionSettings.Region = "Line";
            positionSettings.OffsetX = 5;

            // Freezing captures OffsetX 5 and the region's width of 10; the active getters report
            // those values until unfreeze, even after the edits below.
            photomanipulation.FreezeUserSettings();
            positionSettings.OffsetX = 9;
            photomanipulation.RegionSettings.GetItem("Line").Width = 50;

            Assert.Equal(5, photomanipulation.GetActivePositionSettings(position).OffsetX);
            Assert.Equal(10, photomanipulation.GetActiveRegionSettings("Line").Width);
            // The edits made after the freeze are what count as pending.
            Assert.True(photomanipulation.HasPendingChanges);
            photomanipulation.UnfreezeUserSettings();
            Assert.Equal(9, photomanipulation.GetActivePositionSettings(position).OffsetX);
            Assert.Equal(50, photomanipulation.GetActiveRegionSettings("Line").Width);
        }

        [Fact]
        public void PositionEditorSavesOffsetsThatAreSavedWithTheUserSettings()
        {
            using var rig = new LightSheetRig();
            var position = rig.Stage.Device.PositionSettings.Names.First();
            var viewModel = new PhotomanipulationViewModel(rig.Photomanipulation, rig.Services);
            viewModel.Update();
            // Update fills the list box from the settings; the editor for the first stage position
            // then needs its own Update before its fields are set.
            var editor = viewModel.PhotomanPositionSettingsListBox.Items.GetItem(position);
            editor.Update();

            // The position has no region yet.
            editor.OffsetXEdit = "2*3";
            // The edit fields take text: "2*3" is evaluated to 6, as the saved file shows below.
            editor.OffsetZEdit = "-1.5";
            editor.Save();

            // Null means success; the file is written under the rig's user directory with the
            // component name as prefix.
            Assert.Null(rig.Photomanipulation.SaveUserSettings(rig.UserDirectory));
            var saved = JObject.Parse(File.ReadAllText(Path.Combine(rig.UserDirectory, "PHMAN_PositionCoordinatesSettings.json")));
            var item = saved["Items"].Single(i => (string)i["Name"] == position);
            Assert.Equal(6.0, (double)item["OffsetX"]);
            Assert.Equal(-1.5, (double)item["OffsetZ"]);
            // No region was chosen, so Region is saved as an empty string.
            Assert.Equal("", (string)item["Region"]);
        }

        [Fact]
        public void BaseOffsetsSetRemotelyAreGotForTheirLaser()
        {
            using var rig = new LightSheetRig();
            var offsets = new { Scanner1Offset = 0.1, Scanner2Offset = -0.2, Scanner3Offset = 0.3, Scanner4Offset = 0.4 };

            // OffsetsInternal false addresses the external base offsets; the get without that
            // field reads the internal set, which keeps its shipped 0 offsets.
            var set = RemoteCommands.Send(rig.Photomanipulation, "OffsetsBaseSet", new { OffsetsBase = offsets, OffsetsInternal = false });
            var external = RemoteCommands.Send(rig.Photomanipulation, "OffsetsBaseGet", new { OffsetsInternal = false });
            var @internal = RemoteCommands.Send(rig.Photomanipulation, "OffsetsBaseGet");

            Assert.True((bool)set["Success"]);
            // DeepEquals compares all four scanner values exactly as they were sent.
            Assert.True(JToken.DeepEquals(JObject.FromObject(offsets), external["OffsetsBase"]));
            Assert.Equal(0.0, (double)@internal["OffsetsBase"]["Scanner2Offset"]);
        }
    }
}
