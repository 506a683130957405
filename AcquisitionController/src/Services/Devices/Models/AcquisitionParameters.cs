using System;
using System.Collections.Generic;
using AcquisitionController.Services.Drivers;
using AcquisitionController.Services.Drivers.Models;
using AcquisitionController.Models.Settings;

namespace AcquisitionController.Services.Devices.Models
{
    /// <summary>
    /// Represents the parameters of the acquisition.
    /// </summary>
    public class AcquisitionParameters
    {
        #region Properties
        /// <summary>
        /// Gets or sets the exposure time of the camera.
        /// </summary>
        /// <value><para>The number of milliseconds for the exposure time.</para></value>
        public int? ExposureTime { get; set; } = null;
        /// <summary>
        /// Gets or sets the camera1Enabled.
        /// </summary>
        /// <value><para>The value determining if the camera1 is enabled or not in the acquisition.</para></value>
        public bool Camera1Enabled { get; set; } = false;
        /// <summary>
        /// Gets or sets the camera2Enabled.
        /// </summary>
        /// <value><para>The value determining if the camera2 is enabled or not in the acquisition.</para></value>
        public bool Camera2Enabled { get; set; } = false;
        /// <summary>
        /// Gets or sets the illumin1Enable.
        /// </summary>
        /// <value><para>The value determining if the illumination1 is enabled or not in the acquisition.</para></value>
        public bool Illumin1Enable { get; set; } = false;
        /// <summary>
        /// Gets or sets the illumin1Offset.
        /// </summary>
        /// <value><para>The value of the offset the beam will do in Microns (if Illumin1Enable is true) in Axis 1 in the scan.</para></value>
        public double Illumin1Offset { get; set; } = 0.0;
        /// <summary>
        /// Gets or sets the Illumin1Rotation.
        /// </summary>
        /// <value><para>The value of the rotation the beam will do in degrees (if Illumin1Enable is true) in Axis 2 in the scan.</para></value>
        public double Illumin1Rotation { get; set; } = 0.0;
        /// <summary>
        /// Gets or sets the Illumin1Scanner1Offset.
        /// </summary>
        /// <value><para>The value of the offset of the scan in the setting.</para></value>
        public double Illumin1Scanner1Offset { get; set; } = 0.0;
        /// <summary>
        /// Gets or sets the Illumin1Scanner2Offset.
        /// </summary>
        /// <value><para>The value of the offset of the scan in the setting.</para></value>
        public double Illumin1Scanner2Offset { get; set; }
        /// <summary>
        /// Gets or sets the illumin2Enable.
        /// </summary>
        /// <value><para>The value determining if the illumination2 is enabled or not in the acquisition.</para></value>
        public bool Illumin2Enable { get; set; } = false;
        /// <summary>
        /// Gets or sets the illumin2Offset.
        /// </summary>
        /// <value><para>The value of the offset the beam will do in Microns (if Illumin2Enable is true) in Axis 1 in the scan.</para></value>
        public double Illumin2Offset { get; set; } = 0.0;
        /// <summary>
        /// Gets or sets the Illumin2Rotation.
        /// </summary>
        /// <value><para>The value of the rotation the beam will do in degrees (if Illumin2Enable is true) in Axis 2 in the scan.</para></value>
        public double Illumin2Rotation { get; set; } = 0.0;
        /// <summary>
        /// Gets or sets the Illumin2Scanner1Offset.
        /// </summary>
        /// <value><para>The value of the offset of the scan in the setting.</para></value>
        public double Illumin2Scanner1Offset { get; set; } = 0.0;
        /// <summary>
        /// Gets or sets the Illumin2Scanner2Offset.
        /// </summary>
        /// <value><para>The value of the offset of the scan in the setting.</para></value>
        public double Illumin2Scanner2Offset { get; set; }
        /// <summary>
        /// Gets or sets the delayBefore.
        /// </summary>
        /// <value><para>The value of the delay in milliseconds after the start of the acquisition and before the start of the camera exposure.</para></value>
        public int DelayBefore { get; set; } = 0;
        /// <summary>
        /// Gets or sets the delayAfter.
        /// </summary>
        /// <value><para>The value of the delay in milliseconds after the end of the camera exposure.</para></value>
        public int DelayAfter { get; set; }
        /// <summary>
        /// Gets or sets the scanRange.
        /// </summary>
        /// <value><para>The value of the scan range of the scanner 1 in microns.</para></value>
        public int ScanRange { get; set; }
        /// <summary>
        /// Gets or sets the scanNumber.
        /// </summary>
        /// <value><para>The value of the number of image to acquire along the scan.</para></value>
        public int ScanNumber { get; set; } = 1;
        /// <summary>
        /// Gets or sets the dictionary of intensities per illumination channel.
        /// </summary>
        /// <value><para>The dictionary of intensities per illumination channel.</para></value>
        public Dictionary<string, double> IlluminIntensities { get; set; } = new Dictionary<string, double>();
        /// <summary>
        /// Gets or sets the intensity of the light 1.
        /// </summary>
        /// <value><para>The intensity of the light 1.</para></value>
        public double Illumin1Intensity { get; set; }
        /// <summary>
        /// Gets or sets the intensity of the light 2.
        /// </summary>
        /// <value><para>The intensity of the light 2.</para></value>
        public double Illumin2Intensity { get; set; }
        #endregion

        /// <summary>
        /// Builds the full timed output sequence for one exposure. Every channel is split into
        /// pre-scan, exposure and post-scan segments, so each channel covers the same total
        /// duration.
        /// </summary>
        public AcquisitionCommand CalculateAcquisitionCommand(IAcquisitionControllerDriver driver, AcquisitionControllerComponentSettings settings)
        {
            // We validate that required info is provided.
            if (!ExposureTime.HasValue) throw new Exception("Exposure time must be set.");
            
            // Calculate the total acquisition time.
            int tCameraExposureUS = ExposureTime.Value * 1000;
            // Delays are in milliseconds and converted to microseconds like the exposure. Large
            // values can overflow int, because only the exposure time is range checked in
            // Validate.
            int tPreScanUS = DelayBefore * 1000;
            int tPostScanUS = DelayAfter * 1000;
            // The extra 5 us at the end leaves room for the final low pulse of the finished
            // indicator. Example: 1 ms before, 20 ms exposure and 2 ms after give 1000 + 20000 +
            // 2000 + 5 = 23005 us.
            int tTotalAcquisionTimeUS = tPreScanUS + tCameraExposureUS + tPostScanUS + 5;

            // We create the acquisition command.
            AcquisitionCommand cmd = driver.GetNewAcquisitionCommand(tTotalAcquisionTimeUS);

            // We program the channel lines for the camera1.
            List<AcquisitionDOCommand> camera1PulseCommands = new List<AcquisitionDOCommand>();
            // The camera line goes high during the pre-scan segment as well as the exposure, so an
            // enabled camera is held high from the start until the post-scan segment.
            camera1PulseCommands.Add(new AcquisitionDOCommand(tPreScanUS, (byte)(Camera1Enabled ? 1 : 0)));
            camera1PulseCommands.Add(new AcquisitionDOCommand(tCameraExposureUS, (byte)(Camera1Enabled ? 1 : 0)));
            // The trailing segment includes the extra 5 us so this channel ends at the total time.
            camera1PulseCommands.Add(new AcquisitionDOCommand((tPostScanUS + 5), 0));
            cmd.ProgramDOChannel(settings.Camera1DOChannel, camera1PulseCommands);

            // We program the channel lines for the camera2.
            List<AcquisitionDOCommand> camera2PulseCommands = new List<AcquisitionDOCommand>();
            camera2PulseCommands.Add(new AcquisitionDOCommand(tPreScanUS, (byte)(Camera2Enabled ? 1 : 0)));
            camera2PulseCommands.Add(new AcquisitionDOCommand(tCameraExposureUS, (byte)(Camera2Enabled ? 1 : 0)));
            camera2PulseCommands.Add(new AcquisitionDOCommand((tPostScanUS + 5), 0));
            cmd.ProgramDOChannel(settings.Camera2DOChannel, camera2PulseCommands);

            // We calculate the scanner 2 positions in microns.
            double micronScanner2Illum1 = settings.Illumin1Scanner2Factor * Illumin1Rotation;
            double micronScanner2Illum2 = settings.Illumin2Scanner2Factor * Illumin2Rotation;
            // We set the positions for scanner1 in minAOVoltage and maAOVoltage to be add to the central positions for the scan, then we program the commands.
            List<AcquisitionAOCommand> illuminAO1Commands = new List<AcquisitionAOCommand>();
            // Scan range is converted from microns to output units with the per-illumination
            // scanner 1 factor.
            double scanner1Range = ScanRange * settings.Illumin1Scanner1Factor;
            // The scan centre is the sum of the calibrated offset, the requested offset, the
            // rotation coupling through scanner 2, and the beam offset. The ramp then runs half
            // the range below and half above that centre.
            double scanner1minAOVoltageIlluminSettings = settings.Illumin1Scanner1Offset + Illumin1Scanner1Offset + (settings.Illumin1ScannerRelation * micronScanner2Illum1) + (Illumin1Offset * settings.Illumin1Scanner1Factor) - scanner1Range / 2;
            double scanner1maAOVoltageIlluminSettings = settings.Illumin1Scanner1Offset + Illumin1Scanner1Offset + (settings.Illumin1ScannerRelation * micronScanner2Illum1) + (Illumin1Offset * settings.Illumin1Scanner1Factor) + scanner1Range / 2;
            
            if (Illumin1Enable)
            {
                // A zero-length pre-scan segment is skipped here. The camera and scanner 2
                // channels still add one.
                if (tPreScanUS > 0) illuminAO1Commands.Add(new AcquisitionAOCommand(tPreScanUS, scanner1minAOVoltageIlluminSettings, 0));
                // The exposure is split into a rising half and a falling half, so the beam sweeps
                // across and back. The slope is range per microsecond. Example: a range of 2.0
                // over 20000 us gives 2.0 / 10000 = 0.0002 per us on the way up. Integer division
                // truncates the half-exposure time if the exposure is odd.
                illuminAO1Commands.Add(new AcquisitionAOCommand((tCameraExposureUS) / 2, scanner1minAOVoltageIlluminSettings, scanner1Range / (tCameraExposureUS / 2)));
                illuminAO1Commands.Add(new AcquisitionAOCommand((tCameraExposureUS) / 2, scanner1maAOVoltageIlluminSettings, -scanner1Range / (tCameraExposureUS / 2)));
                // The post-scan segment, including the extra 5 us, returns to the start position.
                // When there is no delay after, only the 5 us remain.
                if (tPostScanUS > 0) illuminAO1Commands.Add(new AcquisitionAOCommand((tPostScanUS+5), scanner1minAOVoltageIlluminSettings, 0));
                else illuminAO1Commands.Add(new AcquisitionAOCommand(5, scanner1minAOVoltageIlluminSettings, 0));
            } else
            {
                // With this illumination disabled, the scanner is held at the configured parking
                // value for the whole sequence.
                if (tPreScanUS > 0) illuminAO1Commands.Add(new AcquisitionAOCommand(tPreScanUS, settings.Illumin1Scanner1Disabled, 0));
                illuminAO1Commands.Add(new AcquisitionAOCommand(tCameraExposureUS, settings.Illumin1Scanner1Disabled, 0));
                if (tPostScanUS > 0) illuminAO1Commands.Add(new AcquisitionAOCommand((tPostScanUS + 5), settings.Illumin1Scanner1Disabled, 0));
                else illuminAO1Commands.Add(new AcquisitionAOCommand(5, settings.Illumin1Scanner1Disabled, 0));
            }
            cmd.ProgramAOChannel(settings.Illumin1Scanner1AOChannel, illuminAO1Commands);

            // We set the positions for scanner1 in minAOVoltage and maAOVoltage to be add to the central positions for the scan, then we program the commands.
            List<AcquisitionAOCommand> illuminAO2Commands = new List<AcquisitionAOCommand>();
            // Same layout as illumination 1, using the illumination 2 calibration.
            double scanner1Range2 = ScanRange * settings.Illumin2Scanner1Factor;
            double scanner1minAOVoltageIlluminSettings2 = settings.Illumin2Scanner1Offset + Illumin2Scanner1Offset + (settings.Illumin2ScannerRelation * micronScanner2Illum2) + (Illumin2Offset * settings.Illumin2Scanner1Factor) - scanner1Range2 / 2;
            double scanner1maAOVoltageIlluminSettings2 = settings.Illumin2Scanner1Offset + Illumin2Scanner1Offset + (settings.Illumin2ScannerRelation * micronScanner2Illum2) + (Illumin2Offset * settings.Illumin2Scanner1Factor) + scanner1Range2 / 2;

            if (Illumin2Enable)
            {
                if (tPreScanUS > 0) illuminAO2Commands.Add(new AcquisitionAOCommand(tPreScanUS, scanner1minAOVoltageIlluminSettings2, 0));
                illuminAO2Commands.Add(new AcquisitionAOCommand((tCameraExposureUS) / 2, scanner1minAOVoltageIlluminSettings2, scanner1Range2 / (tCameraExposureUS / 2)));
                illuminAO2Commands.Add(new AcquisitionAOCommand((tCameraExposureUS) / 2, scanner1maAOVoltageIlluminSettings2, -scanner1Range2 / (tCameraExposureUS / 2)));
                if (tPostScanUS > 0) illuminAO2Commands.Add(new AcquisitionAOCommand((tPostScanUS + 5), scanner1minAOVoltageIlluminSettings2, 0));
                else illuminAO2Commands.Add(new AcquisitionAOCommand(5, scanner1minAOVoltageIlluminSettings2, 0));
            }
            else
            {
                if (tPreScanUS > 0) illuminAO2Commands.Add(new AcquisitionAOCommand(tPreScanUS, settings.Illumin2Scanner1Disabled, 0));
                illuminAO2Commands.Add(new AcquisitionAOCommand(tCameraExposureUS, settings.Illumin2Scanner1Disabled, 0));
                if (tPostScanUS > 0) illuminAO2Commands.Add(new AcquisitionAOCommand((tPostScanUS + 5), settings.Illumin2Scanner1Disabled, 0));
                else illuminAO2Commands.Add(new AcquisitionAOCommand(5, settings.Illumin2Scanner1Disabled, 0));
            }
            cmd.ProgramAOChannel(settings.Illumin2Scanner1AOChannel, illuminAO2Commands);

            

            // We set the positions for scanner2 in minAOVoltage and maAOVoltage both to the same position so there is no scan, then we program the commands.
            List<AcquisitionAOCommand> scanner2Illumin1AOCommands = new List<AcquisitionAOCommand>();
            // Scanner 2 holds one fixed position for the whole sequence; the rotation maps only to
            // a static offset.
            double scanner2minAOVoltage = settings.Illumin1Scanner2Offset + Illumin1Scanner2Offset + micronScanner2Illum1;
            scanner2Illumin1AOCommands.Add(new AcquisitionAOCommand(tPreScanUS, scanner2minAOVoltage, 0));
            scanner2Illumin1AOCommands.Add(new AcquisitionAOCommand(tCameraExposureUS, scanner2minAOVoltage, 0));
            scanner2Illumin1AOCommands.Add(new AcquisitionAOCommand((tPostScanUS + 5), scanner2minAOVoltage, 0));
            cmd.ProgramAOChannel(settings.Illumin1Scanner2AOChannel, scanner2Illumin1AOCommands);

            // We set the positions for scanner2 in minAOVoltage and maAOVoltage both to the same position so there is no scan, then we program the commands.
            List<AcquisitionAOCommand> scanner2Illumin2AOCommands = new List<AcquisitionAOCommand>();
            double scanner2Illumin2minAOVoltage = settings.Illumin2Scanner2Offset + Illumin2Scanner2Offset + micronScanner2Illum2;
            scanner2Illumin2AOCommands.Add(new AcquisitionAOCommand(tPreScanUS, scanner2Illumin2minAOVoltage, 0));
            scanner2Illumin2AOCommands.Add(new AcquisitionAOCommand(tCameraExposureUS, scanner2Illumin2minAOVoltage, 0));
            scanner2Illumin2AOCommands.Add(new AcquisitionAOCommand((tPostScanUS + 5), scanner2Illumin2minAOVoltage, 0));
            cmd.ProgramAOChannel(settings.Illumin2Scanner2AOChannel, scanner2Illumin2AOCommands);

            // We calculate the commands for the illuminations.
            foreach(KeyValuePair<string, double> intensity in IlluminIntensities)
            {
                // Intensities whose key has no configured DO and AO channel are ignored silently.
                if (settings.IlluminDOChannels.ContainsKey(intensity.Key) && settings.IlluminAOChannels.ContainsKey(intensity.Key))
                {
                    // Intensity is a percentage of the maximum AO voltage. Example: 25 with a
                    // maximum of 5 V gives 1.25 V.
                    double voltageIntensity = ((intensity.Value / 100) * settings.IlluminAOMaxVoltage);
                    int illuminDOChannel = settings.IlluminDOChannels[intensity.Key];
                    int illuminAOChannel = settings.IlluminAOChannels[intensity.Key];

                    // We program the digital channel.
                    List<AcquisitionDOCommand> illuminDOCommands = new List<AcquisitionDOCommand>();
                    // Zero intensity keeps the enable line low. Any other value, including a
                    // negative one, turns it on.
                    byte commandDO = intensity.Value != 0 ? (byte)1 : (byte)0;
                    // The light is enabled only during the exposure, while the analog level is
                    // held for the whole sequence.
                    illuminDOCommands.Add(new AcquisitionDOCommand(tPreScanUS, 0));
                    illuminDOCommands.Add(new AcquisitionDOCommand(tCameraExposureUS, commandDO));
                    illuminDOCommands.Add(new AcquisitionDOCommand((tPostScanUS + 5), 0));
                    cmd.ProgramDOChannel(illuminDOChannel, illuminDOCommands);

                    // We program the analog channel.
                    List<AcquisitionAOCommand> illuminAOCommands = new List<AcquisitionAOCommand>();
                    illuminAOCommands.Add(new AcquisitionAOCommand(tPreScanUS, voltageIntensity, 0));
                    illuminAOCommands.Add(new AcquisitionAOCommand(tCameraExposureUS, voltageIntensity, 0));
                    illuminAOCommands.Add(new AcquisitionAOCommand((tPostScanUS + 5), voltageIntensity, 0));
                    cmd.ProgramAOChannel(illuminAOChannel, illuminAOCommands);
                }
            }

            // We program the channel lines for the acquisition finished indicator.
            List<AcquisitionDOCommand> frameDOCommands = new List<AcquisitionDOCommand>();
            // The finished indicator stays high until 5 us before the end, and the falling edge
            // marks the completion.
            frameDOCommands.Add(new AcquisitionDOCommand(tTotalAcquisionTimeUS - 5, 1));
            frameDOCommands.Add(new AcquisitionDOCommand(5, 0));
            cmd.ProgramDOChannel(settings.FrameDOChannel, frameDOCommands);

            return cmd;
        }

        /// <summary>
        /// Calculates an AcquisitionCommand for the Laser ablation using the parameters in the instance plus the
        /// aquisition command.
        /// </summary>
        /// <param name="driver">The acquisition driver used to create an aquisition command.</param>
        /// <param name="settings">Settings used to define the output channels.</param>
        /// <param name="pulseCount">The number of laser pulses.</param>
        /// <returns>The acquisition command for the laser ablation.</returns>
        public AcquisitionCommand CalculateLaserAblationUVCommand(IAcquisitionControllerDriver driver, AcquisitionControllerComponentSettings settings, int pulseCount)
        {
            // Pulse high and low times in microseconds.
            int Thigh = 100;
            // Each pulse is 100 us high followed by 900 us low, which is a 1 ms period.
            int Tlow = 900;

            // The pulse count must be non-negative and keep the total time within range.
            if (pulseCount < 0 || pulseCount > int.MaxValue / (Thigh + Tlow))
                throw new ArgumentOutOfRangeException(nameof(pulseCount), "Pulse count is out of range.");

            // Calculate the total acquisition time.
            int tTotalAcquisionTimeUS = pulseCount * (Thigh + Tlow);

            // We create the acquisition command.
            AcquisitionCommand cmd = driver.GetNewAcquisitionCommand(tTotalAcquisionTimeUS);

            // We program the channel lines for the UV Ablation.
            List<AcquisitionDOCommand> uvPulseCommands = new List<AcquisitionDOCommand>();
            // The list grows to two entries per pulse, so a large count makes a large list.
            for (int i = 0; i < pulseCount; i++)
            {
                uvPulseCommands.Add(new AcquisitionDOCommand(Thigh, 1));
                uvPulseCommands.Add(new AcquisitionDOCommand(Tlow, 0));    
            }
            cmd.ProgramDOChannel(settings.AblationLaserUVDOChannel, uvPulseCommands);

            // We program the channel lines for the acquisition finished indicator.
            List<AcquisitionDOCommand> frameDOCommands = new List<AcquisitionDOCommand>();
            // When the pulse count is zero the total time is 0, this duration becomes -5, and the
            // result depends on the driver.
            frameDOCommands.Add(new AcquisitionDOCommand(tTotalAcquisionTimeUS - 5, 1));
            frameDOCommands.Add(new AcquisitionDOCommand(5, 0));
            cmd.ProgramDOChannel(settings.FrameDOChannel, frameDOCommands);

            return cmd;
        }

        /// <summary>
        /// Validate all properties are valid.
        /// </summary>
        public string? Validate()
        {
            if (!ExposureTime.HasValue) return "Exposure time must be set.";
            // The bounds are compared in the same unit as ExposureTime.
            // CalculateAcquisitionCommand treats that unit as milliseconds and multiplies it by
            // 1000, so the limits are the 10 ms and 1 s the message states.
            if (ExposureTime < 10 || ExposureTime > 1000) return "Exposure time must be between 10ms and 1s.";

            return null;
        }
    }
}
