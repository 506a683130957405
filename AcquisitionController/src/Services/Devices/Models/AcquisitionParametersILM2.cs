/*
 * Builds timed hardware command sequences for a setup with four analog-driven scanners, two
 * illumination paths, per-laser digital and analog lines, two camera trigger lines and a frame
 * clock. Each public Calculate method asks the driver for an AcquisitionCommand of a given length.
 * It then fills each channel it drives with a list of segments whose durations add up to that
 * length, with times in microseconds. The last voltage sent to each scanner is kept in static
 * fields shared by every instance, so commands that ramp scanners start from where the previous
 * command left them. The readout command moves the scanners to the sweep start points that the
 * acquisition command begins from. The photomanipulation start command ramps into place, the
 * photomanipulate command sweeps a line, and the stop command ramps all four scanners back to 0.
 */
using AcquisitionController.Models.Settings;
using AcquisitionController.Services.Drivers;
using AcquisitionController.Services.Drivers.Models;
using Photomanipulation.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AcquisitionController.Services.Devices.Models
{
    /// <summary>
    /// Holds the geometry and timing for both illuminations and for photomanipulation. The instance
    /// voltage fields are scratch results that CalculateScannerVoltages refills on each readout or
    /// acquisition build.
    /// </summary>
    public class AcquisitionParametersILM2
    {
        /// <summary>
        /// ScanRange is an int, so ScanRange / 2 and ScanRange / Pulses below use integer division:
        /// a range of 101 gives a half-range of 50 and a quotient of 20.
        /// </summary>
        public int ScanRange { get; set; }
        /// <summary>
        /// Number of laser on-pulses per sweep when pulsed illumination is used; pulse and gap
        /// durations are also rounded down to multiples of this value.
        /// </summary>
        private const int Pulses = 5;

        /// <summary>
        /// TranslationX shifts the sweep centre and feeds scanners 1, 2 and 3. RotationX feeds
        /// scanners 2 and 3, TranslationZ feeds scanner 1, and RotationZ feeds scanners 1 and 4.
        /// The per-scanner offsets are the base voltages these terms are added to.
        /// </summary>
        public double Illumin1TranslationX { get; set; }
        public double Illumin1RotationX { get; set; }
        public double Illumin1TranslationZ { get; set; }
        public double Illumin1RotationZ { get; set; }
        public double Illumin1Scanner1Offset { get; set; }
        public double Illumin1Scanner2Offset { get; set; }
        public double Illumin1Scanner3Offset { get; set; }
        public double Illumin1Scanner4Offset { get; set; }

        /// <summary>
        /// Uses the same mapping as illumination 1, except its RotationZ terms are negated and its
        /// sweep runs the opposite way along X.
        /// </summary>
        public double Illumin2TranslationX { get; set; }
        public double Illumin2RotationX { get; set; }
        public double Illumin2TranslationZ { get; set; }
        public double Illumin2RotationZ { get; set; }
        public double Illumin2Scanner1Offset { get; set; }
        public double Illumin2Scanner2Offset { get; set; }
        public double Illumin2Scanner3Offset { get; set; }
        public double Illumin2Scanner4Offset { get; set; }

        /// <summary>
        /// Last voltage commanded on each scanner, static so it survives across instances and
        /// calls. The readout, photomanipulation start and stop commands ramp from this value, and
        /// every builder stores where the scanner ended; the stop command resets all four to 0.
        /// </summary>
        private static double Scanner1PositionV;
        private static double Scanner2PositionV;
        private static double Scanner3PositionV;
        private static double Scanner4PositionV;

        /// <summary>
        /// Per-illumination voltages for scanners 1 and 2 before the X-sweep term is added.
        /// </summary>
        private double Scanner1Illum1V;
        private double Scanner1Illum2V;
        private double Scanner2Illum1V;
        private double Scanner2Illum2V;

        /// <summary>
        /// Sweep endpoints per illumination: illumination 1 runs from the +ScanRange/2 side to the
        /// −ScanRange/2 side, and illumination 2 runs the other way.
        /// </summary>
        private double Scanner1Illum1StartV;
        private double Scanner1Illum1EndV;
        private double Scanner1Illum2StartV;
        private double Scanner1Illum2EndV;
        private double Scanner2Illum1StartV;
        private double Scanner2Illum1EndV;
        private double Scanner2Illum2StartV;
        private double Scanner2Illum2EndV;

        /// <summary>
        /// Scanner 3 base voltages and endpoints; the endpoints follow scanner 2's sweep scaled by
        /// Scanner2To3Factor.
        /// </summary>
        private double Scanner3Illum1V;
        private double Scanner3Illum2V;
        private double Scanner3Illum1StartV;
        private double Scanner3Illum1EndV;
        private double Scanner3Illum2StartV;
        private double Scanner3Illum2EndV;

        /// <summary>
        /// Scanner 4 has no sweep, only one fixed voltage per illumination.
        /// </summary>
        private double Scanner4Illum1V;
        private double Scanner4Illum2V;

        /// <summary>
        /// In milliseconds; it is multiplied by 1000 when the acquisition command is built, so the
        /// default of 100 becomes 100000 us.
        /// </summary>
        public int ExposureTime { get; set; } = 100;
        public int ReadoutTime { get; set; } = 11;
        public bool Camera1Enabled { get; set; } = true;
        public bool Camera2Enabled { get; set; } = true;
        public bool Illumin1Enable { get; set; } = true;
        public bool Illumin2Enable { get; set; } = true;
        /// <summary>
        /// Only takes effect when CanPulse holds and the computed duty cycle is below 1; otherwise
        /// the laser digital line stays on for the whole sweep.
        /// </summary>
        public bool PulsedIlluminationEnabled { get; set; }
        /// <summary>
        /// Keyed by laser name. Each value is a percentage of settings.IlluminAOMaxVoltage, and
        /// entries whose key lacks either a digital or an analog channel in settings are skipped.
        /// </summary>
        public Dictionary<string, double> IlluminIntensities { get; set; } = new Dictionary<string, double>();

        /// <summary>
        /// True drives the lasers listed in PhotomanIntensities; false drives the external line,
        /// mapping PhotomanIntensityExternal through the calibration table in settings.
        /// </summary>
        public bool PhotomanInternal { get; set; } = true;
        /// <summary>
        /// Has no default, so it must be assigned before CalculatePhotomanipulateCommand runs with
        /// PhotomanInternal true, since a foreach over null throws.
        /// </summary>
        public Dictionary<string, double> PhotomanIntensities { get; set; }
        public double PhotomanIntensityExternal { get; set; }
        /// <summary>
        /// In milliseconds; the default 20 gives a 20000 us sweep.
        /// </summary>
        public int PhotomanExposureTime { get; set; } = 20;
        /// <summary>
        /// Only RegionType.Line produces a sweep. Any other type leaves the scan field at zero, so
        /// scanners 1 and 2 sit at their photomanipulation offsets.
        /// </summary>
        public RegionType PhotomanRegionType { get; set; }
        public double PhotomanWidth { get; set; }
        public double PhotomanHeight { get; set; }
        /// <summary>
        /// In degrees: 0 puts the whole line on scanner 2, and 90 puts it on scanner 1.
        /// </summary>
        public double PhotomanRotation { get; set; }
        public double PhotomanScanner1Offset { get; set; }
        public double PhotomanScanner2Offset { get; set; }
        public double PhotomanScanner3Offset { get; set; }
        public double PhotomanScanner4Offset { get; set; }

        /// <summary>
        /// Builds the command that runs during camera readout. Scanners ramp from their stored
        /// positions to the start point of the next sweep, and all listed lasers are held off.
        /// Camera lines rise for the second half, and the frame clock drops for the final 5 us.
        /// </summary>
        public AcquisitionCommand CalculateReadoutCommand(IAcquisitionControllerDriver driver, AcquisitionControllerComponentSettings settings,
                                                        AcquisitionControllerDeviceObjectiveSettings objectiveSettings)
        {
            // calulate all voltages required to perform the readout.
            CalculateScannerVoltages(settings, objectiveSettings);

            // Derived from settings.CameraReadoutTime in milliseconds, not from ExposureTime; the
            // readout spans twice this value, e.g. 11 ms gives 11000 us here and 22000 us of
            // readout.
            int exposureTime_us = settings.CameraReadoutTime * 1000;
            int readoutCommandLength = 2 * exposureTime_us;

            // Every channel programmed below totals readoutCommandLength + 5, e.g. 22000 + 5 =
            // 22005 us.
            AcquisitionCommand readoutCommand = driver.GetNewAcquisitionCommand(readoutCommandLength + 5); // +5 for final retrace voltages

            List<AcquisitionAOCommand> scannerCommands;

            // program all scanners to move to their initial acquisition position at the beginning of readout
            scannerCommands = new List<AcquisitionAOCommand>();
            // The returned target is written back to the static position, so later commands know
            // where this scanner ended.
            Scanner1PositionV = ProgramReadoutScanner(scannerCommands, readoutCommandLength, Scanner1PositionV, Scanner1Illum1StartV, Scanner1Illum2StartV);
            readoutCommand.ProgramAOChannel(settings.Scanner1AO, scannerCommands);
            scannerCommands = new List<AcquisitionAOCommand>();
            Scanner2PositionV = ProgramReadoutScanner(scannerCommands, readoutCommandLength, Scanner2PositionV, Scanner2Illum1StartV, Scanner2Illum2StartV);
            readoutCommand.ProgramAOChannel(settings.Scanner2AO, scannerCommands);
            scannerCommands = new List<AcquisitionAOCommand>();
            Scanner3PositionV = ProgramReadoutScanner(scannerCommands, readoutCommandLength, Scanner3PositionV, Scanner3Illum1StartV, Scanner3Illum2StartV);
            readoutCommand.ProgramAOChannel(settings.Scanner3AO, scannerCommands);
            scannerCommands = new List<AcquisitionAOCommand>();
            // Scanner 4 has no sweep, so it moves to its fixed per-illumination voltage instead of
            // a start point.
            Scanner4PositionV = ProgramReadoutScanner(scannerCommands, readoutCommandLength, Scanner4PositionV, Scanner4Illum1V, Scanner4Illum2V);
            readoutCommand.ProgramAOChannel(settings.Scanner4AO, scannerCommands);

            // Turn off all lasers
            foreach (KeyValuePair<string, double> kvIntensity in IlluminIntensities)
            {
                // A laser is programmed only when both a digital and an analog channel are
                // configured for its key; other entries are ignored.
                if (settings.IlluminDOChannels.ContainsKey(kvIntensity.Key) && settings.IlluminAOChannels.ContainsKey(kvIntensity.Key))
                {
                    int IlluminDOChan = settings.IlluminDOChannels[kvIntensity.Key];
                    int IlluminAOChan = settings.IlluminAOChannels[kvIntensity.Key];

                    List<AcquisitionDOCommand> DOCommands = new List<AcquisitionDOCommand>();
                    // Both lines are held at 0 for the whole readout, including the 5 us tail.
                    DOCommands.Add(new AcquisitionDOCommand(readoutCommandLength + 5, 0));
                    readoutCommand.ProgramDOChannel(IlluminDOChan, DOCommands);

                    List<AcquisitionAOCommand> AOCommands = new List<AcquisitionAOCommand>();
                    AOCommands.Add(new AcquisitionAOCommand(readoutCommandLength + 5, 0.0, 0.0));
                    readoutCommand.ProgramAOChannel(IlluminAOChan, AOCommands);
                }
            }

            // Program camera line commands
            List<AcquisitionDOCommand> cameraLineCommands;
            cameraLineCommands = new List<AcquisitionDOCommand>();
            // Camera lines stay low for the first half of the readout and rise for the second half
            // plus the 5 us tail, so the two segments add up to 2 × exposureTime_us + 5, the
            // command length. A disabled camera gets the same timing at 0, so its channel still
            // covers the whole command.
            cameraLineCommands.Add(new AcquisitionDOCommand(exposureTime_us, 0));
            if (Camera1Enabled)
            {
                cameraLineCommands.Add(new AcquisitionDOCommand(exposureTime_us + 5, 1));
            }
            else
            {
                cameraLineCommands.Add(new AcquisitionDOCommand(exposureTime_us + 5, 0));
            }
            readoutCommand.ProgramDOChannel(settings.Camera1DOChannel, cameraLineCommands);

            cameraLineCommands = new List<AcquisitionDOCommand>();
            cameraLineCommands.Add(new AcquisitionDOCommand(exposureTime_us, 0));
            if (Camera2Enabled)
            {
                cameraLineCommands.Add(new AcquisitionDOCommand(exposureTime_us + 5, 1));
            }
            else
            {
                cameraLineCommands.Add(new AcquisitionDOCommand(exposureTime_us + 5, 0));
            }
            readoutCommand.ProgramDOChannel(settings.Camera2DOChannel, cameraLineCommands);

            List<AcquisitionDOCommand> frameCommands = new List<AcquisitionDOCommand>();
            // The frame clock is high across the readout and falls only in the final 5 us.
            frameCommands.Add(new AcquisitionDOCommand(readoutCommandLength, 1));
            frameCommands.Add(new AcquisitionDOCommand(5, 0));
            readoutCommand.ProgramDOChannel(settings.FrameDOChannel, frameCommands);

            return readoutCommand;
        }

        /// <summary>
        /// Builds the exposure command: scanners sweep each enabled illumination, lasers fire
        /// continuously or pulsed, and cameras expose. With both illuminations enabled, the
        /// exposure is split into two halves with a 5000 us gap, in which the scanners move from
        /// one sweep to the other.
        /// </summary>
        public AcquisitionCommand CalculateAcquisitionCommand(IAcquisitionControllerDriver driver, AcquisitionControllerComponentSettings settings,
                                                              AcquisitionControllerDeviceObjectiveSettings objectiveSettings)
        {
            // calulate all voltages required to perform the acquisition.
            CalculateScannerVoltages(settings, objectiveSettings);

            // ExposureTime is in milliseconds, so this value is always a multiple of 1000, and the
            // halves used below divide evenly.
            int exposureTime_us = ExposureTime * 1000;
            // A 5 ms gap between the two illumination sweeps, used only when both are enabled.
            int interIlluminationTime_us = 1000 * 5;
            int cameraExposureWindow_us;
            // E.g. ExposureTime 100 with both illuminations gives a 105000 us window and a 105005
            // us command; with one illumination, 100000 and 100005.
            if (Illumin1Enable && Illumin2Enable)
            {
                cameraExposureWindow_us = exposureTime_us + interIlluminationTime_us;
            }
            else
            {
                cameraExposureWindow_us = exposureTime_us;
            }

            AcquisitionCommand acquisitionCommand;

            if (Illumin1Enable && Illumin2Enable)
                acquisitionCommand = driver.GetNewAcquisitionCommand(exposureTime_us + interIlluminationTime_us + 5); // +5 for final retrace voltages
            else
                acquisitionCommand = driver.GetNewAcquisitionCommand(exposureTime_us + 5); // +5 for final retrace voltages

            List<AcquisitionAOCommand> scannerCommands;

            // program all scanners to move to their initial acquisition position at the beginning of readout
            scannerCommands = new List<AcquisitionAOCommand>();
            // Each call returns the sweep end point, which becomes the stored position for the
            // next command.
            Scanner1PositionV = ProgramAcquisitionScanner(scannerCommands, exposureTime_us, interIlluminationTime_us, Scanner1PositionV, Scanner1Illum1StartV, Scanner1Illum1EndV, Scanner1Illum2StartV, Scanner1Illum2EndV);
            acquisitionCommand.ProgramAOChannel(settings.Scanner1AO, scannerCommands);

            scannerCommands = new List<AcquisitionAOCommand>();
            Scanner2PositionV = ProgramAcquisitionScanner(scannerCommands, exposureTime_us, interIlluminationTime_us, Scanner2PositionV, Scanner2Illum1StartV, Scanner2Illum1EndV, Scanner2Illum2StartV, Scanner2Illum2EndV);
            acquisitionCommand.ProgramAOChannel(settings.Scanner2AO, scannerCommands);

            scannerCommands = new List<AcquisitionAOCommand>();
            Scanner3PositionV = ProgramAcquisitionScanner(scannerCommands, exposureTime_us, interIlluminationTime_us, Scanner3PositionV, Scanner3Illum1StartV, Scanner3Illum1EndV, Scanner3Illum2StartV, Scanner3Illum2EndV);
            acquisitionCommand.ProgramAOChannel(settings.Scanner3AO, scannerCommands);

            scannerCommands = new List<AcquisitionAOCommand>();
            // Scanner 4 gets equal start and end voltages for each illumination, so it holds still
            // during each sweep and moves only during the gap.
            Scanner4PositionV = ProgramAcquisitionScanner(scannerCommands, exposureTime_us, interIlluminationTime_us, Scanner4PositionV, Scanner4Illum1V, Scanner4Illum1V, Scanner4Illum2V, Scanner4Illum2V);
            acquisitionCommand.ProgramAOChannel(settings.Scanner4AO, scannerCommands);

            // Program turning on of all laser illuminations
            foreach (KeyValuePair<string, double> kvIntensity in IlluminIntensities)
            {
                if (settings.IlluminDOChannels.ContainsKey(kvIntensity.Key) && settings.IlluminAOChannels.ContainsKey(kvIntensity.Key))
                {
                    int IlluminDOChan = settings.IlluminDOChannels[kvIntensity.Key];
                    int IlluminAOChan = settings.IlluminAOChannels[kvIntensity.Key];

                    // Number of sweeps the laser must cover: 0, 1 or 2, depending on how many
                    // illuminations are enabled.
                    int numOfScans = 0;

                    if (Illumin1Enable && !Illumin2Enable || !Illumin1Enable && Illumin2Enable)
                    {
                        numOfScans = 1;
                    }

                    if (Illumin1Enable && Illumin2Enable)
                    {
                        numOfScans = 2;
                    }

                    // AO bandwidth is 200 kHz, so 5 us would be 5^2 us x 0.2 (kHz x s) factor times the numebr of spots
                    Boolean CanPulse = !(numOfScans * ScanRange * Pulses / (0.2) / exposureTime_us > 1);

                    // Calculate the largest duty cycle so that the spot is 200 kHz, ot 1, whichever is smaller
                    double DutyCycle = 0.2 / (ScanRange / Pulses);
                    // CanPulse is false when numOfScans × ScanRange × Pulses / 0.2 exceeds the
                    // exposure in us; e.g. 2 × 100 × 5 / 0.2 = 5000 against 100000 allows pulsing.
                    // DutyCycle uses integer ScanRange / Pulses, so ScanRange 100 gives 0.2 / 20 =
                    // 0.01. A ScanRange below 5 makes the quotient 0 and the result infinite,
                    // which this clamp turns into 1, meaning continuous light.
                    if (DutyCycle > 1) DutyCycle = 1;

                    if (Illumin1Enable && !Illumin2Enable || !Illumin1Enable && Illumin2Enable)
                    {
                        // With a single illumination, the laser pattern spans the whole exposure
                        // and ends with a 5 us off step matching the command length.
                        List<AcquisitionDOCommand> DOCommands = new List<AcquisitionDOCommand>();

                        // Turn on or off the laser if the power is not zero
                        byte output = (byte)(kvIntensity.Value == 0 ? 0 : 1);

                        // Output is continuous when pulsing is off, not possible, or already at
                        // full duty; zero intensity gives output 0, so the line stays low.
                        if (!this.PulsedIlluminationEnabled || !CanPulse || DutyCycle == 1)
                        {
                            DOCommands.Add(new AcquisitionDOCommand(exposureTime_us, output));
                        }
                        else
                        {
                            // Five on-times and four gaps fill the exposure, each rounded down to
                            // a multiple of Pulses. E.g. ScanRange 5 gives DutyCycle 0.2, so for
                            // 100000 us the on-time is 5 × (int)(100000 × 0.2 / 4.2 / 5) = 4760,
                            // and the gap is about 4 × 4760 = 19040, leaving 40 us.
                            int DOnTime = Pulses * (int)(exposureTime_us * DutyCycle / ((Pulses - 1) + DutyCycle) / Pulses);
                            int DOffTime = Pulses * (int)(DOnTime * (1 - DutyCycle) / (DutyCycle) / Pulses);
                            // remainTime cannot be negative here, because both durations were
                            // rounded down from values that fill the exposure exactly.
                            int remainTime = exposureTime_us - (Pulses * DOnTime + (Pulses - 1) * DOffTime);

                            // if the ontime and offtimes are not divide evenly into scanner updates (5 us)
                            DOnTime += Pulses * ((remainTime / Pulses) / Pulses);
                            // get the the remaining time
                            remainTime = exposureTime_us - (Pulses * DOnTime + (Pulses - 1) * DOffTime);

                            // The leftover was spread over the on-times in steps of Pulses ×
                            // Pulses = 25 us, which cannot exceed it. In the example, 40 us adds 5
                            // us to each on-time, giving 4765, and leaves a final 15 us that is
                            // appended as an off segment.
                            for (int i = 0; i < (Pulses - 1); i++)
                            {
                                DOCommands.Add(new AcquisitionDOCommand(DOnTime, output));
                                DOCommands.Add(new AcquisitionDOCommand(DOffTime, 0));
                            }
                            DOCommands.Add(new AcquisitionDOCommand(DOnTime, output));
                            // Only add the last dwell time if it is not 0, or not too small
                            if (remainTime > 0)
                            {
                                DOCommands.Add(new AcquisitionDOCommand(remainTime, 0));
                            }

                        }

                        // The 5 us off tail brings the pattern to exposure + 5, the command
                        // length.
                        DOCommands.Add(new AcquisitionDOCommand(5, 0));
                        acquisitionCommand.ProgramDOChannel(IlluminDOChan, DOCommands);
                    }
                    else if (Illumin1Enable && Illumin2Enable)
                    {
                        // With both illuminations, each half of the exposure gets its own pattern,
                        // separated by the 5000 us gap with the laser off.
                        List<AcquisitionDOCommand> DOCommands = new List<AcquisitionDOCommand>();

                        // Turn on or off the laser if the power is not zero
                        byte output = (byte)(kvIntensity.Value == 0 ? 0 : 1);

                        if (!this.PulsedIlluminationEnabled || !CanPulse || DutyCycle == 1)
                        {
                            // E.g. with a 100000 us exposure: on for 50000, off for 5000, on for
                            // 50000, then the 5 us tail, totalling 105005.
                            DOCommands.Add(new AcquisitionDOCommand(exposureTime_us / 2, output));
                            // a 5 us time off in between lines, this way the first line starts at 5 us and the second line ends at 5 us
                            DOCommands.Add(new AcquisitionDOCommand(interIlluminationTime_us, 0));
                            DOCommands.Add(new AcquisitionDOCommand(exposureTime_us / 2, output));
                        }
                        else
                        {

                            // This is going to do exactly half the pulses in 2 commands

                            int DOnTime = Pulses * (int)(exposureTime_us / 2 * DutyCycle / ((Pulses - 1) + DutyCycle) / Pulses);
                            // Uses the same rounding as the single-illumination case, computed
                            // over half the exposure so each half holds five pulses.
                            int DOffTime = Pulses * (int)(DOnTime * (1 - DutyCycle) / (DutyCycle) / Pulses);
                            int remainTime = exposureTime_us / 2 - (Pulses * DOnTime + (Pulses - 1) * DOffTime);

                            // if the ontime and offtimes are not divide evenly into scanner updates (5 us)
                            DOnTime += Pulses * ((remainTime / Pulses) / Pulses);
                            // get the the remaining time
                            remainTime = exposureTime_us / 2 - (Pulses * DOnTime + (Pulses - 1) * DOffTime);


                            // First half: the pulses plus any leftover off time.
                            for (int i = 0; i < (Pulses - 1); i++)
                            {
                                DOCommands.Add(new AcquisitionDOCommand(DOnTime, output));
                                DOCommands.Add(new AcquisitionDOCommand(DOffTime, 0));
                            }
                            DOCommands.Add(new AcquisitionDOCommand(DOnTime, output));
                            // Only add the last dwell time if it is not 0, or not too small
                            if (remainTime > 0)
                            {
                                DOCommands.Add(new AcquisitionDOCommand(remainTime, 0));
                            }

                            // The gap between the two sweeps, with the laser off.
                            DOCommands.Add(new AcquisitionDOCommand(interIlluminationTime_us, 0));

                            // The second half repeats the first exactly, so both illuminations
                            // receive the same pulse pattern.
                            for (int i = 0; i < (Pulses - 1); i++)
                            {
                                DOCommands.Add(new AcquisitionDOCommand(DOnTime, output));
                                DOCommands.Add(new AcquisitionDOCommand(DOffTime, 0));
                            }
                            DOCommands.Add(new AcquisitionDOCommand(DOnTime, output));
                            // Only add the last dwell time if it is not 0, or not too small
                            if (remainTime > 0)
                            {
                                DOCommands.Add(new AcquisitionDOCommand(remainTime, 0));
                            }
                        }

                        DOCommands.Add(new AcquisitionDOCommand(5, 0));
                        acquisitionCommand.ProgramDOChannel(IlluminDOChan, DOCommands);

                    }
                    else //Add dummy 5 us off command
                    {
                        // With neither illumination enabled, the laser is held off for the full
                        // exposure + 5 us.
                        List<AcquisitionDOCommand> DOCommands = new List<AcquisitionDOCommand>();
                        DOCommands.Add(new AcquisitionDOCommand(exposureTime_us + 5, 0));
                        acquisitionCommand.ProgramDOChannel(IlluminDOChan, DOCommands);
                    }


                    if (Illumin1Enable || Illumin2Enable)
                    {
                        List<AcquisitionAOCommand> AOCommands = new List<AcquisitionAOCommand>();
                        // Intensity is a percentage of settings.IlluminAOMaxVoltage: 25 with a
                        // maximum of 10 gives 2.5. The analog level stays at this value through
                        // the gap, and only the digital line switches off there.
                        double IlluminationPower = (kvIntensity.Value / 100) * settings.IlluminAOMaxVoltage;
                        AOCommands.Add(new AcquisitionAOCommand(exposureTime_us, IlluminationPower, 0));
                        if (Illumin1Enable && Illumin2Enable)
                            AOCommands.Add(new AcquisitionAOCommand(interIlluminationTime_us, IlluminationPower, 0));
                        AOCommands.Add(new AcquisitionAOCommand(5, 0.0, 0.0));
                        acquisitionCommand.ProgramAOChannel(IlluminAOChan, AOCommands);
                    }
                    else
                    {
                        List<AcquisitionAOCommand> AOCommands = new List<AcquisitionAOCommand>();
                        // With no illumination, the analog output is held at 0 for the whole
                        // command.
                        AOCommands.Add(new AcquisitionAOCommand(exposureTime_us + 5, 0, 0));
                        acquisitionCommand.ProgramAOChannel(IlluminAOChan, AOCommands);
                    }
                }
            }
            // Program camera exposure
            List<AcquisitionDOCommand> cameraExposureCommands;
            cameraExposureCommands = new List<AcquisitionDOCommand>();
            // Camera lines cover the whole window, staying high through both sweeps and the gap
            // when both illuminations are enabled.
            if (Camera1Enabled)
            {
                cameraExposureCommands.Add(new AcquisitionDOCommand(cameraExposureWindow_us, 1));
            }
            else
            {
                cameraExposureCommands.Add(new AcquisitionDOCommand(cameraExposureWindow_us, 0));
            }
            cameraExposureCommands.Add(new AcquisitionDOCommand(5, 0));
            acquisitionCommand.ProgramDOChannel(settings.Camera1DOChannel, cameraExposureCommands);

            cameraExposureCommands = new List<AcquisitionDOCommand>();
            if (Camera2Enabled)
            {
                cameraExposureCommands.Add(new AcquisitionDOCommand(cameraExposureWindow_us, 1));
            }
            else
            {
                cameraExposureCommands.Add(new AcquisitionDOCommand(cameraExposureWindow_us, 0));
            }
            cameraExposureCommands.Add(new AcquisitionDOCommand(5, 0));
            acquisitionCommand.ProgramDOChannel(settings.Camera2DOChannel, cameraExposureCommands);

            // program frame clock.
            List<AcquisitionDOCommand> frameCommands = new List<AcquisitionDOCommand>();
            // The frame clock is high for the exposure, plus the gap when both are enabled, and
            // low only in the 5 us tail.
            frameCommands.Add(new AcquisitionDOCommand(exposureTime_us, 1));
            if (Illumin1Enable && Illumin2Enable)
                frameCommands.Add(new AcquisitionDOCommand(interIlluminationTime_us, 1));
            frameCommands.Add(new AcquisitionDOCommand(5, 0));
            acquisitionCommand.ProgramDOChannel(settings.FrameDOChannel, frameCommands);


            return acquisitionCommand;
        }

        /// <summary>
        /// Recomputes every per-illumination scanner voltage from the current properties, settings
        /// and objective tilt factors. Both the readout and acquisition builders call it first, so
        /// property changes take effect on the next build.
        /// </summary>
        private void CalculateScannerVoltages(AcquisitionControllerComponentSettings settings, AcquisitionControllerDeviceObjectiveSettings objectiveSettings)
        {
            // Scanner 1 gets its offset, plus TranslationZ scaled by Scanner1Factor, plus
            // RotationZ scaled by Scanner4Factor, the same rotation term that scanner 4 receives.
            Scanner1Illum1V = Illumin1Scanner1Offset;
            Scanner1Illum2V = Illumin2Scanner1Offset;

            // add translation Z
            Scanner1Illum1V += Illumin1TranslationZ * settings.Scanner1Factor;
            Scanner1Illum2V += Illumin2TranslationZ * settings.Scanner1Factor;

            // add rotation Z
            Scanner1Illum1V += Illumin1RotationZ * settings.Scanner4Factor;
            // Illumination 2's RotationZ enters with the opposite sign, here and on scanner 4.
            Scanner1Illum2V += -1 * Illumin2RotationZ * settings.Scanner4Factor;

            // Calculate the voltage on scanner 1 at the beginning of the scan for both illuminations
            Scanner1Illum1StartV = Scanner1Illum1V + objectiveSettings.Illumin1TiltFactor * settings.Scanner1Factor * (Illumin1TranslationX + (ScanRange / 2));
            // Illumination 1 starts at the TranslationX + half-range term and ends at the − term,
            // while illumination 2 starts at the − term. So illumination 1's end and illumination
            // 2's start both use TranslationX − half-range, and the gap move does not cross the
            // whole range.
            Scanner1Illum1EndV = Scanner1Illum1V + objectiveSettings.Illumin1TiltFactor * settings.Scanner1Factor * (Illumin1TranslationX - (ScanRange / 2));
            Scanner1Illum2StartV = Scanner1Illum2V + objectiveSettings.Illumin2TiltFactor * settings.Scanner1Factor * (Illumin2TranslationX - (ScanRange / 2));
            Scanner1Illum2EndV = Scanner1Illum2V + objectiveSettings.Illumin2TiltFactor * settings.Scanner1Factor * (Illumin2TranslationX + (ScanRange / 2));

            // handle scanner 2 voltages.

            Scanner2Illum1V = Illumin1Scanner2Offset;
            // Scanner 2 carries the X sweep with a gain of −(1 + Scanner2To3Factor) ×
            // Scanner2Factor. With factors 0.5 and 0.01, TranslationX 0 and ScanRange 100,
            // illumination 1 runs from −0.75 to +0.75 around its offset.
            Scanner2Illum2V = Illumin2Scanner2Offset;

            // add translation X
            Scanner2Illum1StartV = Scanner2Illum1V + (-1 * (1 + settings.Scanner2To3Factor)) * settings.Scanner2Factor * (Illumin1TranslationX + (ScanRange / 2));
            Scanner2Illum1EndV = Scanner2Illum1V + (-1 * (1 + settings.Scanner2To3Factor)) * settings.Scanner2Factor * (Illumin1TranslationX - (ScanRange / 2));
            Scanner2Illum2StartV = Scanner2Illum2V + (-1 * (1 + settings.Scanner2To3Factor)) * settings.Scanner2Factor * (Illumin2TranslationX - (ScanRange / 2));
            Scanner2Illum2EndV = Scanner2Illum2V + (-1 * (1 + settings.Scanner2To3Factor)) * settings.Scanner2Factor * (Illumin2TranslationX + (ScanRange / 2));

            // add rotation X
            Scanner2Illum1StartV += Illumin1RotationX * settings.Scanner3Factor;
            // RotationX shifts both endpoints equally, moving the sweep without changing its
            // length.
            Scanner2Illum1EndV += Illumin1RotationX * settings.Scanner3Factor;
            Scanner2Illum2StartV += Illumin2RotationX * settings.Scanner3Factor;
            Scanner2Illum2EndV += Illumin2RotationX * settings.Scanner3Factor;

            // handle scanner 3 voltages
            Scanner3Illum1V = Illumin1Scanner3Offset;
            // Scanner 3's RotationX term has the opposite sign of scanner 2's.
            Scanner3Illum2V = Illumin2Scanner3Offset;

            // add rotation X
            Scanner3Illum1V += -1 * Illumin1RotationX * settings.Scanner3Factor;
            Scanner3Illum2V += -1 * Illumin2RotationX * settings.Scanner3Factor;

            // Handle tracking of scanner 2 due to scanner 3.
            Scanner3Illum1StartV = Scanner3Illum1V + (settings.Scanner2Factor * settings.Scanner2To3Factor * (Illumin1TranslationX + (ScanRange / 2)));
            // Scanner 3 follows scanner 2's sweep with a gain of Scanner2Factor ×
            // Scanner2To3Factor and the opposite sign. With the numbers above, its illumination 1
            // endpoints are +0.25 and −0.25 around its base.
            Scanner3Illum1EndV = Scanner3Illum1V + (settings.Scanner2Factor * settings.Scanner2To3Factor * (Illumin1TranslationX - (ScanRange / 2)));
            Scanner3Illum2StartV = Scanner3Illum2V + (settings.Scanner2Factor * settings.Scanner2To3Factor * (Illumin2TranslationX - (ScanRange / 2)));
            Scanner3Illum2EndV = Scanner3Illum2V + (settings.Scanner2Factor * settings.Scanner2To3Factor * (Illumin2TranslationX + (ScanRange / 2)));

            // handle scanner 4
            Scanner4Illum1V = Illumin1Scanner4Offset;
            // Scanner 4 gets its offset plus the RotationZ term only.
            Scanner4Illum2V = Illumin2Scanner4Offset;

            // add rotation Z
            Scanner4Illum1V += Illumin1RotationZ * settings.Scanner4Factor;
            Scanner4Illum2V += -1 * Illumin2RotationZ * settings.Scanner4Factor;
        }

        /// <summary>
        /// Ramps a scanner from positionV to the enabled illumination's target over readoutTime,
        /// then holds the target for the 5 us tail, and returns the voltage it ends at.
        /// Illumination 1 takes precedence when both are enabled, since the two-illumination sweep
        /// begins with it. The slope is deltaV / readoutTime, so the ramp covers the whole
        /// difference over the segment.
        /// </summary>
        private double ProgramReadoutScanner(List<AcquisitionAOCommand> scannerCommands, int readoutTime, double positionV, double illum1V, double illum2V)
        {
            if (Illumin1Enable)
            {
                // move from current position to illum 1 position over the readout.
                double deltaV = illum1V - positionV;
                // E.g. moving from 0 to 0.75 over 22000 us gives a slope of about 3.4e-5 per us.
                scannerCommands.Add(new AcquisitionAOCommand(readoutTime, positionV, deltaV / (readoutTime)));

                // output the illum 1 position during the final retrace of the readout.
                scannerCommands.Add(new AcquisitionAOCommand(5, illum1V, 0));

                // return the new scanner position.
                return illum1V;
            }
            else if (!Illumin1Enable && Illumin2Enable)
            {
                // move from current position to illum 2 position over the readout.
                double deltaV = illum2V - positionV;
                scannerCommands.Add(new AcquisitionAOCommand(readoutTime, positionV, deltaV / (readoutTime)));

                // output the illum 2 position during the final retrace of the readout.
                scannerCommands.Add(new AcquisitionAOCommand(5, illum2V, 0));

                // return the new scanner position.
                return illum2V;
            }
            else // no active illum
            {
                // output the exisiting current scanner position during the final readout/retrace.
                scannerCommands.Add(new AcquisitionAOCommand(readoutTime + 5, positionV, 0));

                // With no illumination, the scanner is held for readoutTime + 5, and its position
                // is unchanged.
                return positionV;
            }
        }

        /// <summary>
        /// Builds one scanner's sweep for the acquisition command and returns its end voltage.
        /// Segments begin at the sweep start points rather than at positionV, which is used only
        /// when neither illumination is enabled; the readout command's ramp ends at those same
        /// start points. Durations add to exposureTime + 5, or exposureTime + interIlluminationTime
        /// + 5 with both enabled.
        /// </summary>
        private double ProgramAcquisitionScanner(List<AcquisitionAOCommand> scannerCommands, int exposureTime, int interIlluminationTime, double positionV, double illum1StartV, double illum1EndV, double illum2StartV, double illum2EndV)
        {
            if (Illumin1Enable & Illumin2Enable)
            {
                // acquisition time is exposure time for illum 1 + exposure time for illum 2 
                // illum 1 scan phase
                double deltaV = illum1EndV - illum1StartV;
                // Each half sweep lasts exposureTime / 2, e.g. 50000 us per illumination for a
                // 100000 us exposure.
                scannerCommands.Add(new AcquisitionAOCommand(exposureTime / 2, illum1StartV, deltaV / (exposureTime / 2))); //half exposure time, first scan

                // intermediate scan position during the inter illumination (5 ms pause)
                deltaV = illum2StartV - illum1EndV;
                // During the gap, the scanner ramps from illumination 1's end to illumination 2's
                // start, so the second sweep begins without a jump.
                scannerCommands.Add(new AcquisitionAOCommand(interIlluminationTime, illum1EndV, deltaV / (interIlluminationTime)));

                //Illum 2 scan phase
                //half exposure time, second scan (must be track the working distance of the first illumination scanner)
                deltaV = illum2EndV - illum2StartV; //illum2StartV contains the tracking of illumination two according to working distance of illumination one
                scannerCommands.Add(new AcquisitionAOCommand(exposureTime / 2, illum2StartV, deltaV / (exposureTime / 2)));

                // final retrace
                scannerCommands.Add(new AcquisitionAOCommand(5, illum2EndV, 0));

                // The stored position becomes illumination 2's end, which the next readout ramps
                // from back toward illumination 1's start.
                return illum2EndV;
            }
            else if (Illumin1Enable && !Illumin2Enable)
            {
                // scan from the illum 1 start position to its end position over the exposure.
                double deltaV = illum1EndV - illum1StartV;
                scannerCommands.Add(new AcquisitionAOCommand(exposureTime, illum1StartV, deltaV / (exposureTime)));

                // output the illum 1 position during the final retrace.
                scannerCommands.Add(new AcquisitionAOCommand(5, illum1EndV, 0));

                // return the new scanner position.
                return illum1EndV;
            }
            else if (!Illumin1Enable && Illumin2Enable)
            {
                // scan from the illum 2 start position to its end position over the exposure.
                double deltaV = illum2EndV - illum2StartV;
                scannerCommands.Add(new AcquisitionAOCommand(exposureTime, illum2StartV, deltaV / (exposureTime)));

                // output the illum 2 position during the final retrace.
                scannerCommands.Add(new AcquisitionAOCommand(5, illum2EndV, 0));

                // return the new scanner position.
                return illum2EndV;
            }
            else // no active illum
            {
                // output the exisiting current scanner position during the final readout/retrace.
                scannerCommands.Add(new AcquisitionAOCommand(exposureTime + 5, positionV, 0));

                // The whole command stays at positionV, so nothing moves.
                return positionV;
            }
        }

        /// <summary>
        /// Prepares photomanipulation. The shutter line is high for the whole 300000 us command,
        /// and all four scanners ramp from their stored positions to the photomanipulation start
        /// over 270000 us, then hold for 30000 us while camera 2 is triggered. Camera 1 is not
        /// programmed here.
        /// </summary>
        public AcquisitionCommand CalculatePhotomanStartCommand(IAcquisitionControllerDriver driver, AcquisitionControllerComponentSettings settings)
        {
            // set default times in us
            int moveSlowlyTime = 270000;
            int stopTime = 30000;
            double scanFieldX = 0;
            double scanFieldY = 0;

            // calculate photoman voltages.
            if (PhotomanRegionType == RegionType.Line)
            {
                // For a Line region, the line length is split by rotation: scanner 1 gets the sine
                // part and scanner 2 the cosine part, so rotation 30 with width × factor of 2
                // gives 1.0 and about 1.73.
                scanFieldX = PhotomanWidth * settings.PhotomanScannerFactor * Math.Sin(PhotomanRotation * Math.PI / 180);
                scanFieldY = PhotomanWidth * settings.PhotomanScannerFactor * Math.Cos(PhotomanRotation * Math.PI / 180);
            }

            AcquisitionCommand startCommand = driver.GetNewAcquisitionCommand(moveSlowlyTime + stopTime);

            // open shutter
            List<AcquisitionDOCommand> DOCommands = new List<AcquisitionDOCommand>();
            DOCommands.Add(new AcquisitionDOCommand(moveSlowlyTime + stopTime, 1));
            startCommand.ProgramDOChannel(settings.PhotomanShutterDO, DOCommands);

            // start photomanipulation scanners.
            List<AcquisitionAOCommand> scannerCommands;

            // scanner 1
            scannerCommands = new List<AcquisitionAOCommand>();
            // The start is one end of the line, the offset minus half the field, which is where
            // the photomanipulate sweep begins.
            double Scanner1Init = PhotomanScanner1Offset - (scanFieldX / 2);
            double deltaV = Scanner1Init - Scanner1PositionV;
            scannerCommands.Add(new AcquisitionAOCommand(moveSlowlyTime, Scanner1PositionV, deltaV / moveSlowlyTime));
            Scanner1PositionV = Scanner1Init;
            scannerCommands.Add(new AcquisitionAOCommand(stopTime, Scanner1Init, 0));
            startCommand.ProgramAOChannel(settings.Scanner1AO, scannerCommands);

            // scanner 2
            scannerCommands = new List<AcquisitionAOCommand>();
            double Scanner2Init = PhotomanScanner2Offset - (scanFieldY / 2);
            deltaV = Scanner2Init - Scanner2PositionV;
            scannerCommands.Add(new AcquisitionAOCommand(moveSlowlyTime, Scanner2PositionV, deltaV / moveSlowlyTime));
            Scanner2PositionV = Scanner2Init;
            scannerCommands.Add(new AcquisitionAOCommand(stopTime, Scanner2Init, 0));
            startCommand.ProgramAOChannel(settings.Scanner2AO, scannerCommands);

            // scanner 3
            scannerCommands = new List<AcquisitionAOCommand>();
            // Scanners 3 and 4 only move to their photomanipulation offsets and take no part in
            // the line sweep.
            deltaV = (PhotomanScanner3Offset) - Scanner3PositionV;
            scannerCommands.Add(new AcquisitionAOCommand(moveSlowlyTime, Scanner3PositionV, deltaV / moveSlowlyTime));
            Scanner3PositionV = PhotomanScanner3Offset;
            scannerCommands.Add(new AcquisitionAOCommand(stopTime, PhotomanScanner3Offset, 0));
            startCommand.ProgramAOChannel(settings.Scanner3AO, scannerCommands);

            // scanner 4
            scannerCommands = new List<AcquisitionAOCommand>();
            deltaV = PhotomanScanner4Offset - Scanner4PositionV;
            scannerCommands.Add(new AcquisitionAOCommand(moveSlowlyTime, Scanner4PositionV, deltaV / moveSlowlyTime));
            Scanner4PositionV = PhotomanScanner4Offset;
            scannerCommands.Add(new AcquisitionAOCommand(stopTime, PhotomanScanner4Offset, 0));
            startCommand.ProgramAOChannel(settings.Scanner4AO, scannerCommands);

            // program camera exposure
            List<AcquisitionDOCommand> cameraExposureCommands;
            cameraExposureCommands = new List<AcquisitionDOCommand>();
            // Camera 2 stays low during the move and goes high for the 30000 us hold.
            cameraExposureCommands.Add(new AcquisitionDOCommand(moveSlowlyTime, 0));
            cameraExposureCommands.Add(new AcquisitionDOCommand(stopTime, 1));
            startCommand.ProgramDOChannel(settings.Camera2DOChannel, cameraExposureCommands);


            // program frame clock.
            List<AcquisitionDOCommand> frameCommands = new List<AcquisitionDOCommand>();
            // 299995 us high plus a 5 us low fills the 300000 us command.
            frameCommands.Add(new AcquisitionDOCommand(moveSlowlyTime + stopTime - 5, 1));
            frameCommands.Add(new AcquisitionDOCommand(5, 0));
            startCommand.ProgramDOChannel(settings.FrameDOChannel, frameCommands);

            return startCommand;
        }

        /// <summary>
        /// Scanners 1 and 2 sweep the line end to end during the exposure and return to the start
        /// during shutterClosedTime. Either the listed internal lasers or the external source is
        /// driven during the exposure only. The command length is exposure + 10000 us, e.g. 30000
        /// us for the default 20 ms.
        /// </summary>
        public AcquisitionCommand CalculatePhotomanipulateCommand(IAcquisitionControllerDriver driver, AcquisitionControllerComponentSettings settings)
        {
            // set default times in us
            int exposureTime = PhotomanExposureTime * 1000;
            // 10000 us follow the sweep for the return move; the shutter and camera 2 lines stay
            // high through it, while the light sources are off.
            int shutterClosedTime = 10000;
            double width = 0;
            double height = 0;

            // calculate photoman voltages.
            if (PhotomanRegionType == RegionType.Line)
            {
                width = PhotomanWidth * settings.PhotomanScannerFactor * Math.Sin(PhotomanRotation * Math.PI / 180);
                height = PhotomanWidth * settings.PhotomanScannerFactor * Math.Cos(PhotomanRotation * Math.PI / 180);
            }

            AcquisitionCommand photomanipulateCommand = driver.GetNewAcquisitionCommand(exposureTime + shutterClosedTime);

            List<AcquisitionDOCommand> DOCommands = new List<AcquisitionDOCommand>();
            DOCommands.Add(new AcquisitionDOCommand(exposureTime, 1));
            DOCommands.Add(new AcquisitionDOCommand(shutterClosedTime, 1));
            photomanipulateCommand.ProgramDOChannel(settings.PhotomanShutterDO, DOCommands);

            // program photomanipulation scanners.
            List<AcquisitionAOCommand> scannerCommands;

            // scanner 1
            scannerCommands = new List<AcquisitionAOCommand>();
            double Scanner1Init = PhotomanScanner1Offset - (width / 2);
            double Scanner1Final = PhotomanScanner1Offset + (width / 2);
            double deltaV = (Scanner1Final - Scanner1Init);
            // Forward sweep over the exposure, return over 9995 us, then a 5 us hold at the start,
            // totalling exposure + 10000. The stored position is the start, so repeated calls
            // chain without a jump.
            scannerCommands.Add(new AcquisitionAOCommand(exposureTime, Scanner1Init, deltaV / exposureTime));
            scannerCommands.Add(new AcquisitionAOCommand(shutterClosedTime - 5, Scanner1Final, -deltaV / (shutterClosedTime - 5)));
            scannerCommands.Add(new AcquisitionAOCommand(5, Scanner1Init, 0));
            Scanner1PositionV = Scanner1Init;
            photomanipulateCommand.ProgramAOChannel(settings.Scanner1AO, scannerCommands);

            scannerCommands = new List<AcquisitionAOCommand>();
            double Scanner2Init = PhotomanScanner2Offset - (height / 2);
            double Scanner2Final = PhotomanScanner2Offset + (height / 2);
            deltaV = (Scanner2Final - Scanner2Init);
            scannerCommands.Add(new AcquisitionAOCommand(exposureTime, Scanner2Init, deltaV / exposureTime));
            scannerCommands.Add(new AcquisitionAOCommand(shutterClosedTime - 5, Scanner2Final, -deltaV / (shutterClosedTime - 5)));
            scannerCommands.Add(new AcquisitionAOCommand(5, Scanner2Init, 0));
            Scanner2PositionV = Scanner2Init;
            photomanipulateCommand.ProgramAOChannel(settings.Scanner2AO, scannerCommands);

            // scanner 3
            scannerCommands = new List<AcquisitionAOCommand>();
            // Scanners 3 and 4 hold their offsets for the whole command.
            scannerCommands.Add(new AcquisitionAOCommand(exposureTime + shutterClosedTime, PhotomanScanner3Offset, 0));

            Scanner3PositionV = PhotomanScanner3Offset;
            photomanipulateCommand.ProgramAOChannel(settings.Scanner3AO, scannerCommands);

            // scanner 4
            scannerCommands = new List<AcquisitionAOCommand>();
            scannerCommands.Add(new AcquisitionAOCommand(exposureTime + shutterClosedTime, PhotomanScanner4Offset, 0));
            Scanner4PositionV = PhotomanScanner4Offset;
            photomanipulateCommand.ProgramAOChannel(settings.Scanner4AO, scannerCommands);

            //Internal Photomanipulation illumination of the samplev

            if (PhotomanInternal)
            {
                // Turn on internal Photomanipulation illuminations
                foreach (KeyValuePair<string, double> kvIntensity in PhotomanIntensities)
                {
                    // Uses the same channel lookup and percentage scaling as the acquisition
                    // command, with each laser on only during the exposure and its line low when
                    // intensity is 0.
                    if (settings.IlluminDOChannels.ContainsKey(kvIntensity.Key) && settings.IlluminAOChannels.ContainsKey(kvIntensity.Key))
                    {
                        int IlluminDOChan = settings.IlluminDOChannels[kvIntensity.Key];
                        int IlluminAOChan = settings.IlluminAOChannels[kvIntensity.Key];

                        List<AcquisitionDOCommand> DOCommands_ = new List<AcquisitionDOCommand>();

                        // Turn on or off the laser if the power is not zero
                        byte output = (byte)(kvIntensity.Value == 0 ? 0 : 1);
                        DOCommands_.Add(new AcquisitionDOCommand(exposureTime, output));
                        DOCommands_.Add(new AcquisitionDOCommand(shutterClosedTime, 0));
                        photomanipulateCommand.ProgramDOChannel(IlluminDOChan, DOCommands_);

                        List<AcquisitionAOCommand> AOCommands = new List<AcquisitionAOCommand>();
                        double IlluminationPower = (kvIntensity.Value / 100) * settings.IlluminAOMaxVoltage;
                        AOCommands.Add(new AcquisitionAOCommand(exposureTime, IlluminationPower, 0));
                        AOCommands.Add(new AcquisitionAOCommand(shutterClosedTime, 0, 0));
                        photomanipulateCommand.ProgramAOChannel(IlluminAOChan, AOCommands);
                    }
                }
            }
            else
            {
                // The external source's digital line is high during the exposure and low for the
                // closed time.
                List<AcquisitionDOCommand> externalDOCommands;

                // turn on photomanipulation DO channel.
                externalDOCommands = new List<AcquisitionDOCommand>();
                externalDOCommands.Add(new AcquisitionDOCommand(exposureTime, 1));
                externalDOCommands.Add(new AcquisitionDOCommand(shutterClosedTime, 0));
                photomanipulateCommand.ProgramDOChannel(settings.PhotomanExternalDO, externalDOCommands);

                // convert intensity into a voltage.
                List<AcquisitionAOCommand> AOCommands;

                AOCommands = new List<AcquisitionAOCommand>();
                // Finds the calibration entries that bracket PhotomanIntensityExternal, reading
                // PhotomanExternalPercentage as ascending. index2 stops at the first entry not
                // below the target, and index1 at the last entry not above it before that. A
                // target below the first entry or above the last, or an exact match, leaves index1
                // == index2, so the voltage is clamped or taken directly. An empty table leaves
                // both at 0.
                int index1 = 0;
                int index2 = 0;
                for (int i = 0; i < settings.PhotomanExternalPercentage.Count; i++)
                {
                    if (settings.PhotomanExternalPercentage[i] <= PhotomanIntensityExternal)
                    {
                        index1 = i;
                        index2 = i;
                    }
                    if (settings.PhotomanExternalPercentage[i] >= PhotomanIntensityExternal)
                    {
                        index2 = i;
                        break;
                    }
                }

                // Determine voltage
                double PhotomanIntensityVoltage;

                // Special case first and last
                if (index1 == index2)
                {
                    PhotomanIntensityVoltage = settings.PhotomanExternalVoltage[index1];
                }
                else
                {
                    // Interpolates linearly between the two entries: percentages 0, 50, 100 with
                    // voltages 0, 2, 5 and a target of 75 give indices 1 and 2, and (75 − 50) /
                    // (100 − 50) × (5 − 2) + 2 = 3.5.
                    PhotomanIntensityVoltage = (PhotomanIntensityExternal - settings.PhotomanExternalPercentage[index1]) / (settings.PhotomanExternalPercentage[index2] - settings.PhotomanExternalPercentage[index1]) * (settings.PhotomanExternalVoltage[index2] - settings.PhotomanExternalVoltage[index1]) + settings.PhotomanExternalVoltage[index1];
                }


                AOCommands.Add(new AcquisitionAOCommand(exposureTime, PhotomanIntensityVoltage, 0));
                AOCommands.Add(new AcquisitionAOCommand(shutterClosedTime, 0, 0));
                photomanipulateCommand.ProgramAOChannel(settings.PhotomanExternalAO, AOCommands);
            }

            // program camera exposure
            List<AcquisitionDOCommand> cameraExposureCommands;
            cameraExposureCommands = new List<AcquisitionDOCommand>();
            // Camera 2 is high for the whole command.
            cameraExposureCommands.Add(new AcquisitionDOCommand(exposureTime, 1));
            cameraExposureCommands.Add(new AcquisitionDOCommand(shutterClosedTime, 1));
            photomanipulateCommand.ProgramDOChannel(settings.Camera2DOChannel, cameraExposureCommands);


            // program frame clock.
            List<AcquisitionDOCommand> frameCommands = new List<AcquisitionDOCommand>();
            // The frame clock falls only in the final 5 us.
            frameCommands.Add(new AcquisitionDOCommand(exposureTime + shutterClosedTime - 5, 1));
            frameCommands.Add(new AcquisitionDOCommand(5, 0));
            photomanipulateCommand.ProgramDOChannel(settings.FrameDOChannel, frameCommands);

            return photomanipulateCommand;
        }

        /// <summary>
        /// Over 50000 us, the shutter line is low and all four scanners ramp from their stored
        /// positions to 0. The stored positions are then reset to 0, so the next readout ramps from
        /// there. Camera 2 stays low, and the frame clock drops in the final 5 us.
        /// </summary>
        public AcquisitionCommand CalculatePhotomanStopCommand(IAcquisitionControllerDriver driver, AcquisitionControllerComponentSettings settings)
        {
            // set default times in us
            int moveSlowlyTime = 50000;

            AcquisitionCommand stopCommand = driver.GetNewAcquisitionCommand(moveSlowlyTime);

            List<AcquisitionDOCommand> DOCommands = new List<AcquisitionDOCommand>();
            DOCommands.Add(new AcquisitionDOCommand(moveSlowlyTime, 0));
            stopCommand.ProgramDOChannel(settings.PhotomanShutterDO, DOCommands);

            // return photomanipulation scanners to zero.
            List<AcquisitionAOCommand> scannerCommands;

            // scanner 1
            scannerCommands = new List<AcquisitionAOCommand>();
            double Scanner1Init = 0;
            double deltaV = Scanner1Init - Scanner1PositionV;
            // A single segment with no hold: the slope is the whole distance to 0 spread over
            // 50000 us.
            scannerCommands.Add(new AcquisitionAOCommand(moveSlowlyTime, Scanner1PositionV, deltaV / moveSlowlyTime));
            Scanner1PositionV = 0;
            stopCommand.ProgramAOChannel(settings.Scanner1AO, scannerCommands);

            // scanner 2
            scannerCommands = new List<AcquisitionAOCommand>();
            double Scanner2Init = 0;
            deltaV = Scanner2Init - Scanner2PositionV;
            scannerCommands.Add(new AcquisitionAOCommand(moveSlowlyTime, Scanner2PositionV, deltaV / moveSlowlyTime));
            Scanner2PositionV = 0;
            stopCommand.ProgramAOChannel(settings.Scanner2AO, scannerCommands);

            // scanner 3
            scannerCommands = new List<AcquisitionAOCommand>();
            deltaV = 0 - Scanner3PositionV;
            scannerCommands.Add(new AcquisitionAOCommand(moveSlowlyTime, Scanner3PositionV, deltaV / moveSlowlyTime));
            Scanner3PositionV = 0;
            stopCommand.ProgramAOChannel(settings.Scanner3AO, scannerCommands);

            // scanner 4
            scannerCommands = new List<AcquisitionAOCommand>();
            deltaV = 0 - Scanner4PositionV;
            scannerCommands.Add(new AcquisitionAOCommand(moveSlowlyTime, Scanner4PositionV, deltaV / moveSlowlyTime));
            Scanner4PositionV = 0;
            stopCommand.ProgramAOChannel(settings.Scanner4AO, scannerCommands);

            // program camera exposure
            List<AcquisitionDOCommand> cameraExposureCommands;
            cameraExposureCommands = new List<AcquisitionDOCommand>();
            cameraExposureCommands.Add(new AcquisitionDOCommand(moveSlowlyTime, 0));
            stopCommand.ProgramDOChannel(settings.Camera2DOChannel, cameraExposureCommands);


            // program frame clock.
            List<AcquisitionDOCommand> frameCommands = new List<AcquisitionDOCommand>();
            frameCommands.Add(new AcquisitionDOCommand(moveSlowlyTime - 5, 1));
            frameCommands.Add(new AcquisitionDOCommand(5, 0));
            stopCommand.ProgramDOChannel(settings.FrameDOChannel, frameCommands);

            return stopCommand;
        }
    }
}
