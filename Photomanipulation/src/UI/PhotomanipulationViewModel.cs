/*
 * Backs the photomanipulation panel. It provides list boxes over the component's pending region
 * and position lists, arrow commands that nudge the internal and external laser offsets, and a
 * command that folds those offsets into the base offsets. Update copies the offsets from the
 * component only when the component's ModifiedVersion differs from the last one seen, then
 * refreshes both list boxes. The arrow commands write to the component, not to this view model's
 * properties, so the shown values follow on a later Update. Position editors get the region list
 * box's items, so they choose among the same regions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photomanipulation.Models;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings.ListBox;
using AppServices = MicroscopeCommon.Services.MicroscopeAppServices;
using Newtonsoft.Json;
using System.Windows;
using Photomanipulation.Models.Settings;

namespace Photomanipulation.UI
{
    public class PhotomanipulationViewModel : BaseViewModel
    {
        /// <summary>
        /// The clamp used by all eight arrow commands: each offset stays within -20 to 20.
        /// </summary>
        private const int OffsetRange = 20;

        private readonly AppServices _services;
        private PhotomanipulationComponent _photomanipulationComponent;

        public UserSettingsListBoxViewModel<RegionUserSettings, RegionSettingsViewModel> RegionSettingsListBox { get; }
        public UserSettingsListBoxViewModel<PhotomanPositionUserSettings, PhotomanPositionSettingsViewModel> PhotomanPositionSettingsListBox { get; }

        /// <summary>
        /// Handed to the region list box; the position list box gets its own manager, built the
        /// same way.
        /// </summary>
        private static readonly UserSettingsConversionManager RegionSettingsConversionManager 
            = new UserSettingsConversionManager(
                new List<IUserSettingsConverter>
                {
                    new MicroscopeCommon.Services.SettingsConverter.UserSettingsListConverterV2_2_0_0()
                }.AsReadOnly());

        private static readonly UserSettingsConversionManager PhotomanPositionSettingsConversionManager
            = new UserSettingsConversionManager(
                new List<IUserSettingsConverter>
                {
                    new MicroscopeCommon.Services.SettingsConverter.UserSettingsListConverterV2_2_0_0()
                }.AsReadOnly());

        /// <summary>
        /// The private setter is used only by Update, which copies the value from the component.
        /// </summary>
        private double _offsetInternalX;
        public double OffsetInternalX
        {
            get { return _offsetInternalX; }
            private set
            {
                if (_offsetInternalX == value)
                    return;

                SetProperty("OffsetInternalX", ref _offsetInternalX, value);
            }
        }

        private double _offsetInternalY;
        public double OffsetInternalY
        {
            get { return _offsetInternalY; }
            private set
            {
                if (_offsetInternalY == value)
                    return;

                SetProperty("OffsetInternalY", ref _offsetInternalY, value);
            }
        }

        /// <summary>
        /// Starts at -1, so the first Update copies the offsets unless the component reports that
        /// same version.
        /// </summary>
        private int _photomanipulationComponentLastKnownVersion = -1;

        private double _offsetExternalX;
        public double OffsetExternalX
        {
            get { return _offsetExternalX; }
            private set
            {
                if (_offsetExternalX == value)
                    return;

                SetProperty("OffsetExternalX", ref _offsetExternalX, value);
            }
        }

        private double _offsetExternalY;
        public double OffsetExternalY
        {
            get { return _offsetExternalY; }
            private set
            {
                if (_offsetExternalY == value)
                    return;

                SetProperty("OffsetExternalY", ref _offsetExternalY, value);
            }
        }

        public ViewModelCommand OffsetInternalLeftCommand { get; }
        public ViewModelCommand OffsetInternalRightCommand { get; }
        public ViewModelCommand OffsetInternalUpCommand { get; }
        public ViewModelCommand OffsetInternalDownCommand { get; }

        public ViewModelCommand OffsetExternalLeftCommand { get; }
        public ViewModelCommand OffsetExternalRightCommand { get; }
        public ViewModelCommand OffsetExternalUpCommand { get; }
        public ViewModelCommand OffsetExternalDownCommand { get; }

        public ViewModelCommand CalculateBaseOffsetsCommand { get; }

        public bool HasExternalLaser { get { return _photomanipulationComponent.HasExternalLaser; } }

        public PhotomanipulationViewModel(PhotomanipulationComponent photomanipulationComponent, AppServices services)
        {
            _services = services;
            _photomanipulationComponent = photomanipulationComponent;

            // Built before the position list box, because CreatePhotomanPositionSettingsViewModel,
            // handed to that list box, reads this list box's Items.
            RegionSettingsListBox = new UserSettingsListBoxViewModel<RegionUserSettings, RegionSettingsViewModel>(
                photomanipulationComponent.RegionSettings, services, RegionSettingsConversionManager);

            PhotomanPositionSettingsListBox = new UserSettingsListBoxViewModel
                <PhotomanPositionUserSettings, PhotomanPositionSettingsViewModel>(
                photomanipulationComponent.PositionCoordinatesSettings, services, PhotomanPositionSettingsConversionManager,
                CreatePhotomanPositionSettingsViewModel);

            OffsetInternalLeftCommand = new ViewModelCommand(OffsetInternalLeft);
            OffsetInternalRightCommand = new ViewModelCommand(OffsetInternalRight);
            OffsetInternalUpCommand = new ViewModelCommand(OffsetInternalUp);
            OffsetInternalDownCommand = new ViewModelCommand(OffsetInternalDown);

            OffsetExternalLeftCommand = new ViewModelCommand(OffsetExternalLeft);
            OffsetExternalRightCommand = new ViewModelCommand(OffsetExternalRight);
            OffsetExternalUpCommand = new ViewModelCommand(OffsetExternalUp);
            OffsetExternalDownCommand = new ViewModelCommand(OffsetExternalDown);

            CalculateBaseOffsetsCommand = new ViewModelCommand(CalculateBaseOffsets);
        }

        /// <summary>
        /// FirstOrDefault gives null on an empty list, leaving nothing selected.
        /// </summary>
        public void SelectStartupSettings()
        {
            RegionSettingsListBox.SelectedItem = RegionSettingsListBox.Items.FirstOrDefault();
            PhotomanPositionSettingsListBox.SelectedItem = PhotomanPositionSettingsListBox.Items.FirstOrDefault();
        }

        /// <summary>
        /// The offset fields are refreshed only after a version change, but both list boxes are
        /// updated on every call.
        /// </summary>
        public void Update()
        {
            if (_photomanipulationComponentLastKnownVersion != _photomanipulationComponent.ModifiedVersion)
            {
                _photomanipulationComponentLastKnownVersion = _photomanipulationComponent.ModifiedVersion;

                OffsetInternalX = _photomanipulationComponent.OffsetInternalX;
                OffsetInternalY = _photomanipulationComponent.OffsetInternalY;
                OffsetExternalX = _photomanipulationComponent.OffsetExternalX;
                OffsetExternalY = _photomanipulationComponent.OffsetExternalY;
            }

            RegionSettingsListBox.Update();
            PhotomanPositionSettingsListBox.Update();
        }

        /// <summary>
        /// Steps by 0.2, rounds to one decimal to stop floating-point drift building up, then
        /// clamps. For example, -19.9 becomes -20.1, which is clamped to -20. The other seven
        /// commands work the same way; Up and Right add, while Down and Left subtract.
        /// </summary>
        private void OffsetInternalLeft()
        {
            _photomanipulationComponent.OffsetInternalX = Math.Max(-OffsetRange, Math.Round(_photomanipulationComponent.OffsetInternalX - 0.2, 1));
        }

        private void OffsetInternalRight()
        {
            _photomanipulationComponent.OffsetInternalX = Math.Min(OffsetRange, Math.Round(_photomanipulationComponent.OffsetInternalX + 0.2, 1));
        }

        private void OffsetInternalDown()
        {
            _photomanipulationComponent.OffsetInternalY = Math.Max(-OffsetRange, Math.Round(_photomanipulationComponent.OffsetInternalY - 0.2, 1));
        }

        private void OffsetInternalUp()
        {
            _photomanipulationComponent.OffsetInternalY = Math.Min(OffsetRange, Math.Round(_photomanipulationComponent.OffsetInternalY + 0.2, 1));
        }

        private void OffsetExternalLeft()
        {
            _photomanipulationComponent.OffsetExternalX = Math.Max(-OffsetRange, Math.Round(_photomanipulationComponent.OffsetExternalX - 0.2, 1));
        }

        private void OffsetExternalRight()
        {
            _photomanipulationComponent.OffsetExternalX = Math.Min(OffsetRange, Math.Round(_photomanipulationComponent.OffsetExternalX + 0.2, 1));
        }

        private void OffsetExternalDown()
        {
            _photomanipulationComponent.OffsetExternalY = Math.Max(-OffsetRange, Math.Round(_photomanipulationComponent.OffsetExternalY - 0.2, 1));
        }

        private void OffsetExternalUp()
        {
            _photomanipulationComponent.OffsetExternalY = Math.Min(OffsetRange, Math.Round(_photomanipulationComponent.OffsetExternalY + 0.2, 1));
        }

        private void CalculateBaseOffsets()
        {
            // Without a scanner factor, the method shows a warning and changes nothing.
            if (_photomanipulationComponent.ScannerFactor == null)
            {
                _services.PromptService.ShowWarning("Scanner factor is not available.");
                return;
            }

            // The list holds the component's own OffsetsBase objects. OffsetsBase must be a class
            // for the compound assignments below to compile, so they change the component's base
            // offsets in place.
            List<OffsetsBase> offsetsBases = new List<OffsetsBase> {
                _photomanipulationComponent.OffsetsBaseInternal,
                _photomanipulationComponent.OffsetsBaseExternal };


            for (int i = 0; i < offsetsBases.Count; i++)
            {
                // Index 0 is the internal laser and index 1 the external one. Both are folded even
                // when the settings have no external laser.
                bool internalLaser = (i == 0);
                double offsetX = (i == 0) ? _photomanipulationComponent.OffsetInternalX : _photomanipulationComponent.OffsetExternalX;
                double offsetY = internalLaser ? _photomanipulationComponent.OffsetInternalY : _photomanipulationComponent.OffsetExternalY;

                // Folded as the acquisition controller applies them: Y is added to Scanner1 and X
                // is subtracted from Scanner2. For example with factor 2, X 1.4 and Y 0.6, Scanner1
                // rises by 1.2 and Scanner2 falls by 2.8.
                offsetsBases[i].Scanner1Offset += offsetY * _photomanipulationComponent.ScannerFactor.Value;
                offsetsBases[i].Scanner2Offset -= offsetX * _photomanipulationComponent.ScannerFactor.Value;
            }

            // The offsets are now included in the base values, so they are zeroed to keep the same
            // shift from being applied on top again.
            _photomanipulationComponent.OffsetInternalX = 0;
            _photomanipulationComponent.OffsetInternalY = 0;
            _photomanipulationComponent.OffsetExternalX = 0;
            _photomanipulationComponent.OffsetExternalY = 0;

            // The JSON keys are the names of the settings properties the base offsets were loaded
            // from in Initialize.
            var outputText = JsonConvert.SerializeObject(new Dictionary<string, OffsetsBase>()
            {
                { nameof(PhotomanipulationComponentSettings.OffsetsBaseInternal), _photomanipulationComponent.OffsetsBaseInternal },
                { nameof(PhotomanipulationComponentSettings.OffsetsBaseExternal), _photomanipulationComponent.OffsetsBaseExternal }
            }, Formatting.Indented);
            

            // The result is copied to the clipboard and also shown in the message.
            Clipboard.SetText(outputText);
            _services.PromptService.ShowInfo("Calculated base offsets copied to clipboard.\n" + outputText);
        }

        /// <summary>
        /// Factory for the position list box. Each editor it creates shares the region list box's
        /// Items.
        /// </summary>
        private PhotomanPositionSettingsViewModel CreatePhotomanPositionSettingsViewModel(PhotomanPositionUserSettings model)
        {
            return new PhotomanPositionSettingsViewModel(model, _services, RegionSettingsListBox.Items);
        }
    }
}
