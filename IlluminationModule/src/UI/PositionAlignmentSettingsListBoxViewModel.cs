/*
 * Adds bulk enable and disable commands to the position alignment list. Both commands write each
 * item's model Enable flag directly, then call Cancel on the item so its edit fields reload from
 * the changed model.
 */
using IlluminationModule.Models.Settings;
using MicroscopeCommon.Services;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings.ListBox;

namespace IlluminationModule.UI
{
    public class PositionAlignmentSettingsListBoxViewModel : UserSettingsListBoxViewModel<PositionAlignmentUserSettings, PositionAlignmentSettingsViewModel>
    {
        #region Properties

        public ViewModelCommand EnableAllCommand { get; }
        public ViewModelCommand DisableAllCommand { get; }

        #endregion

        public PositionAlignmentSettingsListBoxViewModel(UserSettingsList<PositionAlignmentUserSettings> modelList, MicroscopeAppServices services,
            UserSettingsConversionManager conversionManager = null)
            : base(modelList, services, conversionManager)
        {
            EnableAllCommand = new ViewModelCommand(EnableAll);
            DisableAllCommand = new ViewModelCommand(DisableAll);
        }

        #region Methods

        public void EnableAll()
        {
            // An empty list does nothing. Cancel on each item discards any unsaved edits that item
            // had, along with reloading Enable.
            foreach (var item in Items)
            {
                item.Model.Enable = true;
                item.Cancel();
            }
        }

        public void DisableAll()
        {
            foreach (var item in Items)
            {
                item.Model.Enable = false;
                item.Cancel();
            }
        }

        #endregion
    }
}
