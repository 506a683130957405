using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;

namespace MicroscopeControl.Services.SettingsConverters
{
    /// <summary>
    /// Holds no instance state: file names, property names and defaults are constants, and the maps
    /// for each run live as locals inside Convert.
    /// </summary>
    public class SettingsConverterV2_2_0_0 : ISettingsConverter
    {
        /// <summary>
        /// Components created for every microscope in the second pass, as (component name,
        /// ComponentType value, ComponentLabel value). Each becomes NAME_Component.json, and its
        /// name is appended to that microscope's Components list.
        /// </summary>
        private static readonly List<Tuple<string, string, string>> NewComponentSettings = new List<Tuple<string, string, string>>
        {
            Tuple.Create(TimeLapseControllerName, "TimeLapseController", "Time-Lapse Controller"),
            Tuple.Create("COMSERV", "JsonCommandServer", "Command Server"),
            Tuple.Create(PyMCSLauncherName, "PyMCSLauncher", "PyMCS Launcher"),
            Tuple.Create(ImageViewerName, "ImageViewer", "Image Viewer"),
        };
        // Application
        private static readonly string ApplicationSettingsFile = Path.Combine(MicroscopeDirectory, "ApplicationSettings.json");
        // Microscope
        private const string PhotomanipulationDriverSettingsFile = "PHMAN_Driver.json";
        private const string MicroscopeSettingsFile = "MicroscopeSettings.json";
        private const string MicroscopeDevicesFile = "MicroscopeDevices.json";
        /// <summary>
        /// Acquisition settings are read under the old name in each user directory and written
        /// under the new name, and the old file is then deleted.
        /// </summary>
        private const string AcquisitionSettingsOldFile = "AcquisitionSettings.json";
        private const string AcquisitionSettingsNewFile = "TLAPSE_AcquisitionSettings.json";
        private const string StorageSettingsSuffix = "StorageSettings.json";
        private const string CameraObjectiveSettingsFile = "CAM_Objective.json";
        /// <summary>
        /// A NAME_Device.json file becomes NAME_Component.json by substring replacement of this
        /// suffix in its full path.
        /// </summary>
        private const string DeviceSuffix = "_Device.json";
        private const string ComponentSuffix = "_Component.json";
        private const string ObjectiveSuffix = "_Objective.json";
        /// <summary>
        /// A file ending in the old suffix is renamed by substring replacement, e.g.
        /// STAGE_CoordinatesSettings.json becomes STAGE_PositionCoordinatesSettings.json.
        /// </summary>
        private const string PositionCoordinatesSettingsOldSuffix = "CoordinatesSettings.json";
        private const string PositionCoordinatesSettingsNewSuffix = "PositionCoordinatesSettings.json";
        private const string MicroscopeDirectory = "Microscope";
        private const string DriversDirectory = "Drivers";
        private const string UserDirectory = "User";
        private const string ObjectiveDirectory = "Objective";
        /// <summary>
        /// With the suffix, this names each objective directory from the camera magnification, e.g.
        /// magnification 20 gives "Water immersion 20X".
        /// </summary>
        private const string ObjectiveDirectoryPrefix = "Water immersion ";
        private const string ObjectiveDirectorySuffix = "X";
        // Microscope Names
        private const string PhotomanipulationName = "PHMAN";
        /// <summary>
        /// Fixed names written into the new time-lapse controller and into device components; they
        /// are not looked up from the device list.
        /// </summary>
        private const string StageName = "STAGE";
        private const string AcquisitionControllerName = "ACQ";
        private const string CameraName = "CAM";
        private const string AdaptiveLightSheetPrefix = "ADLS";
        private const string PyMCSLauncherName = "PYMCS";
        private const string ImageViewerName = "IMVIEWER";
        private const string TimeLapseControllerName = "TLAPSE";
		/// <summary>
		/// Prefixes are matched with StartsWith, so a name starting with EMFW2 also passes every
		/// EMFW check.
		/// </summary>
		private const string IlluminationFilterWheelPrefix = "ILFW";
        private const string EmissionFilterWheel1Prefix = "EMFW";
        private const string EmissionFilterWheel2Prefix = "EMFW2";
        /// <summary>
        /// Matches files for both illumination modules when choosing objective files to extend with
        /// residual values.
        /// </summary>
        private const string IlluminationModulePrefix = "ILUM";
        private const string IlluminationModule1Prefix = "ILUM1";
        private const string IlluminationModule2Prefix = "ILUM2";
        // Microscope Names - Light Sheets
        private const string LS1Name = "ILM_1";
        /// <summary>
        /// An LS1 microscope (model ILM_1) gets 90 for both image viewer illumination angles, and
        /// any other model gets -30 and 30.
        /// </summary>
        private const double LS1IlluminationAngle = 90;
        private const double LS2Illumination1Angle = -30;
        private const double LS2Illumination2Angle = 30;
        /// <summary>
        /// Written into every acquisition controller component, replacing any value already there.
        /// </summary>
        private const double DefaultScanner2To3Factor = 0.111;
        // Properties
        private const string DeviceNameProperty = "DeviceName";
        private const string ComponentsProperty = "Components";
        private const string PanelLocationProperty = "PanelLocation";
        private const string PhotomanNameProperty = "PhotomanName";
        private const string CameraNameProperty = "CameraName";
        private const string AcquisitionControllerNameProperty = "AcquisitionControllerName";
        private const string IlluminationFilterWheelNameProperty = "IlluminationFilterWheelName";
        private const string EmissionFilterWheelsNameProperty = "EmissionFilterWheelsName";
        private const string PhotomanipulationEmissionFilterProperty = "PhotomanipulationEmissionFilter";
        private const string PhotomanipulationEmissionFilterPropertyValue = "Photomanipulation";
        private const string SettableDevicesProperty = "SettableDevices";
        private const string PyMCSPathProperty = "PyMCSPath";
        private const string PythonInterpreterProperty = "PythonInterpreter";
        private const string DriverTypeProperty = "DriverType";
        private const string VersionProperty = "Version";
        private const string VerifyCameraImageReceivedProperty = "VerifyCameraImageReceived";
        private const string MagnificationProperty = "Magnification";
        private const string DefaultObjectiveProperty = "DefaultObjective";
        private const string SetLabelProperty = "SetLabel";
        private const string ImageViewerNameProperty = "ImageViewerName";
        private const string OverlaysProperty = "Overlays";
        private const string MicroscopeModelProperty = "MicroscopeModel";
        private const string Illumination1AngleProperty = "Illumination1Angle";
        private const string Illumination2AngleProperty = "Illumination2Angle";
        /// <summary>
        /// Both tilt factors start at 0 in the ACQ_Objective.json file created for each objective
        /// directory.
        /// </summary>
        private const string AcquisitionControllerScanner2To3FactorProperty = "Scanner2To3Factor";
        private const string AcquisitionControllerIllumin1TiltFactorProperty = "Illumin1TiltFactor";
        private const string AcquisitionControllerIllumin2TiltFactorProperty = "Illumin2TiltFactor";
        /// <summary>
        /// Residual values added as 0 to illumination module objective files.
        /// </summary>
        private const string ResidualTranslationXProperty = "ResidualTranslationX";
        private const string ResidualRotationXProperty = "ResidualRotationX";
        private const string ResidualTranslationZProperty = "ResidualTranslationZ";
        private const string ResidualRotationZProperty = "ResidualRotationZ";
        // Array Properties
        private const string AcquisitionControllerComponentType = "AcquisitionController";
        /// <summary>
        /// Component types after the Device suffix is stripped. The image viewer needs a StageXYZ
        /// component in every microscope and uses the first one found.
        /// </summary>
        private const string StageComponentType = "StageXYZ";
        private const string PhotoManipulationComponentType = "Photomanipulation";
        // Type Properties
        private const string DeviceTypeSuffix = "Device";
        /// <summary>
        /// Removed from each driver file's DriverType value in the same way.
        /// </summary>
        private const string DriverTypeSuffix = "Driver";
        private const string ComponentTypeOldProperty = "DeviceType";
        private const string ComponentTypeNewProperty = "ComponentType";
        private const string ComponentLabelOldProperty = "DeviceLabel";
        private const string ComponentLabelNewProperty = "ComponentLabel";
        /// <summary>
        /// Old property names are renamed on each device file when present. A present old value
        /// overwrites any default set earlier in the device loop.
        /// </summary>
        private const string StageXYZNameOldProperty = "StageXYZDeviceName";
        private const string StageXYZNameNewProperty = "StageXYZName";
        private const string Illumin1NameOldProperty = "Illumin1DeviceName";
        private const string Illumin1NameNewProperty = "IlluminModule1Name";
        private const string Illumin2NameOldProperty = "Illumin2DeviceName";
        private const string Illumin2NameNewProperty = "IlluminModule2Name";
        // Panel Locations
        private const string IlluminationFilterWheelPanelLocation = "Illumination";
        private const string EmissionFilterWheel1PanelLocation = "Emission1";
        private const string EmissionFilterWheel2PanelLocation = "Emission2";
        private const string IlluminationModule1PanelLocation = "Illumination1";
        private const string IlluminationModule2PanelLocation = "Illumination2";
        // Misc
        private const string LightSheetOldSpelling = "Lightsheet";
        private const string LightSheetNewSpelling = "Light sheet";
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Built on each call, and also the version stamped by UpdateVersion at the end of a
        /// successful Convert.
        /// </summary>
        public Version TargetVersion { get { return new Version(2, 2, 0, 0); } }

        /// <summary>
        /// Returns null on success or an error message, and any exception anywhere is caught and
        /// its message returned. It expects Microscope, Drivers and User subdirectories plus
        /// Microscope/ApplicationSettings.json. Each microscope directory needs
        /// MicroscopeSettings.json, MicroscopeDevices.json, CAM_Objective.json and a
        /// NAME_Device.json for every listed device.
        /// </summary>
        public string Convert(string settingsDirectory)
        {
            try
            {
                Log.Debug("Converting microscope settings");
                var microscopeParentDirectory = Path.Combine(settingsDirectory, MicroscopeDirectory);
                // For each microscope directory, maps component type to device names. It is filled
                // in the first pass and read by the image viewer step.
                var microscopeComponents = new Dictionary<string, Dictionary<string, List<string>>>();
                // For each microscope directory, records whether its acquisition controller model
                // is ILM_1. It is set only when a device name contains ACQ, so a microscope
                // without one makes the later image viewer lookup throw, and Convert returns that
                // message.
                var microscopeIsLS1 = new Dictionary<string, bool>();
                // First pass: turns every entry of MicroscopeDevices.json into a component file
                // and records the device names in MicroscopeSettings.json.
                foreach (var microscopeDirectory in Directory.GetDirectories(microscopeParentDirectory))
                {
                    Log.Debug($"Converting directory {Path.GetFileName(microscopeDirectory)}");
                    microscopeComponents.Add(microscopeDirectory, new Dictionary<string, List<string>>());
                    // Components json
                    var microscopeSettingsPath = Path.Combine(microscopeDirectory, MicroscopeSettingsFile);
                    var microscopeSettingsJson = microscopeSettingsPath.LoadFromJsonFile<Dictionary<string, object>>();
                    // Read the list of microscope devices
                    var microscopeDevicesPath = Path.Combine(microscopeDirectory, MicroscopeDevicesFile);
                    var microscopeDeviceList = microscopeDevicesPath.LoadFromJsonFile<List<Dictionary<string, object>>>();
                    var microscopeComponentList = new List<string>();
                    // Computed before the loop so that the photomanipulation links below depend on
                    // the whole device list, not on device order. Every entry needs a string
                    // DeviceName.
                    var isPhotomanipulator = microscopeDeviceList.Any(d => (d[DeviceNameProperty] as string).Contains(PhotomanipulationName));
                    foreach (var deviceJson in microscopeDeviceList)
                    {
                        // Device Name
                        var deviceName = (string)deviceJson[DeviceNameProperty];
                        microscopeComponentList.Add(deviceName);
                        Log.Debug($"Converting device {deviceName}");
                        // Set Component Label
                        var deviceSettingsPath = Path.Combine(microscopeDirectory, deviceName + DeviceSuffix);
                        var deviceSettingsJson = deviceSettingsPath.LoadFromJsonFile<Dictionary<string, object>>();
                        // Label and type come from the device list entry, not from the device file
                        // itself.
                        deviceSettingsJson[ComponentLabelNewProperty] = deviceJson[ComponentLabelOldProperty];
                        var componentType = deviceJson[ComponentTypeOldProperty] as string;
                        // Worked example: "IlluminationModuleDevice" would become
                        // "IlluminationModule". This stripped value is both written and used as
                        // the grouping key below.
                        componentType = componentType.Replace(DeviceTypeSuffix, "");
                        deviceSettingsJson[ComponentTypeNewProperty] = componentType;
                        // These checks are not exclusive: a name such as EMFW2_A passes both the
                        // EMFW and the EMFW2 tests. The EMFW2 assignment coming later is what
                        // leaves it with Emission2.
                        if (deviceName.StartsWith(IlluminationFilterWheelPrefix))
                        {
                            deviceSettingsJson[PanelLocationProperty] = IlluminationFilterWheelPanelLocation;
                        }
                        if (deviceName.StartsWith(EmissionFilterWheel1Prefix))
                        {
                            deviceSettingsJson[PanelLocationProperty] = EmissionFilterWheel1PanelLocation;
                        }
                        if (deviceName.StartsWith(EmissionFilterWheel2Prefix))
                        {
                            deviceSettingsJson[PanelLocationProperty] = EmissionFilterWheel2PanelLocation;
                        }
                        if (deviceName.StartsWith(IlluminationModule1Prefix))
                        {
                            deviceSettingsJson[PanelLocationProperty] = IlluminationModule1PanelLocation;
                        }
                        if (deviceName.StartsWith(IlluminationModule2Prefix))
                        {
                            deviceSettingsJson[PanelLocationProperty] = IlluminationModule2PanelLocation;
                        }
                        // Set StageXYZName
                        if (deviceName.Contains(PhotomanipulationName))
                        {
                            // A photomanipulation device is linked to the stage by its fixed name.
                            // An existing StageXYZDeviceName value replaces this default further
                            // down.
                            deviceSettingsJson[StageXYZNameNewProperty] = StageName;
                        }
                        // Set PhotomanipulationName
                        if (deviceName.Contains(AcquisitionControllerName) && isPhotomanipulator)
                        {
                            // Only the acquisition controller of a microscope that has a
                            // photomanipulation device gets the fixed PHMAN link.
                            deviceSettingsJson[PhotomanNameProperty] = PhotomanipulationName;
                        }
                        // Remove Camera properties
                        if (deviceName.Contains(CameraName))
                        {
                            // Cameras get the fixed stage and image viewer names and lose their
                            // Overlays property.
                            deviceSettingsJson[StageXYZNameNewProperty] = StageName;
                            if (isPhotomanipulator)
                            {
                                deviceSettingsJson[PhotomanNameProperty] = PhotomanipulationName;
                            }
                            deviceSettingsJson[ImageViewerNameProperty] = ImageViewerName;
                            deviceSettingsJson.Remove(PhotomanNameProperty);
                            deviceSettingsJson.Remove(OverlaysProperty);
                        }
                        // Runs after the defaults above, so an existing StageXYZDeviceName of
                        // "STAGE2" ends up as StageXYZName "STAGE2", and the old key is removed.
                        if (deviceSettingsJson.TryGetValue(StageXYZNameOldProperty, out var stageXYZName))
                        {
                            deviceSettingsJson[StageXYZNameNewProperty] = stageXYZName;
                            deviceSettingsJson.Remove(StageXYZNameOldProperty);
                        }
                        if (deviceSettingsJson.TryGetValue(Illumin1NameOldProperty, out var illumin1Name))
                        {
                            deviceSettingsJson[Illumin1NameNewProperty] = illumin1Name;
                            deviceSettingsJson.Remove(Illumin1NameOldProperty);
                        }
                        if (deviceSettingsJson.TryGetValue(Illumin2NameOldProperty, out var illumin2Name))
                        {
                            deviceSettingsJson[Illumin2NameNewProperty] = illumin2Name;
                            deviceSettingsJson.Remove(Illumin2NameOldProperty);
                        }
                        // Worked example: "Lightsheet 1" becomes "Light sheet 1". The stored value
                        // is treated as a string.
                        if (deviceSettingsJson.TryGetValue(SetLabelProperty, out var setLabel))
                        {
                            var setLabelString = setLabel as string;
                            deviceSettingsJson[SetLabelProperty] = setLabelString.Replace(LightSheetOldSpelling, LightSheetNewSpelling);
                        }
                        if (deviceName.Contains(AcquisitionControllerName))
                        {
                            // MicroscopeModel must be present in the controller file, and the
                            // result picks the image viewer angles in the second pass. If several
                            // device names contain ACQ, the last one processed decides.
                            microscopeIsLS1[microscopeDirectory] = (string)deviceSettingsJson[MicroscopeModelProperty] == LS1Name;
                            // 2 to 3 conversion factor
                            deviceSettingsJson[AcquisitionControllerScanner2To3FactorProperty] = DefaultScanner2To3Factor;
                        }
                        // Add component type to components
                        if (!microscopeComponents[microscopeDirectory].ContainsKey(componentType))
                        {
                            microscopeComponents[microscopeDirectory].Add(componentType, new List<string>());
                        }
                        // Grouping by stripped type lets the image viewer step pick the first
                        // StageXYZ and the first Photomanipulation device of this microscope.
                        microscopeComponents[microscopeDirectory][componentType].Add(deviceName);
                        // Save component settings and delete device settings
                        deviceSettingsPath.Replace(DeviceSuffix, ComponentSuffix).SaveToJsonFile(deviceSettingsJson);
                        File.Delete(deviceSettingsPath);
                    }
                    // Add components list
                    microscopeSettingsJson.Add(ComponentsProperty, microscopeComponentList);
                    // The Add just before this throws if the key already exists, failing the
                    // conversion. Saving here matters because the second pass reloads this file
                    // and reads Components back as a JArray.
                    microscopeSettingsPath.SaveToJsonFile(microscopeSettingsJson);
                    // Delete devices json
                    File.Delete(microscopeDevicesPath);
                    // Delete Adaptive Light Sheet settings
                    foreach (var file in Directory.GetFiles(microscopeDirectory))
                    {
                        // Any file in the microscope directory whose name starts with ADLS is
                        // removed, whatever its extension.
                        if (Path.GetFileName(file).StartsWith(AdaptiveLightSheetPrefix))
                        {
                            File.Delete(file);
                        }
                    }
                }

                Log.Debug("Creating new components settings");
                // ApplicationSettingsFile already includes the Microscope directory, so this
                // resolves to settingsDirectory/Microscope/ApplicationSettings.json. The
                // microscope loops list only subdirectories, so this file is never taken for a
                // microscope.
                var applicationSettingsPath = Path.Combine(settingsDirectory, ApplicationSettingsFile);
                // Kept in memory until the objective step. The PyMCS keys are removed only after
                // every microscope has copied them, and the object is saved once, together with
                // DefaultObjective.
                var applicationSettingsJson = applicationSettingsPath.LoadFromJsonFile<Dictionary<string, object>>();
                // Second pass over the same directories: writes the new component files using the
                // two maps filled in the first pass.
                foreach (var microscopeDirectory in Directory.GetDirectories(microscopeParentDirectory))
                {
                    Log.Debug($"Converting directory {Path.GetFileName(microscopeDirectory)}");
                    var microscopeSettingsPath = Path.Combine(microscopeDirectory, MicroscopeSettingsFile);
                    // Reloaded from disk rather than reused, so Components comes back as a JArray
                    // that the casts below can read and append to.
                    var microscopeSettingsJson = microscopeSettingsPath.LoadFromJsonFile<Dictionary<string, object>>();
                    foreach (var componentTuple in NewComponentSettings)
                    {
                        var componentName = componentTuple.Item1;
                        var componentType = componentTuple.Item2;
                        var componentLabel = componentTuple.Item3;
                        var componentSettings = new Dictionary<string, object>();
                        componentSettings[ComponentTypeNewProperty] = componentType;
                        componentSettings[ComponentLabelNewProperty] = componentLabel;
                        // Time-Lapse Controller
                        if (componentName == TimeLapseControllerName)
                        {
                            // Moves VerifyCameraImageReceived from the microscope settings into
                            // the time-lapse controller. The indexer throws if the key is missing,
                            // and the key is removed from the microscope settings after this loop.
                            componentSettings[VerifyCameraImageReceivedProperty] = microscopeSettingsJson[VerifyCameraImageReceivedProperty];
                            // Add original microscope components to TLAPSE
                            componentSettings[StageXYZNameNewProperty] = StageName;
                            componentSettings[CameraNameProperty] = CameraName;
                            componentSettings[AcquisitionControllerNameProperty] = AcquisitionControllerName;
                            // Setable Devices
                            var setableDevices = new List<string>();
                            // If several names start with ILFW, the last one in the list is kept.
                            string illuminationFilterWheelName = null;
                            var emissionWheel1Names = new List<string>();
                            // Recomputed from Components because the first pass's flag was local
                            // to that loop.
                            var isPhotomanipulator = false;
                            foreach (var component in microscopeSettingsJson[ComponentsProperty] as JArray)
                            {
                                var name = component.Value<string>();
                                if (name.StartsWith(IlluminationFilterWheelPrefix) || name.StartsWith(EmissionFilterWheel1Prefix)
                                    || name.StartsWith(IlluminationModule1Prefix))
                                {
                                    setableDevices.Add(name);
                                }
                                if (name.Contains(PhotomanipulationName))
                                {
                                    isPhotomanipulator = true;
                                }
                                if (name.StartsWith(IlluminationFilterWheelPrefix))
                                {
                                    illuminationFilterWheelName = name;
                                }
                                if (name.StartsWith(EmissionFilterWheel1Prefix))
                                {
                                    emissionWheel1Names.Add(name);
                                }
                            }
                            componentSettings[SettableDevicesProperty] = setableDevices;
                            if (isPhotomanipulator)
                            {
                                // The filter wheel links and the photomanipulation emission filter
                                // are written only for microscopes with a PHMAN device. Otherwise
                                // the controller has just the settable devices.
                                componentSettings[PhotomanNameProperty] = PhotomanipulationName;
                                componentSettings[IlluminationFilterWheelNameProperty] = illuminationFilterWheelName;
                                componentSettings[EmissionFilterWheelsNameProperty] = emissionWheel1Names;
                                componentSettings[PhotomanipulationEmissionFilterProperty] = PhotomanipulationEmissionFilterPropertyValue;
                            }
                        }
                        // Pymcs Launcher
                        if (componentName == PyMCSLauncherName)
                        {
                            // Copied into every microscope's launcher; the indexer throws if the
                            // application settings lack either key.
                            componentSettings[PyMCSPathProperty] = applicationSettingsJson[PyMCSPathProperty];
                            componentSettings[PythonInterpreterProperty] = applicationSettingsJson[PythonInterpreterProperty];
                        }
                        // Image Viewer
                        if (componentName == ImageViewerName)
                        {
                            // Takes the first StageXYZ device of this microscope. A microscope
                            // without one makes this lookup throw and fails the conversion.
                            componentSettings[StageXYZNameNewProperty] = microscopeComponents[microscopeDirectory][StageComponentType][0];
                            // The photomanipulation link is optional and, when present, names the
                            // first device of that type.
                            if (microscopeComponents[microscopeDirectory].TryGetValue(PhotoManipulationComponentType, out List<string> photomanipulatorList))
                            {
                                componentSettings[PhotomanNameProperty] = photomanipulatorList[0];
                            }
                            // Relies on the entry recorded from this microscope's acquisition
                            // controller in the first pass.
                            if (microscopeIsLS1[microscopeDirectory])
                            {
                                componentSettings[Illumination1AngleProperty] = LS1IlluminationAngle;
                                componentSettings[Illumination2AngleProperty] = LS1IlluminationAngle;
                            }
                            else
                            {
                                componentSettings[Illumination1AngleProperty] = LS2Illumination1Angle;
                                componentSettings[Illumination2AngleProperty] = LS2Illumination2Angle;
                            }
                        }
                        // Written for every microscope, and COMSERV gets only its type and label.
                        var newPath = Path.Combine(microscopeDirectory, componentName + ComponentSuffix);
                        newPath.SaveToJsonFile(componentSettings);
                        (microscopeSettingsJson[ComponentsProperty] as JArray).Add(JToken.FromObject(componentName));
                    }
                    // Remove Global Settings
                    microscopeSettingsJson.Remove(VerifyCameraImageReceivedProperty);
                    // Saves the extended Components list without the moved global key.
                    microscopeSettingsPath.SaveToJsonFile(microscopeSettingsJson);
                }
                // Done after the loop because every microscope's launcher needed these values. The
                // removal reaches disk when application settings are saved after the objective
                // step.
                applicationSettingsJson.Remove(PyMCSPathProperty);
                applicationSettingsJson.Remove(PythonInterpreterProperty);
                Log.Debug("Converting drivers settings");
                var driversParentDirectory = Path.Combine(settingsDirectory, DriversDirectory);
                // Drivers pass: every file in each driver subdirectory is read as driver settings
                // with a string DriverType.
                foreach (var driverDir in Directory.GetDirectories(driversParentDirectory))
                {
                    Log.Debug($"Converting directory {Path.GetFileName(driverDir)}");
                    // Remove photomanipulation driver
                    var photomanipulationPath = Path.Combine(driverDir, PhotomanipulationDriverSettingsFile);
                    // Deleted before the files are listed, so it is not rewritten below. The
                    // existence check lets directories without it pass.
                    if (File.Exists(photomanipulationPath))
                    {
                        File.Delete(photomanipulationPath);
                    }
                    // Remove Driver Suffix
                    foreach (var driverPath in Directory.GetFiles(driverDir))
                    {
                        var driverJson = driverPath.LoadFromJsonFile<Dictionary<string, object>>();
                        // Worked example: a DriverType of "CameraDriver" becomes "Camera".
                        driverJson[DriverTypeProperty] = (driverJson[DriverTypeProperty] as string).Replace(DriverTypeSuffix, "");
                        driverPath.SaveToJsonFile(driverJson);
                    }
                }
                Log.Debug("Converting user settings");
                // Convert user settings across all users
                var userParentDirectory = Path.Combine(settingsDirectory, UserDirectory);
                // User settings pass over every subdirectory of User.
                foreach (var userDirectory in Directory.GetDirectories(userParentDirectory))
                {
                    Log.Debug($"Converting directory {Path.GetFileName(userDirectory)}");
                    foreach (var layoutFile in Directory.GetFiles(userDirectory))
                    {
                        // Only files whose TryLoadFromJsonFile call as a list returns null go
                        // through the layout list converter; other files are not touched here.
                        if (layoutFile.TryLoadFromJsonFile<List<object>>(out var layoutJson) == null)
                        {
                            var serialization = File.ReadAllText(layoutFile);
                            string newSerialization = null;
                            var errorMessage = new MicroscopeCommon.Services.SettingsConverter.UserSettingsListConverterV2_2_0_0().Convert(serialization, out newSerialization);
                            if (errorMessage != null)
                            {
                                // Returning here skips the remaining steps, including the version
                                // update, and files already converted stay converted.
                                return errorMessage;
                            }
                            File.WriteAllText(layoutFile, newSerialization);
                        }
                    }
                }
                Log.Debug("Converting acquisition settings");
                // Convert acquisition settings across all users
                foreach (var userDirectory in Directory.GetDirectories(userParentDirectory))
                {
                    // Every user directory must hold AcquisitionSettings.json. Otherwise
                    // ReadAllText throws and Convert returns that message.
                    var acquisitionSettingsOldPath = Path.Combine(userDirectory, AcquisitionSettingsOldFile);
                    var originalSerialization = File.ReadAllText(acquisitionSettingsOldPath);
                    string newSerialization = null;
                    var errorMessage = new TimeLapseController.Services.SettingsConverters.AcquisitionSettingsConverterV2_2_0_0().Convert(originalSerialization, out newSerialization, null);
                    if (errorMessage != null)
                    {
                        return errorMessage;
                    }
                    var acquisitionSettingsNewPath = Path.Combine(userDirectory, AcquisitionSettingsNewFile);
                    // The new file is written before the old one is deleted, so a failed write
                    // keeps the original.
                    File.WriteAllText(acquisitionSettingsNewPath, newSerialization);
                    File.Delete(acquisitionSettingsOldPath);
                }
                Log.Debug("Converting storage settings");
                // Convert storage settings across all users
                foreach (var cameraDirectory in Directory.GetDirectories(userParentDirectory))
                {
                    // Walks the same User subdirectories and converts every file ending in
                    // StorageSettings.json in place.
                    foreach (var path in Directory.GetFiles(cameraDirectory))
                    {
                        if (path.EndsWith(StorageSettingsSuffix))
                        {
                            var originalSerialization = File.ReadAllText(path);
                            string newSerialization = null;
                            var errorMessage = new Camera.Services.SettingsConverters.StorageSettingsConverterV2_2_0_0().Convert(originalSerialization, out newSerialization);
                            if (errorMessage != null)
                            {
                                return errorMessage;
                            }
                            File.WriteAllText(path, newSerialization);
                        }
                    }
                }
                Log.Debug("Converting objective settings");
                // Stays null when there are no microscope directories, and is then saved as the
                // default objective.
                string defaultObjective = null;
                var objectiveParentDirectory = Path.Combine(settingsDirectory, ObjectiveDirectory);
                // Create new objective names
                foreach (var deviceDirectory in Directory.GetDirectories(microscopeParentDirectory))
                {
                    // Each microscope's CAM_Objective.json must hold an integer Magnification.
                    var objectiveName = Path.Combine(deviceDirectory, CameraObjectiveSettingsFile);
                    var objectiveJson = objectiveName.LoadFromJsonFile<JObject>();
                    var magnification = objectiveJson[MagnificationProperty].Value<int>();
                    var newObjectiveDirectory = Path.Combine(objectiveParentDirectory, $"{ObjectiveDirectoryPrefix}{magnification}{ObjectiveDirectorySuffix}");
                    // Two microscopes with the same magnification, or a directory of that name
                    // that already exists, stop the conversion here, before the application
                    // settings are saved.
                    if (Directory.Exists(newObjectiveDirectory))
                    {
                        return $"Could not create new objective settings. The following directory already exists: {newObjectiveDirectory}";
                    }
                    Directory.CreateDirectory(newObjectiveDirectory);
                    // Move all objectives to the new directory
                    foreach (var filepath in Directory.GetFiles(deviceDirectory))
                    {
                        var filename = Path.GetFileName(filepath);
                        if (filename.EndsWith(ObjectiveSuffix))
                        {
                            var path = Path.Combine(newObjectiveDirectory, filename);
                            File.Move(filepath, path);
                        }
                    }
                    // The first microscope directory enumerated names the default objective, e.g.
                    // "Water immersion 20X".
                    if (defaultObjective == null)
                    {
                        defaultObjective = Path.GetFileName(newObjectiveDirectory);
                    }
                }
                // Save Application Settings
                applicationSettingsJson[DefaultObjectiveProperty] = defaultObjective;
                // The only save of application settings, carrying the PyMCS removals and
                // DefaultObjective.
                applicationSettingsPath.SaveToJsonFile(applicationSettingsJson);

                Log.Debug("Rename user settings");
                // Renames coordinate files in every user directory.
                foreach (var userDirectory in Directory.GetDirectories(userParentDirectory))
                {
                    Log.Debug($"Converting directory {Path.GetFileName(userDirectory)}");
                    foreach (var coordinateFile in Directory.GetFiles(userDirectory))
                    {
                        if (coordinateFile.EndsWith(PositionCoordinatesSettingsOldSuffix))
                        {
                            // Replace works on the full path, turning e.g.
                            // STAGE_CoordinatesSettings.json into
                            // STAGE_PositionCoordinatesSettings.json.
                            var newCoordinateFile = coordinateFile.Replace(PositionCoordinatesSettingsOldSuffix, PositionCoordinatesSettingsNewSuffix);
                            File.Move(coordinateFile, newCoordinateFile);
                        }
                    }
                }

                Log.Debug("Adding new objective settings for acquisition controller.");
                // Every directory under Objective, not only the ones created above, gets an
                // ACQ_Objective.json with both tilt factors at 0.
                foreach (var objectiveDir in Directory.GetDirectories(objectiveParentDirectory))
                {
                    var acqObjectiveJson = new Dictionary<string, object>();
                    acqObjectiveJson[AcquisitionControllerIllumin1TiltFactorProperty] = 0;
                    acqObjectiveJson[AcquisitionControllerIllumin2TiltFactorProperty] = 0;
                    Path.Combine(objectiveDir, "ACQ_Objective.json").SaveToJsonFile(acqObjectiveJson);
                }
                
                Log.Debug("Adding new optional properties to illumination module objective settings.");
                // Only files whose names start with ILUM and end with _Objective.json gain the
                // four residual values. All four are set to 0, replacing any values already there.
                foreach (var objectiveDir in Directory.GetDirectories(objectiveParentDirectory))
                {
                    foreach (var objectiveFile in Directory.GetFiles(objectiveDir))
                    {
                        var filename = Path.GetFileName(objectiveFile);
                        if (filename.EndsWith(ObjectiveSuffix) && filename.StartsWith(IlluminationModulePrefix))
                        {
                            var path = Path.Combine(objectiveDir, objectiveFile);
                            var settings = path.LoadFromJsonFile<Dictionary<string, object>>();
                            settings[ResidualTranslationXProperty] = 0;
                            settings[ResidualRotationXProperty] = 0;
                            settings[ResidualTranslationZProperty] = 0;
                            settings[ResidualRotationZProperty] = 0;
                            path.SaveToJsonFile(settings);
                        }
                    }
                }

                // Stamped only after every step succeeded, so an aborted run keeps the old version
                // and GetVersion still reports it.
                UpdateVersion(settingsDirectory, TargetVersion);
            }
            catch (Exception e) { return e.Message; }
            // Null tells the caller the conversion succeeded.
            return null;
        }

        /// <summary>
        /// Reads the version from the application settings file under Microscope.
        /// </summary>
        public Version GetVersion(string settingsDirectory)
        {
            return GetApplicationVersion(settingsDirectory);
        }

        /// <summary>
        /// Returns null rather than throwing when the file is missing or unreadable, when Version
        /// is absent or not a string, or when the string does not parse as a Version.
        /// </summary>
        public static Version GetApplicationVersion(string settingsDirectory)
        {
            try
            {
                var json = Path.Combine(settingsDirectory, ApplicationSettingsFile).LoadFromJsonFile<Dictionary<string, object>>();
                if (json.TryGetValue(VersionProperty, out var version))
                {
                    var versionString = version as string;
                    if (versionString != null)
                    {
                        return new Version(versionString);
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        public static void UpdateVersion(string settingsDirectory, Version version)
        {
            Path.Combine(settingsDirectory, ApplicationSettingsFile).SetProperty(VersionProperty, version.ToString());
            foreach (var userDirectory in Directory.GetDirectories(Path.Combine(settingsDirectory, UserDirectory)))
            {
                foreach (var layoutFile in Directory.GetFiles(userDirectory))
                {
                    layoutFile.SetProperty(VersionProperty, version.ToString());
                }
            }
        }
    }
}
