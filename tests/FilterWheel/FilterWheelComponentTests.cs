/*
 * Each test writes a fresh settings folder through DeviceComponentRig (component, software driver,
 * device settings and filter list) and starts the filter wheel component, so every test begins
 * connected at GFP in slot 3. The tests drive the FilterWheelDevice directly, through
 * FilterWheelViewModel and through RemoteCommands JSON, and compare filter and slot as pairs.
 * Dispose releases the rig after each test.
 */
using System;
using FilterWheel;
using FilterWheel.Services.Devices;
using FilterWheel.UI;
using Xunit;

namespace MicroscopeTests
{
    /// <summary>
    /// The filter wheel component started over a settings folder with the software driver (6 slots; a
    /// move to slot 5 fails, one to slot 6 loses the device), the filters Empty (1), GFP (3) and
    /// RFP (4), and GFP saved as the filter to connect to.
    /// </summary>
    public class FilterWheelComponentTests : IDisposable
    {
        /// <summary>
        /// Owns the settings folder and the services; a new one is made for every test.
        /// </summary>
        private readonly DeviceComponentRig _rig = new DeviceComponentRig();
        private readonly FilterWheelComponent _wheel;

        public FilterWheelComponentTests()
        {
            _rig.Write("Microscope", "ILFW_Component.json",
                       "{\"ComponentType\":\"FilterWheel\",\"ComponentLabel\":\"Illumination Filter\",\"SetMode\":\"None\",\"PanelLocation\":\"Illumination\"}");
            // FilterCount 6 makes slots 1 to 6 valid; Delay 0 lets moves finish at once, and
            // positions 5 and 6 are the failing slots.
            _rig.Write("Drivers", "ILFW_Driver.json",
                       "{\"DriverType\":\"SoftwareFilterWheel\",\"FilterCount\":6,\"Delay\":0,\"CommandErrorPosition\":5,\"DeviceErrorPosition\":6}");
            // Connect moves to this filter.
            _rig.Write("User", "ILFW_DeviceSettings.json", "{\"FilterSettings\":\"GFP\"}");
            _rig.Write("User", "ILFW_FilterSettings.json",
                       "{\"Items\":[{\"Name\":\"Empty\",\"Position\":1},{\"Name\":\"GFP\",\"Position\":3},{\"Name\":\"RFP\",\"Position\":4}],\"Version\":\"3.0.0.0\"}");
            _wheel = _rig.Start<FilterWheelComponent>("ILFW", "Illumination Filter");
        }

        /// <summary>
        /// Read from the component on each use.
        /// </summary>
        private FilterWheelDevice Device => _wheel.Device;

        public void Dispose() => _rig.Dispose();

        [Fact]
        public void ConnectMovesToTheSavedFilter()
        {
            Assert.Equal(("GFP", 3), (Device.CurrentFilter, Device.CurrentPosition));

            Assert.Null(Device.Disconnect().Error);
            // After Disconnect, both filter and slot are unknown.
            Assert.Equal((null, null), (Device.CurrentFilter, Device.CurrentPosition));
            Assert.Null(Device.Connect().Error);
            Assert.Equal(("GFP", 3), (Device.CurrentFilter, Device.CurrentPosition));
        }

        [Fact]
        public void MovesByFilterNameAndBySlot()
        {
            Assert.Null(Device.Move("RFP").Error);
            Assert.Equal(("RFP", 4), (Device.CurrentFilter, Device.CurrentPosition));

            Assert.Null(Device.MoveTo(3).Error);
            Assert.Equal(("GFP", 3), (Device.CurrentFilter, Device.CurrentPosition));
            Assert.Null(Device.MoveTo(2).Error);
            // Slot 2 holds no listed filter, so only the position is known.
            Assert.Equal((null, 2), (Device.CurrentFilter, Device.CurrentPosition));

            // An unknown name fails and leaves the wheel where it was.
            Assert.Equal("Filter settings 'DAPI' does not exit.", Device.Move("DAPI").Error);
            Assert.Equal(2, Device.CurrentPosition);
        }

        [Fact]
        public void SetAndDescriptionGoByTheFilterSettings()
        {
            // Names come back in the order of the filter settings file.
            Assert.Equal(new[] { "Empty", "GFP", "RFP" }, Device.Settings.Names);

            Assert.Null(Device.Set("Empty").Error);
            Assert.Equal(("Empty", 1), (Device.CurrentFilter, Device.CurrentPosition));

            Assert.Null(Device.GetSettingsDescription("RFP", out var description));
            // The description gives the slot of the named filter.
            Assert.Equal("pos: 4", description);
            Assert.NotNull(Device.GetSettingsDescription("DAPI", out _));
        }

        [Fact]
        public void FilterListEditorAddsAFilterAndMovesToIt()
        {
            var viewModel = new FilterWheelViewModel(Device, _rig.Services);
            viewModel.Update();
            // Adding a filter selects the new item, which the edits below change.
            viewModel.FilterSettingsListBox.AddCommand.Execute(null);
            var added = viewModel.FilterSettingsListBox.SelectedItem;

            added.PositionEdit = "7";
            // With no name yet and a slot beyond the 6 available, saving is not offered.
            Assert.False(added.SaveCommand.CanExecute(null));
            added.NameEdit = "mCherry";
            added.PositionEdit = "2";
            added.SaveCommand.Execute(null);
            Assert.Equal(2, Device.FilterSettings.GetItem("mCherry").Position);

            // Moves to the selected filter; WaitReady lets the move finish before Update reads the
            // state.
            viewModel.MoveCommand.Execute(null);
            Assert.Null(Device.WaitReady().Error);
            viewModel.Update();
            Assert.Equal(("mCherry", "2"), (viewModel.CurrentFilter, viewModel.CurrentPositionText));
        }

        [Fact]
        public void RemoteMoveAndMoveToAnswerWithTheirFields()
        {
            // The answer is a JSON object carrying Success, ErrorMessage and Time.
            var move = RemoteCommands.Execute(Device, "{\"ComponentName\":\"ILFW\",\"CommandName\":\"Move\",\"FilterName\":\"RFP\"}");
            Assert.True((bool) move["Success"]);
            Assert.Null((string) move["ErrorMessage"]);
            Assert.NotNull((double?) move["Time"]);
            Assert.Equal(4, Device.CurrentPosition);

            var outside = RemoteCommands.Execute(Device, "{\"ComponentName\":\"ILFW\",\"CommandName\":\"MoveTo\",\"Position\":7}");
            // The error message states the range 1 to 6, taken from the driver's FilterCount.
            Assert.Equal((false, "Filter position must be larger or equal to 1 and smaller or equal to 6."),
                         ((bool) outside["Success"], (string) outside["ErrorMessage"]));
            var moveTo = RemoteCommands.Execute(Device, "{\"ComponentName\":\"ILFW\",\"CommandName\":\"MoveTo\",\"Position\":3,\"Force\":true}");
            Assert.True((bool) moveTo["Success"]);
            Assert.Equal(("GFP", 3), (Device.CurrentFilter, Device.CurrentPosition));
        }

        [Fact]
        public void WaitReadyReportsTheLastErrorOrTheLostDevice()
        {
            // A command error at slot 5 is reported again by WaitReady until a successful Ping
            // clears it.
            Assert.Equal("Software simulated command error occurred.", Device.MoveTo(5).Error);
            Assert.Equal("Software simulated command error occurred.", Device.WaitReady().Error);
            Assert.Null(Device.Ping().Error);
            Assert.Null(Device.WaitReady().Error);

            // A device error at slot 6 leaves the wheel disconnected and its filter unknown.
            Assert.Equal("Software simulated device error occurred.", Device.MoveTo(6).Error);
            Assert.Equal("Device is disconnected.", Device.WaitReady().Error);
            Assert.Null(Device.CurrentFilter);
        }
    }
}
