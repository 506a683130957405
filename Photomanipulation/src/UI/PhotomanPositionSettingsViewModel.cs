/*
 * Edits one position entry: three offsets held as text, and a region chosen from a region
 * collection shared by all position editors. Loading turns the model's numbers into text and finds
 * the region view model by the model's region name. Saving parses the text back and stores the
 * chosen region's name. Each offset text is registered with a validator that limits it to ±500 µm,
 * and with SaveCommand. When the region collection changes or any region is renamed, only the
 * region selection is resolved again from the stored name.
 */
using System;
using Photomanipulation.Models.Settings;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings;
using SoftwareCommon.Utilities;

namespace Photomanipulation.UI
{
    public class PhotomanPositionSettingsViewModel : UserSettingsItemViewModel<PhotomanPositionUserSettings>
    {
        /// <summary>
        /// Offsets are kept as strings, so that text which is not yet valid can be shown and
        /// validated before it reaches the model.
        /// </summary>
        private string _offsetXEdit;
        private string _offsetYEdit;
        private string _offsetZEdit;
        private RegionSettingsViewModel _regionEdit;

        public string OffsetXEdit
        {
            get { return _offsetXEdit; }
            set
            {
                // Skips SetEditionProperty when the text has not changed.
                if (_offsetXEdit == value)
                    return;

                SetEditionProperty("OffsetXEdit", ref _offsetXEdit, value);
            }
        }

        public string OffsetYEdit
        {
            get { return _offsetYEdit; }
            set
            {
                if (_offsetYEdit == value)
                    return;

                SetEditionProperty("OffsetYEdit", ref _offsetYEdit, value);
            }
        }

        public string OffsetZEdit
        {
            get { return _offsetZEdit; }
            set
            {
                if (_offsetZEdit == value)
                    return;

                SetEditionProperty("OffsetZEdit", ref _offsetZEdit, value);
            }
        }

        public RegionSettingsViewModel RegionEdit
        {
            get { return _regionEdit; }
            set
            {
                // A reference comparison: the value is one of the view models in
                // RegionSettingsList.
                if (_regionEdit == value)
                    return;

                SetEditionProperty("RegionEdit", ref _regionEdit, value);
            }
        }

        /// <summary>
        /// The same collection is handed to every position editor: the region list box's Items.
        /// </summary>
        public UserSettingsObservableCollection<RegionUserSettings, RegionSettingsViewModel> RegionSettingsList { get; }

        public PhotomanPositionSettingsViewModel(
            PhotomanPositionUserSettings model,
            AppServices services,
            UserSettingsObservableCollection<RegionUserSettings, RegionSettingsViewModel> regionSettingsList)
            : base(model, services)
        {
            RegionSettingsList = regionSettingsList;
            // Both events matter because a position refers to its region only by name. A removal,
            // an addition or a rename can change which region view model that name resolves to.
            RegionSettingsList.CollectionChanged += RegionSettings_Changed;
            RegionSettingsList.NamesChanged += RegionSettings_Changed;

            RegisterProperty("OffsetXEdit", ValidateOffsetXEdit, SaveCommand);
            RegisterProperty("OffsetYEdit", ValidateOffsetYEdit, SaveCommand);
            RegisterProperty("OffsetZEdit", ValidateOffsetZEdit, SaveCommand);
        }

        protected override void SaveToModel()
        {
            // Parsed with ParseDoubleArithmetic, the same helper family that ValidateArithmetic
            // uses to check the text.
            Model.OffsetX = Number.ParseDoubleArithmetic(OffsetXEdit);
            Model.OffsetY = Number.ParseDoubleArithmetic(OffsetYEdit);
            Model.OffsetZ = Number.ParseDoubleArithmetic(OffsetZEdit);
            // The position stores the region by name; with none selected it stores "", as a new
            // position has (the name is required in the saved file).
            Model.Region = RegionEdit?.Name ?? "";

            base.SaveToModel();
        }

        protected override void LoadModelToEdition()
        {
            OffsetXEdit = Convert.ToString(Model.OffsetX);
            OffsetYEdit = Convert.ToString(Model.OffsetY);
            OffsetZEdit = Convert.ToString(Model.OffsetZ);
            // The stored region name is looked up in the shared collection to get the view model
            // to show.
            RegionEdit = RegionSettingsList.GetItem(Model.Region);

            base.LoadModelToEdition();
        }

        private string ValidateOffsetXEdit()
        {
            // The offset must lie between -500 and 500 µm.
            return Number.ValidateArithmetic(OffsetXEdit, "µm", 1, -500, 500);
        }

        private string ValidateOffsetYEdit()
        {
            return Number.ValidateArithmetic(OffsetYEdit, "µm", 1, -500, 500);
        }

        private string ValidateOffsetZEdit()
        {
            return Number.ValidateArithmetic(OffsetZEdit, "µm", 1, -500, 500);
        }

        /// <summary>
        /// Handles both CollectionChanged and NamesChanged; only RegionEdit is reloaded, from the
        /// model's stored region name.
        /// </summary>
        private void RegionSettings_Changed(object sender, EventArgs e)
        {
            TryPartialLoadModelToEdition(
                () =>
                {
                    RegionEdit = RegionSettingsList.GetItem(Model.Region);
                });
        }
    }
}
