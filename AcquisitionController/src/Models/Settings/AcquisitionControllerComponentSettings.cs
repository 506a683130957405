namespace AcquisitionController.Models.Settings
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using Newtonsoft.Json;
    using MicroscopeCommon.Models.Settings;

    /// <summary>
    /// Component wiring loaded from JSON; JsonRequired members must be present or loading fails,
    /// the others fall back to their defaults.
    /// </summary>
    public class AcquisitionControllerComponentSettings : BaseComponentSettings<AcquisitionControllerComponent>
    {
        /// <summary>
        /// Gets or sets the microscope's name and model.
        /// </summary>
        [JsonRequired] public String MicroscopeModel
        {
            get;
            set;
        }
        
        /// <summary>
        /// Gets or sets the illuminations' names.
        /// </summary>
        [JsonRequired] public List<String> IlluminNames
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the illuminations' labels.
        /// </summary>
        [JsonRequired] public Dictionary<String, String> IlluminLabels
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the outputs of the illuminations' intensities.
        /// </summary>
        [JsonRequired] public Dictionary<String, Int32> IlluminAOChannels
        {
            get;
            set;
        }

        /// <summary>
        /// The attribute and the initializer both give 5, so an omitted value and a new instance
        /// agree.
        /// </summary>
        [DefaultValue(5)]
        public Int32 IlluminAOMaxVoltage
        {
            get;
            set;
        } = 5;
        
        /// <summary>
        /// Gets or sets the outputs of the illuminations' on/off switching.
        /// </summary>
        [JsonRequired] public Dictionary<String, Int32> IlluminDOChannels
        {
            get;
            set;
        }
        
        /// <summary>
        /// Gets or sets the switching output of the camera 1.
        /// </summary>
        [JsonRequired] public Int32 Camera1DOChannel
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the switching output of camera 2 (if present).
        /// </summary>
        [JsonRequired] public Int32 Camera2DOChannel
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the camera's readout time.
        /// </summary>
        [JsonRequired] public Int32 CameraReadoutTime
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the output channel indicating the time of image acquisition (from the camera).
        /// </summary>
        [JsonRequired] public Int32 FrameDOChannel
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the name and model of the first illumination module.
        /// </summary>
        public String IlluminModule1Name
        {
            // Not required; if absent or unmatched, LoadDependencies passes no module to the
            // device.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the name and model of the second illumination module.
        /// </summary>
        public String IlluminModule2Name
        {
            // Not required; same handling as the first module name.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the 1st scanner voltage output for this channel.
        /// </summary>
        [JsonRequired] public Int32 Illumin1Scanner1AOChannel
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the 2nd scanner voltage output for this channel.
        /// </summary>
        [JsonRequired] public Int32 Illumin1Scanner2AOChannel
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the 1st scanner voltage output for this channel.
        /// </summary>
        [JsonRequired] public Int32 Illumin2Scanner1AOChannel
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the 2nd scanner voltage output for this channel.
        /// </summary>
        [JsonRequired] public Int32 Illumin2Scanner2AOChannel
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the output of the first scanner offset
        /// </summary>
        [JsonRequired] public Double Illumin1Scanner1Offset
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the voltage to μm factor of the first scanner.
        /// </summary>
        [JsonRequired] public Double Illumin1Scanner1Factor
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the output voltage indicating that the scanner is disabled (e.g. TTL signal).
        /// </summary>
        [JsonRequired] public Double Illumin1Scanner1Disabled
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the output of the second scanner offset
        /// </summary>
        [JsonRequired] public Double Illumin1Scanner2Offset
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the voltage to μm factor of the second scanner.
        /// </summary>
        [JsonRequired] public Double Illumin1Scanner2Factor
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether scanner 1 position depends on scanner 2 position (0), or not (1).
        /// </summary>
        [JsonRequired] public Int32 Illumin1ScannerRelation
        {
            // Holds 0 for dependent scanners and 1 for independent ones.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the output of the first scanner offset
        /// </summary>
        [JsonRequired] public Double Illumin2Scanner1Offset
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the voltage to μm factor of the second scanner.
        /// </summary>
        [JsonRequired] public Double Illumin2Scanner1Factor
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the output voltage indicating that the scanner is disabled (e.g. TTL signal).
        /// </summary>
        [JsonRequired] public Double Illumin2Scanner1Disabled
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the output of the second scanner offset
        /// </summary>
        [JsonRequired] public Double Illumin2Scanner2Offset
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the voltage to μm factor of the second scanner.
        /// </summary>
        [JsonRequired] public Double Illumin2Scanner2Factor
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether scanner 1 position depends on scanner 2 position (0), or not (1).
        /// </summary>
        [JsonRequired] public Int32 Illumin2ScannerRelation
        {
            // Same 0 or 1 meaning as for the first illumination.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the number of analog outputs for scanner 1 (if present).
        /// </summary>
        public Int32 Scanner1AO
        {
            // The four scanner channels and factors are optional and default to 0 when omitted.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the number of analog outputs for scanner 2 (if present).
        /// </summary>
        public Int32 Scanner2AO
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the number of analog outputs for scanner 3 (if present).
        /// </summary>
        public Int32 Scanner3AO
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the number of analog outputs for scanner 4 (if present).
        /// </summary>
        public Int32 Scanner4AO
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the voltage to μm factor of scanner 1 (if present).
        /// </summary>
        public Double Scanner1Factor
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the voltage to μm factor of scanner 2 (if present).
        /// </summary>
        public Double Scanner2Factor
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the voltage to μm factor of scanner 3 (if present).
        /// </summary>
        public Double Scanner3Factor
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the voltage to μm factor of scanner 4 (if present).
        /// </summary>
        public Double Scanner4Factor
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the percentage to the photomanipulation settings in the newer Nikons for the confocal scanner
        /// </summary>
        [DefaultValue(0)]
        public Double Scanner2To3Factor
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the photomanipulation name.
        /// </summary>
        public String PhotomanName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the shutter digital output channel used for Ablation module (if present).
        /// </summary>
        public Int32 PhotomanShutterDO
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the external digital output channel used for Ablation module (if present).
        /// </summary>
        public Int32 PhotomanExternalDO
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the external analog output channel used for Ablation module (if present).
        /// </summary>
        public Int32 PhotomanExternalAO
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the power percentage settings from photomanipulation.
        /// </summary>
        public List<Double> PhotomanExternalPercentage
        {
            // The percentage and voltage lists are read as separate lists with no shown link
            // between their lengths.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the power voltage settings given to photomanipulation.
        /// </summary>
        public List<Double> PhotomanExternalVoltage
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the voltage to μm factor of the photomanipulation scanner.
        /// </summary>
        public Double PhotomanScannerFactor
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Ablation UV output channel (if present).
        /// </summary>
        public Int32 AblationLaserUVDOChannel
        {
            get;
            set;
        }
    }
}
