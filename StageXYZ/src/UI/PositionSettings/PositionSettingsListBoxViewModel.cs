/*
 * Manages the list of saved stage positions on top of the generic user-settings list box, and adds
 * a command that orders the items by X. The base class receives a factory that wraps each
 * PositionUserSettings in a PositionSettingsViewModel sharing the same services and stage device.
 */
using System;
using System.Collections.Generic;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;
using StageXYZ.Models.Settings;
using SoftwareCommon.UI.UserSettings.ListBox;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Models.Settings.UserSettings;
using MicroscopeCommon.Services;

namespace StageXYZ.UI.PositionSettings
{
    public class PositionSettingsListBoxViewModel : UserSettingsListBoxViewModel<PositionUserSettings, PositionSettingsViewModel>
    {
        public PositionSettingsListBoxViewModel(UserSettingsList<PositionUserSettings> modelList,
         Services.Devices.StageXYZDevice stageXYZDevice, MicroscopeAppServices services, UserSettingsConversionManager conversionManager = null)
            :
            base(modelList, services, conversionManager,
                (m) => CreatePositionSettingsViewModel(m, services, stageXYZDevice))
        {
            SortPositionsCommand = new ViewModelCommand(SortPositions);
        }

        public ViewModelCommand SortPositionsCommand { get; }

        public void SortPositions()
        {
            // Only PositionX is compared, so items with equal X are treated as equal whatever
            // their Y and Z.
            var positionSorter = Comparer<PositionUserSettings>.Create((s1, s2) => s1.PositionX.CompareTo(s2.PositionX));
            Items.Sort(positionSorter);
        }

        protected override void ValidateCommands()
        {
            // Sorting needs at least two items; with zero or one item the command is disabled
            // before the base class checks its own commands.
            if (Items.Count < 2)
            {
                SortPositionsCommand.Disable();
            }
            else
            {
                SortPositionsCommand.Enable();
            }

            base.ValidateCommands();
        }


        private static PositionSettingsViewModel CreatePositionSettingsViewModel(
            PositionUserSettings model, AppServices services, Services.Devices.StageXYZDevice stageXYZDevice)
        {
            return new PositionSettingsViewModel(model, services, stageXYZDevice);
        }
    }
}
