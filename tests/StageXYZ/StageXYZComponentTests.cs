/*
 * Starts the stage component over a DeviceComponentRig whose folder the constructor fills with
 * component, device, position and z-stack settings. The tests then drive the stage's device, view
 * model editors, virtual hand controller and remote commands against the software driver. Start
 * writes the driver file with a chosen delay, so tests that watch a move in progress can slow the
 * driver down. Helpers read the driver's position by reconnecting, move and wait, and poll a
 * condition for up to three seconds while the device's periodic checks catch up. The rig is
 * disposed with each test instance, which deletes the folder and disposes the device.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using MicroscopeCommon.Services.Devices;
using Newtonsoft.Json.Linq;
using StageXYZ;
using StageXYZ.Services.Devices;
using StageXYZ.Services.Drivers;
using StageXYZ.UI.VirtualHandControllerWindow;
using Xunit;

namespace MicroscopeTests
{
    /// <summary>
    /// The stage component started over a settings folder with the software driver (limits ±20 mm in
    /// XY, ±5 mm in Z, stack direction 1), positions Center (1000, 2000, 300) and Left (-500, 0, 0),
    /// and the z-stack Stack (5 planes, 2 µm apart).
    /// </summary>
    public class StageXYZComponentTests : IDisposable
    {
        /// <summary>
        /// A new rig, and so a new temporary folder, for each test, since xUnit builds the class
        /// anew for every test.
        /// </summary>
        private readonly DeviceComponentRig _rig = new DeviceComponentRig();

        public StageXYZComponentTests()
        {
            // The imaging position is the origin; the load position (-10000, 500, -3000) with
            // order Z-XY is reached Z first, then X, then Y, as the load test traces.
            _rig.Write("Microscope", "STAGE_Component.json",
                       "{\"ComponentType\":\"StageXYZ\",\"ComponentLabel\":\"Stage\"," +
                       "\"ImagingPositionX\":0,\"ImagingPositionY\":0,\"ImagingPositionZ\":0,\"ImagingPositionMoveOrder\":\"XYZ\"," +
                       "\"LoadPositionX\":-10000,\"LoadPositionY\":500,\"LoadPositionZ\":-3000,\"LoadPositionMoveOrder\":\"Z-XY\"," +
                       "\"PositionXLimit\":[-20000,20000],\"PositionYLimit\":[-20000,20000],\"PositionZLimit\":[-5000,5000],\"StackDirection\":1}");
            // A MinTileOverlap of 10 is the minimum overlap, in percent, that the range editor
            // uses when it splits a range into tiles.
            _rig.Write("User", "STAGE_DeviceSettings.json", "{\"MinTileOverlap\":10}");
            _rig.Write("User", "STAGE_PositionSettings.json",
                       "{\"Items\":[{\"Name\":\"Center\",\"PositionX\":1000,\"PositionY\":2000,\"PositionZ\":300,\"SkipPosition\":false}," +
                       "{\"Name\":\"Left\",\"PositionX\":-500,\"PositionY\":0,\"PositionZ\":0,\"SkipPosition\":false}],\"Version\":\"3.0.0.0\"}");
            _rig.Write("User", "STAGE_ZStackSettings.json", "{\"Items\":[{\"Name\":\"Stack\",\"Step\":2,\"Planes\":5}],\"Version\":\"3.0.0.0\"}");
        }

        public void Dispose() => _rig.Dispose();

        private StageXYZComponent Start(int driverDelay = 0)
        {
            // The driver file is rewritten on each start so a test can set Delay; the tests that
            // must see a move still running pass 50 or 200.
            _rig.Write("Drivers", "STAGE_Driver.json", "{\"DriverType\":\"SoftwareStageXYZ\",\"Delay\":" + driverDelay + "}");
            return _rig.Start<StageXYZComponent>("STAGE", "Stage");
        }

        /// <summary>
        /// Reconnecting, which is accepted while Ready, reads the driver's position into the device.
        /// </summary>
        private static (double, double, double) DriverPosition(StageXYZDevice device)
        {
            Assert.Null(device.Connect().Error);
            return (device.CurrentPositionX.Value, device.CurrentPositionY.Value, device.CurrentPositionZ.Value);
        }

        private static void MoveTo(StageXYZDevice device, double x, double y, double z)
        {
            // BeginMoveTo only starts the move; WaitReady returns once it has finished, so callers
            // read the final position.
            Assert.Null(device.BeginMoveTo(x, y, z).Error);
            Assert.Null(device.WaitReady().Error);
        }

        private static void WaitUntil(Func<bool> condition)
        {
            var stopwatch = Stopwatch.StartNew();
            // Polls every 20 ms for at most 3 s; the final assert checks once more, so a condition
            // met right at the deadline still passes and one never met fails.
            while (!condition() && stopwatch.ElapsedMilliseconds < 3000)
            {
                Thread.Sleep(20);
            }

            Assert.True(condition());
        }

        [Fact]
        public void MoveReachesTheNamedPosition()
        {
            var device = Start().Device;

            // No WaitReady follows, since Move returns after the move; the position name and the
            // driver position are read right away.
            Assert.Null(device.Move("Center").Error);

            Assert.Equal("Center", device.CurrentPosition);
            Assert.Equal((1000.0, 2000.0, 300.0), DriverPosition(device));
        }

        [Fact]
        public void PlanesLandWhereTheStackStepAndDirectionPutThem()
        {
            var device = Start().Device;

            // With Stack's 5 planes 2 µm apart and direction 1, plane p lands at 300 + (3 − p) ×
            // 2, so plane 1 is at 304 and plane 3 at Center's own Z.
            Assert.Null(device.BeginMove("Center", "Stack", 1).Error);
            Assert.Null(device.WaitReady().Error);
            Assert.Equal(1, device.CurrentPlane);
            Assert.Equal((1000.0, 2000.0, 304.0), DriverPosition(device));

            // Direction 1 puts the top at the last plane, the lowest Z.
            Assert.Null(device.BeginMoveTop("Center", "Stack").Error);
            Assert.Null(device.WaitReady().Error);
            // The last plane, 5, gives 300 + (3 − 5) × 2 = 296.
            Assert.Equal(296.0, DriverPosition(device).Item3);
            Assert.Null(device.BeginMoveBottom("Center", "Stack").Error);
            Assert.Null(device.WaitReady().Error);
            Assert.Equal(304.0, DriverPosition(device).Item3);

            // MoveZ takes Z alone to the plane; the next check finds XY away from the position and drops it
            // with its stack.
            Assert.Null(device.Move("Left").Error);
            // Plane 2 gives 300 + (3 − 2) × 2 = 302, while X and Y stay at Left's (-500, 0).
            Assert.Null(device.MoveZ("Center", "Stack", 2).Error);
            Assert.Equal((-500.0, 0.0, 302.0), DriverPosition(device));
            WaitUntil(() => device.CurrentPosition == null && device.CurrentZStack == null && device.CurrentPlane == null);
        }

        [Fact]
        public void StageLeftOffItsPlaneIsNoLongerInTheStack()
        {
            var device = Start().Device;
            Assert.Null(device.Move("Center", "Stack", 1).Error);
            // The checks every half second find the stage on plane 1, 4 µm above the position with direction 1.
            Thread.Sleep(1000);
            Assert.Equal(("Center", "Stack", 1), (device.CurrentPosition, device.CurrentZStack, device.CurrentPlane));

            // Raising Center to Z 310 moves plane 1 to 314 while the stage stays at 304; XY still
            // match, so only the stack and the plane are dropped.
            device.PositionSettings.GetItem("Center").PositionZ = 310;

            WaitUntil(() => device.CurrentZStack == null && device.CurrentPlane == null);
            Assert.Equal("Center", device.CurrentPosition);
        }

        [Fact]
        public void LoadPositionIsReachedAxisByAxisInTheConfiguredOrder()
        {
            var device = Start(driverDelay: 50).Device;
            // Driver is a non-public property of BaseDevice, read by reflection so the loop below
            // can sample the driver's own position while the move runs.
            var driver = (IStageXYZDriver) typeof(BaseDevice<IStageXYZDriver>)
                .GetProperty("Driver", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(device);
            // Seeded with (0, 0, 0), the position expected before the move; only changed positions
            // are appended after it.
            var reached = new List<(double, double, double)> { (0, 0, 0) };

            Assert.Null(device.BeginMoveLoad().Error);
            var stopwatch = Stopwatch.StartNew();
            // The loop polls without sleeping, so no intermediate position is missed; the 50 ms
            // driver delay gives it time to see each step, and it stops at four entries or after 3
            // s.
            while (reached.Count < 4 && stopwatch.ElapsedMilliseconds < 3000)
            {
                driver.GetPosition(out var x, out var y, out var z);
                if (reached[^1] != (x, y, z))
                {
                    reached.Add((x, y, z));
                }
            }

            // Z goes to -3000 first, then X to -10000, then Y to 500, one axis at a time.
            Assert.Equal(new List<(double, double, double)> { (0, 0, 0), (0, 0, -3000), (-10000, 0, -3000), (-10000, 500, -3000) }, reached);
            Assert.Null(device.WaitReady().Error);
            // The load position is not one of the named positions, so none is current after the
            // move.
            Assert.Null(device.CurrentPosition);
        }

        [Fact]
        public void SpeedAndMinTileOverlapMenusSetTheDevice()
        {
            var stage = Start();

            // Only X and Z are set; Y keeps 0, as the tuple below expects.
            stage.ViewModel.SetSpeedXCommand.Execute(10000.0);
            stage.ViewModel.SetSpeedZCommand.Execute(1000.0);
            stage.ViewModel.SetMinTileOverlapCommand.Execute(15.0);
            // Update reads the device back into the view model, so MinTileOverlap shows the value
            // that reached the device.
            stage.ViewModel.Update();

            Assert.Equal((10000.0, 0.0, 1000.0), (stage.Device.CurrentSpeedX, stage.Device.CurrentSpeedY, stage.Device.CurrentSpeedZ));
            Assert.Equal(15, stage.ViewModel.MinTileOverlap);
        }

        [Fact]
        public void PositionEditorsKeepTheNameAndLimitRulesAndSortByX()
        {
            var stage = Start();
            var positions = stage.ViewModel.PositionSettingsListBox;
            stage.ViewModel.Update();
            var center = positions.Items.GetItem("Center");

            // A name with '_' disables Save; the same name with a space is accepted.
            center.NameEdit = "Center_2";
            Assert.False(center.SaveCommand.CanExecute(null));
            center.NameEdit = "Center 2";
            // 20001 µm is past the +20000 µm X limit; the limit itself, 20000, is accepted below.
            center.CenterXYZEditor.PositionXEditText = "20001";
            Assert.False(center.SaveCommand.CanExecute(null));
            center.CenterXYZEditor.PositionXEditText = "20000";
            center.SaveCommand.Execute(null);
            // The rename keeps the item in its place, so the order stays as it was until sorted.
            Assert.Equal(new[] { "Center 2", "Left" }, stage.Device.PositionSettings.Names);
            Assert.Equal(20000, stage.Device.PositionSettings.GetItem("Center 2").PositionX);

            stage.Device.PositionSettings.GetItem("Center 2").PositionX = 1000;
            // Sorting by X puts Left (-500) before Center 2 (1000).
            positions.SortPositionsCommand.Execute(null);
            Assert.Equal(new[] { "Left", "Center 2" }, stage.Device.PositionSettings.Names);

            var stack = stage.ViewModel.ZStackSettingsListBox.Items.GetItem("Stack");
            // Zero planes is outside the range that the remote check reports as 1 to 1000, so Save
            // is disabled.
            stack.PlanesEdit = "0";
            Assert.False(stack.SaveCommand.CanExecute(null));
        }

        [Fact]
        public void CenterEditorTakesTheStagePositionAndTheStageIsThenAtIt()
        {
            var stage = Start();
            MoveTo(stage.Device, 1500, 2500, 350);
            stage.ViewModel.Update();
            // The selected item is Center, while the stage sits at (1500, 2500, 350), away from
            // Center's stored coordinates.
            var center = stage.ViewModel.PositionSettingsListBox.SelectedItem;
            Assert.Equal("Center", center.Name);

            // Copies the stage's coordinates into Center; a later periodic check then finds the
            // stage at those coordinates and makes Center current.
            center.CenterXYZEditor.UpdateXYZCenterCommand.Execute(null);

            var model = stage.Device.PositionSettings.GetItem("Center");
            Assert.Equal((1500.0, 2500.0, 350.0), (model.PositionX, model.PositionY, model.PositionZ));
            WaitUntil(() => stage.Device.CurrentPosition == "Center");
        }

        [Fact]
        public void RangeXYEditorMarksTwoCornersIntoARangeAndItsTiles()
        {
            var stage = Start();
            // 1000 × 1000 pixels at 0.2 µm per pixel gives the 200 µm frame used in the tile count
            // below.
            stage.Device.UpdateCameraInfo(1000, 1000, 0.2);
            var rangeXY = stage.ViewModel.PositionSettingsListBox.SelectedItem.RangeXYEditor;

            Assert.Null(stage.Device.Move("Center").Error);
            stage.ViewModel.Update();
            // The first mark is at Center (1000, 2000) and the second at (1400, 2300), giving
            // ranges of 400 and 300.
            rangeXY.MarkRangeXYCommand.Execute(null);
            MoveTo(stage.Device, 1400, 2300, 300);
            stage.ViewModel.Update();
            rangeXY.MarkRangeXYCommand.Execute(null);

            Assert.Equal(new[] { 400.0, 300.0 }, stage.Device.PositionSettings.GetItem("Center").RangeXY);
            // 200 µm frames with at least 10% overlap: (400 + 200 - 20) / 180 -> 4, (300 + 200 - 20) / 180 -> 3.
            Assert.Equal("4 x 3", rangeXY.TileXYEditDisplay);
            // 4 frames of 200 µm across 400 + 200 = 600 µm leave (800 − 600) / 3 = 66.7 µm per
            // overlap, 33.3%; 3 frames across 500 µm leave (600 − 500) / 2 = 50 µm, 25%.
            Assert.Equal("33.3 x 25%", rangeXY.TileOverlapXYEditDisplay);
        }

        [Fact]
        public void RangeZEditorMarksTopAndBottom()
        {
            var stage = Start();
            var rangeZ = stage.ViewModel.PositionSettingsListBox.SelectedItem.RangeZEditor;

            Assert.Null(stage.Device.Move("Center").Error);
            stage.ViewModel.Update();
            // Marks at Z 300 and then 340 give a range of 40 µm, and Center's Z becomes their
            // midpoint, 320.
            rangeZ.MarkRangeZCommand.Execute(null);
            MoveTo(stage.Device, 1000, 2000, 340);
            stage.ViewModel.Update();
            rangeZ.MarkRangeZCommand.Execute(null);

            Assert.Equal(40, stage.Device.PositionSettings.GetItem("Center").RangeZ);
            Assert.Equal("320", stage.ViewModel.PositionSettingsListBox.SelectedItem.CenterXYZEditor.PositionZEditText);
        }

        [Fact]
        public void VirtualHandControllerJogsByItsStepWithinTheLimits()
        {
            var device = Start().Device;
            var handController = new VirtualHandControllerViewModel(device);
            Assert.Null(device.Move("Center").Error);
            // Update loads the device's state into the controller before its commands are used.
            handController.Update();

            // One X step is expected to add 20 µm, taking X from 1000 to 1020.
            handController.MoveXIncreaseCommand.Execute(null);
            Assert.Null(device.WaitReady().Error);
            Assert.Equal((1020.0, 2000.0, 300.0), DriverPosition(device));

            // With 200 µm steps at Z 4900, an increase would reach 5100, past the 5000 µm limit,
            // so only a decrease can run.
            handController.StepSizeZLabel = "200µm";
            MoveTo(device, 1000, 2000, 4900);
            handController.Update();
            Assert.False(handController.MoveZIncreaseCommand.CanExecute(null));
            Assert.True(handController.MoveZDecreaseCommand.CanExecute(null));
        }

        [Fact]
        public void SaveWritesTheUserSettingsAsFrozen()
        {
            var stage = Start();
            // 15 is the frozen value; 7 and X 1234 are set after the freeze, so they are pending
            // and are not written by the save below.
            stage.Device.SetMinTileOverlap(15);
            stage.FreezeUserSettings();
            stage.Device.SetMinTileOverlap(7);
            stage.Device.PositionSettings.GetItem("Center").PositionX = 1234;
            Assert.True(stage.HasPendingChanges);

            var directory = Directory.CreateDirectory(Path.Combine(_rig.Root, "Saved")).FullName;
            Assert.Null(stage.SaveUserSettings(directory));
            stage.UnfreezeUserSettings();

            Assert.False(stage.HasPendingChanges);
            Assert.Equal(15, (double) JObject.Parse(File.ReadAllText(Path.Combine(directory, "STAGE_DeviceSettings.json")))["MinTileOverlap"]);
            var positions = JObject.Parse(File.ReadAllText(Path.Combine(directory, "STAGE_PositionSettings.json")));
            // Center's X in the file is still the frozen 1000, not 1234.
            Assert.Equal(1000, (double) positions["Items"][0]["PositionX"]);
            Assert.Equal("Stack", (string) JObject.Parse(File.ReadAllText(Path.Combine(directory, "STAGE_ZStackSettings.json")))["Items"][0]["Name"]);
        }

        [Fact]
        public void RemoteQueriesAnswerWithTheirFields()
        {
            var device = Start().Device;

            // Each command is a JSON object naming the component and the command; any other fields
            // are its arguments.
            var names = RemoteCommands.Execute(device, "{\"ComponentName\":\"STAGE\",\"CommandName\":\"PositionNamesGet\"}");
            Assert.Equal(new[] { "Center", "Left" }, names["Names"].ToObject<string[]>());
            var position = RemoteCommands.Execute(device, "{\"ComponentName\":\"STAGE\",\"CommandName\":\"PositionGet\",\"Name\":\"Center\"}");
            Assert.True((bool) position["Success"]);
            Assert.Equal((1000.0, 2000.0, 300.0, false),
                         ((double) position["PositionX"], (double) position["PositionY"], (double) position["PositionZ"], (bool) position["SkipPosition"]));
            var unknown = RemoteCommands.Execute(device, "{\"ComponentName\":\"STAGE\",\"CommandName\":\"PositionGet\",\"Name\":\"Nowhere\"}");
            // An unknown name answers with Success false and an error message instead of failing
            // the call.
            Assert.Equal((false, "Position settings 'Nowhere' does not exist."), ((bool) unknown["Success"], (string) unknown["ErrorMessage"]));

            var stacks = RemoteCommands.Execute(device, "{\"ComponentName\":\"STAGE\",\"CommandName\":\"GetZStackNames\"}");
            Assert.Equal(new[] { "Stack" }, stacks["Names"].ToObject<string[]>());
            var stack = RemoteCommands.Execute(device, "{\"ComponentName\":\"STAGE\",\"CommandName\":\"GetZStack\",\"Name\":\"Stack\"}");
            Assert.Equal(("Stack", 2.0, 5), ((string) stack["Name"], (double) stack["Step"], (int) stack["Planes"]));
        }

        [Fact]
        public void RemoteEditsFollowTheListRules()
        {
            var device = Start().Device;

            // Remote renames are held to the same no-underscore rule as the editor.
            var underscore = RemoteCommands.Execute(device, "{\"ComponentName\":\"STAGE\",\"CommandName\":\"PositionSet\",\"Name\":\"Center\",\"NewName\":\"Center_2\"}");
            Assert.Equal((false, "Name cannot contain '_' character."), ((bool) underscore["Success"], (string) underscore["ErrorMessage"]));
            var outside = RemoteCommands.Execute(device, "{\"ComponentName\":\"STAGE\",\"CommandName\":\"PositionSet\",\"Name\":\"Center\",\"PositionY\":-20001}");
            Assert.Equal("Position Y is out of range (-20000µm to 20000µm).", (string) outside["ErrorMessage"]);
            // Fields left out keep their values: Y stays 2000 while the name, X and SkipPosition
            // change.
            var renamed = RemoteCommands.Execute(device,
                "{\"ComponentName\":\"STAGE\",\"CommandName\":\"PositionSet\",\"Name\":\"Center\",\"NewName\":\"Middle\",\"PositionX\":100,\"SkipPosition\":true}");
            Assert.True((bool) renamed["Success"]);
            var middle = device.PositionSettings.GetItem("Middle");
            Assert.Equal((100.0, 2000.0, true), (middle.PositionX, middle.PositionY, middle.SkipPosition));

            var planes = RemoteCommands.Execute(device, "{\"ComponentName\":\"STAGE\",\"CommandName\":\"SetZStack\",\"Name\":\"Stack\",\"Planes\":0}");
            Assert.Equal((false, "Planes value '0' must be between 1 and 1000."), ((bool) planes["Success"], (string) planes["ErrorMessage"]));
            // The name, step and planes of a z-stack all change in one call.
            var stack = RemoteCommands.Execute(device, "{\"ComponentName\":\"STAGE\",\"CommandName\":\"SetZStack\",\"Name\":\"Stack\",\"NewName\":\"Fine\",\"Step\":0.5,\"Planes\":11}");
            Assert.True((bool) stack["Success"]);
            Assert.Equal((0.5, 11), (device.ZStackSettings.GetItem("Fine").Step, device.ZStackSettings.GetItem("Fine").Planes));
        }

        [Fact]
        public void RemoteMoveTakesPlaneAndOffsetAndForgetKeepsTheCoordinates()
        {
            var device = Start().Device;

            // Plane 3 is at Center's Z of 300, and the offset is subtracted: 1000 − 10, 2000 − 20
            // and 300 − 0.25, as the coordinates kept after Forget show.
            var move = RemoteCommands.Execute(device,
                "{\"ComponentName\":\"STAGE\",\"CommandName\":\"Move\",\"Name\":\"Center\",\"ZStackName\":\"Stack\",\"Plane\":3,\"Offset\":[10,20,0.25]}");
            Assert.True((bool) move["Success"]);
            // The reply includes a Time value for the move.
            Assert.NotNull((double?) move["Time"]);
            Assert.Equal(("Center", "Stack", 3), (device.CurrentPosition, device.CurrentZStack, device.CurrentPlane));
            var shortOffset = RemoteCommands.Execute(device, "{\"ComponentName\":\"STAGE\",\"CommandName\":\"Move\",\"Name\":\"Center\",\"Offset\":[10,20]}");
            // Two values are refused; Offset must have exactly three.
            Assert.Equal((false, "Offset must contain 3 values (X, Y, Z)."), ((bool) shortOffset["Success"], (string) shortOffset["ErrorMessage"]));

            // Forgetting clears the position name but keeps the coordinates, which still match the
            // driver's.
            var forget = RemoteCommands.Execute(device, "{\"ComponentName\":\"STAGE\",\"CommandName\":\"ForgetCurrentPosition\"}");
            Assert.True((bool) forget["Success"]);
            Assert.Null(device.CurrentPosition);
            Assert.Equal((990.0, 1980.0, 299.75), (device.CurrentPositionX.Value, device.CurrentPositionY.Value, device.CurrentPositionZ.Value));
            Assert.Equal((990.0, 1980.0, 299.75), DriverPosition(device));
        }

        [Fact]
        public void RemoteBaseCommandsAndATaskRefusedWhileDisconnected()
        {
            var device = Start().Device;
            // Sends a command that takes no arguments and returns the reply.
            JObject Run(string command) => RemoteCommands.Execute(device, "{\"ComponentName\":\"STAGE\",\"CommandName\":\"" + command + "\"}");

            Assert.True((bool) Run("Ping")["Success"]);
            Assert.True((bool) Run("Disconnect")["Success"]);
            // While disconnected, Ping and Move are refused with the same message, and WaitReady
            // uses its own wording.
            Assert.Equal("The device is disconnected.", (string) Run("Ping")["ErrorMessage"]);
            var move = RemoteCommands.Execute(device, "{\"ComponentName\":\"STAGE\",\"CommandName\":\"Move\",\"Name\":\"Center\"}");
            Assert.Equal((false, "The device is disconnected."), ((bool) move["Success"], (string) move["ErrorMessage"]));
            Assert.Equal("Device is disconnected.", (string) Run("WaitReady")["ErrorMessage"]);
            // After Connect, WaitReady succeeds again.
            Assert.True((bool) Run("Connect")["Success"]);
            Assert.True((bool) Run("WaitReady")["Success"]);
        }

        [Fact]
        public void TheDeviceRunsOneTaskAtATime()
        {
            // The 200 ms driver delay keeps the first move running while the second one is tried.
            var device = Start(driverDelay: 200).Device;

            Assert.Null(device.BeginMove("Center").Error);
            // The second move is refused, and the first one still completes at Center.
            Assert.Equal("The device is busy executing another task.", device.Move("Left").Error);

            Assert.Null(device.WaitReady().Error);
            Assert.Equal("Center", device.CurrentPosition);
        }
    }
}
