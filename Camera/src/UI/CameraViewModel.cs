/*
 * Backs the camera window. It holds string copies of the device's crop region, objective,
 * magnification, storage options and sensor temperature for binding. It also holds two list boxes
 * of saved camera and storage settings, plus commands that apply the selected settings, nudge the
 * crop offset and save it. The constructor seeds the fields from the CameraDevice. Update, an
 * override of the base method, refreshes them from the device through SetProperty. The commands
 * never change these values themselves: they call CameraDevice methods, and the results appear on
 * the next Update.
 */
#region Using Directives
using Camera.Models.Settings;
using Camera.Services.Devices;
using Camera.Services.SettingsConverters;

using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Devices;
using MicroscopeCommon.Services.SettingsConverter;
using MicroscopeCommon.UI.Core;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.UI;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings.ListBox;
using System;
using System.Collections.Generic;
using System.Linq;
#endregion

namespace Camera.UI
{
    public class CameraViewModel : DeviceViewModel
    {
        #region Constants
        /// <summary>
        /// The offset commands move the crop offset one step per call within -300 to 300 inclusive;
        /// a step that would leave this range is dropped without a message.
        /// </summary>
        private const int MaximumOffset = 300;
        private const int MinimumOffset = -300;
        #endregion

        #region Static Variables
        /// <summary>
        /// Converters for stored camera settings lists; the storage lists below use the same list
        /// converter plus a storage-specific one.
        /// </summary>
        private static readonly UserSettingsConversionManager CameraSettingsConversionManager = new UserSettingsConversionManager(new List<IUserSettingsConverter>()
        {
            new UserSettingsListConverterV2_2_0_0()
        }.AsReadOnly());

        private static readonly UserSettingsConversionManager StorageSettingsConversionManager = new UserSettingsConversionManager(new List<IUserSettingsConverter>()
        {
            new UserSettingsListConverterV2_2_0_0(),
            new StorageSettingsConverterV2_2_0_0()
        }.AsReadOnly());
        #endregion

        #region Member Variables
        /// <summary>
        /// The source of every displayed value, kept as the concrete CameraDevice type so its
        /// camera-specific members can be read.
        /// </summary>
        private CameraDevice _cameraDevice;
        private string currentCameraSettings;
        private string currentStorageSettings;
        private string aoiOffsetX;
        private string aoiOffsetY;
        private string aoiWidth;
        private string aoiHeight;
        /// <summary>
        /// Last integer values read from the device; Update compares the device against these
        /// caches and rebuilds the display strings from them.
        /// </summary>
        private int aoiOffsetXDevice;
        private int aoiOffsetYDevice;
        private int aoiWidthDevice;
        private int aoiHeightDevice;
        private string objective;
        private string magFactor;
        /// <summary>
        /// Cached numeric magnification; the MagFactor string is rebuilt from it with two decimals
        /// on each Update.
        /// </summary>
        private double magFactorDevice;
        private string savePath;
        private string saveDirectory;
        private string saveFile;
        private string saveFormat;
        private string saveCompression;
        private bool saveProject;
        private bool autosave;
        private string sensorTemperature;
        /// <summary>
        /// Null means no temperature reading. The field starts as null with an empty display
        /// string, so a device that keeps reporting null leaves the display empty rather than
        /// showing Unknown. The first non-null reading fills SensorTemperature.
        /// </summary>
        private double? sensorTemperatureDevice;
        #endregion

        #region Properties
        public UserSettingsListBoxViewModel<CameraUserSettings, CameraSettingsViewModel> CameraSettingsListBox { get; }

        public UserSettingsListBoxViewModel<StorageUserSettings, StorageSettingsViewModel> StorageSettingsListBox { get; }

        public string CurrentCameraSettings
        {
            get { return currentCameraSettings; }
            set { base.SetProperty(nameof(CurrentCameraSettings), ref currentCameraSettings, value); }
        }

        public string CurrentStorageSettings
        {
            get { return currentStorageSettings; }
            set { base.SetProperty(nameof(CurrentStorageSettings), ref currentStorageSettings, value); }
        }

        public ViewModelCommand SetCommand { get; }

        public ViewModelCommand OffsetXUpCommand { get; }

        public ViewModelCommand OffsetXDownCommand { get; }

        public ViewModelCommand OffsetYUpCommand { get; }

        public ViewModelCommand OffsetYDownCommand { get; }

        public ViewModelCommand SaveCameraOffsetCommand { get; }

        public string AOIOffsetX
        {
            get { return aoiOffsetX; }
            set { base.SetProperty(nameof(AOIOffsetX), ref aoiOffsetX, value); }
        }

        public string AOIOffsetY
        {
            get { return aoiOffsetY; }
            set { base.SetProperty(nameof(AOIOffsetY), ref aoiOffsetY, value); }
        }

        public string AOIWidth
        {
            get { return aoiWidth; }
            set { base.SetProperty(nameof(AOIWidth), ref aoiWidth, value); }
        }

        public string AOIHeight
        {
            get { return aoiHeight; }
            set { base.SetProperty(nameof(AOIHeight), ref aoiHeight, value); }
        }

        public string Objective
        {
            get { return objective; }
            set { base.SetProperty(nameof(Objective), ref objective, value); }
        }

        public string MagFactor
        {
            get { return magFactor; }
            set { base.SetProperty(nameof(MagFactor), ref magFactor, value); }
        }

        /// <summary>
        /// Magnification choices formatted with two decimals and fixed at construction;
        /// CameraWindow copies them into its combo box.
        /// </summary>
        public List<string> MagFactors { get; private set; }

        public string SensorTemperature
        {
            get { return sensorTemperature; }
            set { base.SetProperty(nameof(SensorTemperature), ref sensorTemperature, value); }
        }

        public string SavePath
        {
            get { return savePath; }
            set { base.SetProperty(nameof(SavePath), ref savePath, value); }
        }

        public string SaveDirectory
        {
            get { return saveDirectory; }
            set { base.SetProperty(nameof(SaveDirectory), ref saveDirectory, value); }
        }

        public string SaveFile
        {
            get { return saveFile; }
            set { base.SetProperty(nameof(SaveFile), ref saveFile, value); }
        }

        public string SaveFormat
        {
            get { return saveFormat; }
            set { base.SetProperty(nameof(SaveFormat), ref saveFormat, value); }
        }

        public string SaveCompression
        {
            get { return saveCompression; }
            set { base.SetProperty(nameof(SaveCompression), ref saveCompression, value); }
        }

        public bool SaveProject
        {
            get { return saveProject; }
            set { base.SetProperty(nameof(SaveProject), ref saveProject, value); }
        }

        public bool Autosave
        {
            get { return autosave; }
            set { base.SetProperty(nameof(Autosave), ref autosave, value); }
        }

        /// <summary>
        /// Read from the device settings on each access; CameraWindow checks it once, while
        /// building its compression list.
        /// </summary>
        public bool CanUseJetrawCompression
        {
            get { return _cameraDevice.DeviceSettings.JetrawEnable; }
        }
        #endregion

        #region Constructors
        public CameraViewModel(CameraDevice device, MicroscopeAppServices services) : base(device, services)
        {
            // Save microscope
            _cameraDevice = device;

            // Create ListBox ViewModel
            CameraSettingsListBox = new UserSettingsListBoxViewModel<CameraUserSettings, CameraSettingsViewModel>(_cameraDevice.CameraSettings, services, CameraSettingsConversionManager, CreateCameraSettingsViewModel);
            // The camera list box creates its items through CreateCameraSettingsViewModel so they
            // get the sensor size; the storage list box is given null in that position.
            StorageSettingsListBox = new UserSettingsListBoxViewModel<StorageUserSettings, StorageSettingsViewModel>(_cameraDevice.StorageSettings, services, StorageSettingsConversionManager, null);

            // Save variables
            aoiOffsetX = _cameraDevice.AOIOffsetX.ToString();
            aoiOffsetY = _cameraDevice.AOIOffsetY.ToString();
            aoiWidth = _cameraDevice.AOIWidth.ToString();
            aoiHeight = _cameraDevice.AOIHeight.ToString();
            aoiOffsetXDevice = _cameraDevice.AOIOffsetX;
            aoiOffsetYDevice = _cameraDevice.AOIOffsetY;
            aoiWidthDevice = _cameraDevice.AOIWidth;
            aoiHeightDevice = _cameraDevice.AOIHeight;
            objective = _cameraDevice.Objective;
            magFactor = _cameraDevice.MagFactor.ToString("F2");
            magFactorDevice = _cameraDevice.MagFactor;
            // Formatted with F2 so the entries match the MagFactor string; for example, 2.0
            // becomes 2.00.
            MagFactors = new List<string>(_cameraDevice.DeviceSettings.MagFactors.Select(x => x.ToString("F2")));
            Autosave = _cameraDevice.StorageAutosave;
            SavePath = _cameraDevice.StoragePath;
            SaveProject = _cameraDevice.StorageProject;

            // Create commands
            SetCommand = new ViewModelCommand(Set);
            OffsetXUpCommand = new ViewModelCommand(OffsetXUp);
            OffsetXDownCommand = new ViewModelCommand(OffsetXDown);
            OffsetYUpCommand = new ViewModelCommand(OffsetYUp);
            OffsetYDownCommand = new ViewModelCommand(OffsetYDown);
            SaveCameraOffsetCommand = new ViewModelCommand(SaveCameraOffset);

            // Sensor temperature
            sensorTemperature = "";
            sensorTemperatureDevice = null;
        }
        #endregion

        #region Methods
        public void Set()
        {
            // Needs both a camera and a storage selection; the device receives the two entry
            // names, not the view models.
            if (CameraSettingsListBox.SelectedItem != null && StorageSettingsListBox.SelectedItem != null)
            {
                _cameraDevice.Set(CameraSettingsListBox.SelectedItem.Name, StorageSettingsListBox.SelectedItem.Name);
            }
            else
            {
                Services.PromptService.ShowError("Set: Camera and storage settings have to be selected.");
            }
        }

        public void OffsetXUp()
        {
            // Steps from the device's current offset rather than the displayed string, keeping the
            // current Y; at an offset of 300 the proposal is 301, which exceeds MaximumOffset, so
            // nothing is sent.
            var proposedValue = _cameraDevice.AOIOffsetX + 1;
            if (proposedValue <= MaximumOffset)
            {
                _cameraDevice.OffsetSet(proposedValue, _cameraDevice.AOIOffsetY);
            }
        }

        public void OffsetXDown()
        {
            // The downward step mirrors this: at -300 the proposal is -301, which is below
            // MinimumOffset, so nothing is sent.
            var proposedValue = _cameraDevice.AOIOffsetX - 1;
            if (proposedValue >= MinimumOffset)
            {
                _cameraDevice.OffsetSet(proposedValue, _cameraDevice.AOIOffsetY);
            }
        }

        public void OffsetYUp()
        {
            // Same stepping on Y, keeping the device's current X.
            var proposedValue = _cameraDevice.AOIOffsetY + 1;
            if (proposedValue <= MaximumOffset)
            {
                _cameraDevice.OffsetSet(_cameraDevice.AOIOffsetX, proposedValue);
            }
        }

        public void OffsetYDown()
        {
            var proposedValue = _cameraDevice.AOIOffsetY - 1;
            if (proposedValue >= MinimumOffset)
            {
                _cameraDevice.OffsetSet(_cameraDevice.AOIOffsetX, proposedValue);
            }
        }

        public void SaveCameraOffset()
        {
            // Save camera offset
            var error = _cameraDevice.SaveCameraOffset();
            // Runs from a command, so the error is shown to the user rather than returned.
            if (error != null)
            {
                Services.PromptService.ShowError($"Could not save camera offset. {error}");
            }
        }

        public override void Update()
        {
            // Update sensor temperature
            if (sensorTemperatureDevice != _cameraDevice.SensorTemperature)
            {
                sensorTemperatureDevice = _cameraDevice.SensorTemperature;
                // Rounded to one decimal, so 23.46 shows as 23.5°C; a reading that returns to null
                // after a value shows Unknown.
                SensorTemperature = (sensorTemperatureDevice != null) ? $"{Math.Round((double)sensorTemperatureDevice, 1)}°C" : "Unknown";
            }

            // Update current settings
            if (currentCameraSettings != _cameraDevice.CurrentCameraSettings) CurrentCameraSettings = _cameraDevice.CurrentCameraSettings;
            if (currentStorageSettings != _cameraDevice.CurrentStorageSettings) CurrentStorageSettings = _cameraDevice.CurrentStorageSettings;

            // Update variables
            if (aoiOffsetXDevice != _cameraDevice.AOIOffsetX) aoiOffsetXDevice = _cameraDevice.AOIOffsetX;
            // The device comparison only refreshes the cached integer; the string is reassigned
            // from that cache on every Update.
            AOIOffsetX = aoiOffsetXDevice.ToString();

            if (aoiOffsetYDevice != _cameraDevice.AOIOffsetY) aoiOffsetYDevice = _cameraDevice.AOIOffsetY;
            AOIOffsetY = aoiOffsetYDevice.ToString();

            if (aoiWidthDevice != _cameraDevice.AOIWidth) aoiWidthDevice = _cameraDevice.AOIWidth;
            AOIWidth = aoiWidthDevice.ToString();

            if (aoiHeightDevice != _cameraDevice.AOIHeight) aoiHeightDevice = _cameraDevice.AOIHeight;
            AOIHeight = aoiHeightDevice.ToString();

            // Objective and the storage values compare the bound property with the device and
            // assign only when they differ.
            if (objective != _cameraDevice.Objective) Objective = _cameraDevice.Objective;

            if (magFactorDevice != _cameraDevice.MagFactor) magFactorDevice = _cameraDevice.MagFactor;
            MagFactor = magFactorDevice.ToString("F2");

            if (SavePath != _cameraDevice.StoragePath) SavePath = _cameraDevice.StoragePath;

            if (SaveDirectory != _cameraDevice.StorageDirectory) SaveDirectory = _cameraDevice.StorageDirectory;

            if (SaveFile != _cameraDevice.StorageFile) SaveFile = _cameraDevice.StorageFile;

            if (SaveFormat != _cameraDevice.StorageFormat) SaveFormat = _cameraDevice.StorageFormat;

            if (SaveCompression != _cameraDevice.StorageCompression) SaveCompression = _cameraDevice.StorageCompression;

            if (SaveProject != _cameraDevice.StorageProject) SaveProject = _cameraDevice.StorageProject;

            // Compared through the field, but assigned through Autosave so the change passes
            // through SetProperty.
            if (autosave != _cameraDevice.StorageAutosave) Autosave = _cameraDevice.StorageAutosave;

            // Update ViewModels
            CameraSettingsListBox.Update();
            StorageSettingsListBox.Update();

            // Update base
            base.Update();
        }

        public override void SelectStartupSettings()
        {
            // Preselects the list entries whose names match the device's current settings; a null
            // name leaves that list's selection as it is.
            if (_cameraDevice.CurrentCameraSettings != null)
            {
                CameraSettingsListBox.SelectedItem = CameraSettingsListBox.Items.GetItem(_cameraDevice.CurrentCameraSettings);
            }

            if (_cameraDevice.CurrentStorageSettings != null)
            {
                StorageSettingsListBox.SelectedItem = StorageSettingsListBox.Items.GetItem(_cameraDevice.CurrentStorageSettings);
            }
        }

        private CameraSettingsViewModel CreateCameraSettingsViewModel(CameraUserSettings model)
        {
            // Item factory for the camera list box; it passes the sensor size so each editor can
            // bound its crop width and height.
            return new CameraSettingsViewModel(model, Services, _cameraDevice.SensorWidth, _cameraDevice.SensorHeight);
        }
        #endregion
    }
}
