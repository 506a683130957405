/*
 * Holds the photomanipulation settings: a component configuration plus two user-settings lists,
 * regions and position coordinates. Initialize loads them, LoadDependencies links the position
 * list to a stage's position settings, and a view model exposes everything to the panel and menu
 * built in GetUI. Each list is kept as a pending object that the UI edits and an active reference
 * that readers and SaveUserSettings use. The two are the same object until FreezeUserSettings
 * swaps in clones, which stay until UnfreezeUserSettings. Initialize must run before
 * LoadDependencies, Start and GetUI, because _settings and _viewModel are created there.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MicroscopeCommon.Models.Commands;
using MicroscopeCommon.Models.Commands.Executors;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.UI.ComponentUIBundle;
using Photomanipulation.Models;
using Photomanipulation.Models.Commands;
using Photomanipulation.Models.Settings;
using Photomanipulation.UI;
using SoftwareCommon.Models.Settings.UserSettings;
using StageXYZ;

namespace Photomanipulation
{
    public class PhotomanipulationComponent : BaseComponent, ICommandExecutorOwner, ICommandExecutor, MicroscopeCommon.Models.Settings.IUserSettingsOwner
    {
        /// <summary>
        /// Name prefixes handed to the two list constructors below.
        /// </summary>
        private const string RegionSettingsNamePrefix = "Region";
        private const string PositionCoordinatesSettingsNamePrefix = "Position";
        /// <summary>
        /// The same names are used to load a list in Initialize and to save it in SaveUserSettings,
        /// so a saved list is found again under the name it was written with.
        /// </summary>
        private const string RegionSettingsName = "RegionSettings";
        private const string PositionCoordinatesSettingsName = "PositionCoordinatesSettings";
        private const string CalculateBaseOffsetsMenuHeader = "Calculate base offsets";

        /// <summary>
        /// Null until Initialize loads it, so HasExternalLaser and LoadDependencies depend on
        /// Initialize having succeeded.
        /// </summary>
        private PhotomanipulationComponentSettings _settings;

        /// <summary>
        /// What readers and saving see: the same object as _pendingRegionSettings, except between
        /// FreezeUserSettings and UnfreezeUserSettings, when it is a clone.
        /// </summary>
        private UserSettingsList<RegionUserSettings> _activeRegionSettings;
        /// <summary>
        /// The list the UI edits, reached through RegionSettings.
        /// </summary>
        private readonly UserSettingsList<RegionUserSettings> _pendingRegionSettings
            = new UserSettingsList<RegionUserSettings>(RegionSettingsNamePrefix);

        private UserSettingsList<PhotomanPositionUserSettings> _activePositionCoordinatesSettings;
        /// <summary>
        /// Synchronized variant whose SourceList is set to the stage device's position settings in
        /// LoadDependencies, when that stage is found.
        /// </summary>
        private readonly SynchronizedUserSettingsList<PhotomanPositionUserSettings> _pendingPositionCoordinatesSettings
            = new SynchronizedUserSettingsList<PhotomanPositionUserSettings>(PositionCoordinatesSettingsNamePrefix);

        private PhotomanipulationViewModel _viewModel;

        /// <summary>
        /// Loaded from the component settings in Initialize. CalculateBaseOffsets changes its
        /// scanner offsets in place through this reference.
        /// </summary>
        private OffsetsBase _offsetsBaseInternal;
        public OffsetsBase OffsetsBaseInternal
        {
            get { return GetProperty(ref _offsetsBaseInternal); }
            set { SetProperty(ref _offsetsBaseInternal, value); }
        }

        private OffsetsBase _offsetsBaseExternal;
        public OffsetsBase OffsetsBaseExternal
        {
            get { return GetProperty(ref _offsetsBaseExternal); }
            set { SetProperty(ref _offsetsBaseExternal, value); }
        }

        /// <summary>
        /// Fine-tune offsets nudged by the view model in 0.2 steps within ±20. CalculateBaseOffsets
        /// folds them into the base offsets and resets them to zero.
        /// </summary>
        private double _offsetInternalX;
        public double OffsetInternalX
        {
            get { return GetProperty(ref _offsetInternalX); }
            set { SetProperty(ref _offsetInternalX, value); }
        }

        private double _offsetInternalY;
        public double OffsetInternalY
        {
            get { return GetProperty(ref _offsetInternalY); }
            set { SetProperty(ref _offsetInternalY, value); }
        }

        private double _offsetExternalX;
        public double OffsetExternalX
        {
            get { return GetProperty(ref _offsetExternalX); }
            set { SetProperty(ref _offsetExternalX, value); }
        }

        private double _offsetExternalY;
        public double OffsetExternalY
        {
            get { return GetProperty(ref _offsetExternalY); }
            set { SetProperty(ref _offsetExternalY, value); }
        }

        /// <summary>
        /// Null until SetScannerFactor is called; nothing in Initialize sets it.
        /// CalculateBaseOffsets only warns and stops while it is null.
        /// </summary>
        private double? _scannerFactor;
        public double? ScannerFactor
        {
            get { return GetProperty(ref _scannerFactor); }
            set { SetProperty(ref _scannerFactor, value); }
        }

        /// <summary>
        /// The component executes its own commands through Execute.
        /// </summary>
        public ICommandExecutor CommandExecutor
        {
            get { return this; }
        }

        /// <summary>
        /// A new read-only list is built on every call.
        /// </summary>
        public ReadOnlyCollection<Type> CommandsType
        {
            get
            {
                return new List<Type>
                {
                    typeof(OffsetsBaseGetCommand),
                    typeof(OffsetsBaseSetCommand)
                }.AsReadOnly();
            }
        }

        /// <summary>
        /// Exposes the pending list, so UI edits never reach a frozen snapshot.
        /// </summary>
        public UserSettingsList<RegionUserSettings> RegionSettings
        {
            get { return _pendingRegionSettings; }
        }

        public SynchronizedUserSettingsList<PhotomanPositionUserSettings> PositionCoordinatesSettings
        {
            get { return _pendingPositionCoordinatesSettings; }
        }

        /// <summary>
        /// Always false outside a freeze, since pending and active are then the same object. During
        /// a freeze, it reports whether the pending lists' versions differ from those of the
        /// snapshots.
        /// </summary>
        public bool HasPendingChanges
        {
            get
            {
                lock (ObjectLock)
                {
                    if (_pendingRegionSettings.ModifiedVersion != _activeRegionSettings.ModifiedVersion)
                        return true;

                    if (_pendingPositionCoordinatesSettings.ModifiedVersion != _activePositionCoordinatesSettings.ModifiedVersion)
                        return true;

                    return false;
                }
            }
        }

        public bool HasExternalLaser { get { return _settings.ExternalLaser; } }

        /// <summary>
        /// Active and pending start as the same object, so readers see edits immediately until the
        /// first freeze.
        /// </summary>
        public PhotomanipulationComponent()
        {
            RegionSettings.SetOwner(this);
            _activeRegionSettings = _pendingRegionSettings;

            PositionCoordinatesSettings.SetOwner(this);
            _activePositionCoordinatesSettings = _pendingPositionCoordinatesSettings;
        }

        /// <summary>
        /// Returns null on success, or the first error found; each later step is skipped once one
        /// fails.
        /// </summary>
        public override string Initialize(string name, string label, MicroscopeCommon.Services.MicroscopeAppServices services)
        {
            var result = base.Initialize(name, label, services);
            if (result != null)
                return result;

            result = services.SettingsManager.LoadComponentSettings(name, out _settings);
            if (result != null)
                return "Settings are not valid. " + result;

            OffsetsBaseInternal = _settings.OffsetsBaseInternal;
            OffsetsBaseExternal = _settings.OffsetsBaseExternal;
            OffsetInternalX = _settings.InternalOffsetX;
            OffsetInternalY = _settings.InternalOffsetY;
            OffsetExternalX = _settings.ExternalOffsetX;
            OffsetExternalY = _settings.ExternalOffsetY;

            result = services.SettingsManager.LoadUserSettingsList(name, RegionSettingsName, _pendingRegionSettings);
            if (result != null)
                return "Region settings are not valid. " + result;

            // Only the position list is loaded with the extra true argument.
            result = services.SettingsManager.LoadUserSettingsList(name, PositionCoordinatesSettingsName, _pendingPositionCoordinatesSettings, true);
            if (result != null)
                return "Position coordinates settings are not valid. " + result;

            // Built last, because its constructor creates list boxes over the lists loaded just
            // above.
            _viewModel = new PhotomanipulationViewModel(this, services);

            return null;
        }

        public override string LoadDependencies(ReadOnlyCollection<IComponent> components)
        {
            var result = base.LoadDependencies(components);
            if (result != null)
                return result;

            // The stage is found by the name in the settings. If no component has that name, or it
            // is not a StageXYZComponent, or it has no device, the position list keeps no source,
            // and null is still returned.
            var stageXYZComponent = components.FirstOrDefault(c => c.Name == _settings.StageXYZName) as StageXYZComponent;
            if (stageXYZComponent?.Device != null)
            {
                PositionCoordinatesSettings.SourceList = stageXYZComponent.Device.PositionSettings;
            }

            return null;
        }

        /// <summary>
        /// Refreshes the view model, then selects the first region and the first position.
        /// </summary>
        public override string Start()
        {
            var result = base.Start();
            if (result != null)
                return result;

            _viewModel.Update();
            _viewModel.SelectStartupSettings();

            return null;
        }

        public override MicroscopeCommon.UI.ComponentUIBundle.ComponentUIBundle GetUI()
        {
            var parentUI = base.GetUI();

            string image;
            // A missing image throws here, unlike the other overrides, which return an error
            // string.
            var error = Services.SettingsManager.GetComponentImage(Name, out image);
            if (error != null)
                throw new Exception(error);

            var panelInfo = new PanelInfo(new PhotomanipulationPanel(_viewModel, image), PanelLocation.PhotomanipulationTab);

            // The menu item is placed under _Components, in a submenu titled "Label (Name)".
            var componentTitle = Label + " (" + Name + ")";

            var menuItem = new System.Windows.Controls.MenuItem
            {
                Header = CalculateBaseOffsetsMenuHeader,
                Command = _viewModel.CalculateBaseOffsetsCommand
            };

            return parentUI.Add(null,
                new List<PanelInfo>
                {
                    panelInfo
                }.AsReadOnly(),
                new List<MenuItemInfo>
                {
                    new MenuItemInfo(menuItem, new List<string> {"_Components", componentTitle}.AsReadOnly())
                }.AsReadOnly());
        }

        public override void UpdateUI()
        {
            base.UpdateUI();
            _viewModel.Update();
        }

        /// <summary>
        /// Writes the active lists, so during a freeze the snapshot is saved, not the edits made
        /// since. Stops at the first error.
        /// </summary>
        public string SaveUserSettings(string directory)
        {
            lock (ObjectLock)
            {
                var result = Services.SettingsManager.SaveSettings(directory, Name, RegionSettingsName, _activeRegionSettings);
                if (result != null)
                    return result;

                result = Services.SettingsManager.SaveSettings(directory, Name, PositionCoordinatesSettingsName, _activePositionCoordinatesSettings);
                if (result != null)
                    return result;
            }
            return null;
        }

        public void FreezeUserSettings()
        {
            lock (ObjectLock)
            {
                // Clones the pending lists, so later UI edits leave the snapshot unchanged. Each
                // clone then gets this component as its owner.
                _activeRegionSettings = (UserSettingsList<RegionUserSettings>)_pendingRegionSettings.Clone();
                _activeRegionSettings.SetOwner(this);

                _activePositionCoordinatesSettings = ( UserSettingsList<PhotomanPositionUserSettings>)_pendingPositionCoordinatesSettings.Clone();
                _activePositionCoordinatesSettings.SetOwner(this);
            }
        }

        /// <summary>
        /// Points readers back at the live pending lists; the snapshots are dropped.
        /// </summary>
        public void UnfreezeUserSettings()
        {
            lock (ObjectLock)
            {
                _activeRegionSettings = _pendingRegionSettings;

                _activePositionCoordinatesSettings = _pendingPositionCoordinatesSettings;
            }
        }

        /// <summary>
        /// The only place in this code that sets ScannerFactor.
        /// </summary>
        public void SetScannerFactor(double photomanipulationScannerFactor)
        {
            ScannerFactor = photomanipulationScannerFactor;
        }

        /// <summary>
        /// Takes the lock so the read does not overlap a freeze or unfreeze swapping the reference.
        /// Returns the snapshot entry during a freeze.
        /// </summary>
        public PhotomanPositionUserSettings GetActivePositionSettings(string positionName)
        {
            lock (ObjectLock)
            {
                return _activePositionCoordinatesSettings.GetItem(positionName);
            }
        }

        public RegionUserSettings GetActiveRegionSettings(string regionName)
        {
            lock (ObjectLock)
            {
                return _activeRegionSettings.GetItem(regionName);
            }
        }

        /// <summary>
        /// Each command carries its own logic and applies it to this component.
        /// </summary>
        public IResponse Execute(ICommand command, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            return command.Apply(this, ct);
        }

        public void ResetExecutor()
        {

        }
    }
}
