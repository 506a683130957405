/*
 * Edits which named settings entry a single device uses within a channel. The model stores the
 * entry by name, and the view model resolves that name to an item in a
 * StandardUserSettingsObservableCollection built from the device's settings list. Loading maps the
 * name to an item, and saving writes the item's name back, or null when nothing is selected.
 */
using System;
using MicroscopeCommon.Utilities;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings;
using TimeLapseController.Models.Settings;

namespace TimeLapseController.UI
{
    public class DeviceSettingsViewModel : BaseEditionViewModel<Models.Settings.DeviceSettings>
    {
        private SoftwareCommon.UI.UserSettings.UserSettingsItemViewModel<SoftwareCommon.Models.Settings.UserSettings.UserSettingsItem>? _selectedSettings;

        public DeviceSettingsViewModel(DeviceSettings model, IUserSettingsList<UserSettingsItem> settingsList, AppServices services) : base(model)
        {
            SettingsList = new StandardUserSettingsObservableCollection(settingsList, services);
            SettingsList.CollectionChanged += SettingsList_Changed;
            SettingsList.NamesChanged += SettingsList_Changed;
            // A missing selection is always an error for this editor; the owning channel hides it
            // while the channel is disabled.
            RegisterProperty(nameof(SelectedSettings), ValidateSelectedSettings);
        }

        public string DeviceName
        {
            get
            {
                return Model.Name;
            }
        }

        public string Label
        {
            get
            {
                return Model.Label;
            }
        }

        public SoftwareCommon.UI.UserSettings.UserSettingsItemViewModel<SoftwareCommon.Models.Settings.UserSettings.UserSettingsItem>? SelectedSettings
        {
            get
            {
                return _selectedSettings;
            }
            set
            {
                if (_selectedSettings == value)
                {
                    return;
                }
                SetEditionProperty(nameof(SelectedSettings), ref _selectedSettings, value);
            }
        }

        public StandardUserSettingsObservableCollection SettingsList { get; }

        public override void Update()
        {
            SettingsList.Update();
            base.Update();
        }

        protected override void SaveToModel()
        {
            // A null selection clears the model's stored name.
            Model.Settings = SelectedSettings?.Name;
            base.SaveToModel();
        }

        protected override void LoadModelToEdition()
        {
            SelectedSettings = SettingsList.GetItem(Model.Settings);
            base.LoadModelToEdition();
        }

        public string? ValidateSelectedSettings()
        {
            if (SelectedSettings == null)
            {
                return $"{Label} must be defined.";
            }
            return null;
        }

        #region Event handlers

        /// <summary>
        /// After a collection change or a rename, the selection is looked up again from the model's
        /// saved name, so pending edits to the selection are not kept.
        /// </summary>
        private void SettingsList_Changed(object? sender, EventArgs e)
        {
            TryPartialLoadModelToEdition(() =>
            {
                SelectedSettings = SettingsList.GetItem(Model.Settings);
            });
        }

        #endregion Event handlers
    }
}
