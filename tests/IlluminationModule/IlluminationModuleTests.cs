/*
 * Tests of the ILUM1 illumination device in a fresh LightSheetRig that each test disposes at its
 * end. The tests cover presets set with and without a stage position, base offsets and preset data
 * sent as remote commands, the text description of a preset, frozen user settings and what gets
 * saved, refusals of unknown names and duplicate branches, and the editor view model's min/max
 * check. Most tests change a preset or alignment to a value that differs from the shipped zeros,
 * so each assertion shows which source the device applied.
 */
using System.IO;
using System.Linq;
using IlluminationModule.UI;
using MicroscopeCommon.Services.Devices;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MicroscopeTests
{
    /// <summary>
    /// ILUM1 of the shipped settings: software driver with 3 branches, objective corrections 0, the preset
    /// "Default" (branch 1, all 0) applied on connect, base offsets 0 for branch 1.
    /// </summary>
    public class IlluminationModuleTests
    {
        [Fact]
        public void PresetAppliedAtAStagePositionTakesThatPositionsAlignment()
        {
            using var rig = new LightSheetRig();
            var device = rig.Illumination1.Device;
            // The test takes the last position name as the one just added.
            rig.Stage.Device.AddNewPosition(0, 0, 0);
            var position = rig.Stage.Device.PositionSettings.Names.Last();
            var alignment = device.PositionAlignmentSettings.GetItem(position);
            alignment.TranslationZ = 4;
            alignment.Enable = true;
            // The alignment's 4 and the preset's 1.5 differ, so CurrentTranslationZ shows which of
            // the two the device applied.
            device.IlluminationSettings.GetItem("Default").TranslationZ = 1.5;

            // As the time-lapse engine sets a settable device at a position.
            Assert.Null(((ISettableDevice)device).Set("Default", position).Error);
            // With a position, the device records it and takes Z from that position's alignment,
            // giving 4 and not the preset's 1.5.
            Assert.Equal(position, device.CurrentPosition);
            Assert.Equal(4, device.CurrentTranslationZ);

            // The same preset set without a position clears CurrentPosition and goes back to the
            // preset's own Z of 1.5.
            Assert.Null(device.Set("Default").Error);
            Assert.Null(device.CurrentPosition);
            Assert.Equal(1.5, device.CurrentTranslationZ);
        }

        [Fact]
        public void BaseOffsetsSetRemotelyAreGotAndAppliedToTheirBranch()
        {
            using var rig = new LightSheetRig();
            // The anonymous object's property names become the JSON fields of one base-offset
            // entry for branch 1, the branch the Default preset uses.
            var offsets = new { Branch = 1, Scanner1Offset = 0.5, Scanner2Offset = -0.25, Scanner3Offset = 1.0, Scanner4Offset = 2.0 };

            var set = RemoteCommands.Send(rig.Illumination1, "OffsetsBaseSet", new { OffsetsBase = new[] { offsets } });
            var got = RemoteCommands.Send(rig.Illumination1, "OffsetBaseGet");

            Assert.True((bool)set["Success"]);
            // DeepEquals compares the whole array as JSON, so the answer must hold exactly the one
            // entry sent, with the same numbers.
            Assert.True(JToken.DeepEquals(JArray.FromObject(new[] { offsets }), got["OffsetsBase"]));
            // Base offsets take effect on the next Set of a branch-1 preset; the preset's own
            // values are all 0, so the current offsets equal the base ones sent.
            Assert.Null(rig.Illumination1.Device.Set("Default").Error);
            Assert.Equal(-0.25, rig.Illumination1.Device.CurrentScanner2Offset);
            Assert.Equal(2.0, rig.Illumination1.Device.CurrentScanner4Offset);
        }

        [Fact]
        public void RemoteCommandsAnswerWithTheirResponses()
        {
            using var rig = new LightSheetRig();
            var position = rig.Stage.Device.PositionSettings.Names.First();

            var set = RemoteCommands.Send(rig.Illumination1, "IlluminationSet",
                                          new { Name = "Default", TranslationX = 5.0, TranslationZ = 2.0, SetDevice = true });
            var get = RemoteCommands.Send(rig.Illumination1, "IlluminationGet", new { Name = "Default" });
            var current = RemoteCommands.Send(rig.Illumination1, "CurrentIlluminationGet");
            var alignmentSet = RemoteCommands.Send(rig.Illumination1, "PositionAlignmentSet",
                                                   new { Name = position, TranslationZ = 3.0, Enable = true });
            var alignmentGet = RemoteCommands.Send(rig.Illumination1, "PositionAlignmentGet", new { Name = position });

            Assert.True((bool)set["Success"]);
            // Time is only checked to be present as a number.
            Assert.NotNull((double?)set["Time"]);
            Assert.Equal(5.0, (double)get["TranslationX"]);
            Assert.Equal(2.0, (double)get["TranslationZ"]);
            Assert.Equal("Default", (string)current["Name"]);
            Assert.Equal(5.0, (double)current["TranslationX"]);
            Assert.Equal(2.0, (double)current["TranslationZ"]);
            Assert.True((bool)alignmentSet["Success"]);
            Assert.Equal(position, (string)alignmentGet["Name"]);
            Assert.Equal(3.0, (double)alignmentGet["TranslationZ"]);
            Assert.True((bool)alignmentGet["Enable"]);
        }

        [Fact]
        public void SettingsDescriptionListsThePresetsGeometry()
        {
            using var rig = new LightSheetRig();
            var preset = rig.Illumination1.Device.IlluminationSettings.GetItem("Default");
            preset.TranslationX = 12.34;
            preset.RotationZ = -0.5;

            Assert.Null(rig.Illumination1.Device.GetSettingsDescription("Default", out var description));
            // Translations are shown with at most one decimal, so 12.34 becomes 12.3, and 0 is
            // written as 0, not 0.0.
            Assert.Equal("transl. X: 12.3µm, rot. X: 0deg, transl. Z: 0µm, rot. Z: -0.5deg", description);
        }

        [Fact]
        public void FrozenPresetsAreAppliedAndSavedUntilUnfrozen()
        {
            using var rig = new LightSheetRig();
            var device = rig.Illumination1.Device;

            // While frozen, edits to presets are kept but not applied: Set leaves Z at 0 and the
            // edit counts as a pending change.
            device.FreezeUserSettings();
            device.IlluminationSettings.GetItem("Default").TranslationZ = 7;
            Assert.Null(device.Set("Default").Error);
            Assert.Equal(0, device.CurrentTranslationZ);
            Assert.True(device.HasPendingChanges);
            // The file written while frozen holds the frozen value 0, not the edited 7.
            Assert.Null(device.SaveUserSettings(rig.UserDirectory));
            device.UnfreezeUserSettings();
            // After unfreezing, the same Set applies the edited 7.
            Assert.Null(device.Set("Default").Error);

            Assert.Equal(7, device.CurrentTranslationZ);
            var saved = JObject.Parse(File.ReadAllText(Path.Combine(rig.UserDirectory, "ILUM1_IlluminationSettings.json")));
            Assert.Equal(0, (double)saved["Items"][0]["TranslationZ"]);
        }

        [Fact]
        public void AnUnknownPresetNameIsRefused()
        {
            using var rig = new LightSheetRig();

            var get = RemoteCommands.Send(rig.Illumination1, "IlluminationGet", new { Name = "None" });

            // The device's Set and the remote IlluminationGet report the failure with different
            // messages, and the failed Set leaves the preset applied on connect current.
            Assert.Equal("Settings 'None' does not exit.", rig.Illumination1.Device.Set("None").Error);
            Assert.Equal("Default", rig.Illumination1.Device.CurrentIllumination);
            Assert.False((bool)get["Success"]);
            Assert.Equal("Illumination settings 'None' does not exist.", (string)get["ErrorMessage"]);
        }

        [Fact]
        public void DuplicateBranchesInOffsetsBaseSetAreRefusedAndTheOffsetsKept()
        {
            using var rig = new LightSheetRig();
            var offsets = new { Branch = 1, Scanner1Offset = 0.5, Scanner2Offset = 0.0, Scanner3Offset = 0.0, Scanner4Offset = 0.0 };

            // Sending branch 1 twice refuses the whole set.
            var set = RemoteCommands.Send(rig.Illumination1, "OffsetsBaseSet", new { OffsetsBase = new[] { offsets, offsets } });

            Assert.False((bool)set["Success"]);
            Assert.Equal("Base offset for branch 1 defined more than once.", (string)set["ErrorMessage"]);
            // Assert.Single also checks that the device still has exactly one base offset, whose
            // value is still the shipped 0.
            Assert.Equal(0.0, Assert.Single(rig.Illumination1.Device.OffsetsBase).Scanner1Offset);
        }

        [Fact]
        public void AValueOutsideMinMaxNeedsTheBypassPermission()
        {
            using var rig = new LightSheetRig();
            var preset = rig.Illumination1.Device.IlluminationSettings.GetItem("Default");
            var editor = new IlluminationSettingsViewModel(preset, rig.Services);
            editor.Update();

            // 25 is outside the allowed range, so without the permission Save leaves the preset at
            // 0.
            editor.TranslationZEdit = "25";
            editor.Save();
            Assert.Equal(0, preset.TranslationZ);

            // As the service menu's "Bypass min/max validation" does.
            rig.Services.PermissionManager.SetPermission(IlluminationSettingsViewModel.BypassMinMaxValidationPermission, true);
            // Update is called again so the editor sees the permission; the edit of 25 is still
            // there and now saves.
            editor.Update();
            editor.Save();
            Assert.Equal(25, preset.TranslationZ);
        }
    }
}
