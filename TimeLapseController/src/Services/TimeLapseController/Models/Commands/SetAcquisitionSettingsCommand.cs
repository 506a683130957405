/*
 * Validates and applies a partial update of the time-lapse acquisition settings, where each
 * nullable property left null keeps its current value. Apply checks every supplied value first and
 * returns a BaseResponse carrying a message at the first failure. Only after all checks pass does
 * it take the acquisition settings lock and write the values. A BaseResponse built without
 * arguments is returned once everything has been written.
 */
using MicroscopeCommon.Models.Commands;
using SoftwareCommon.Utilities;
using System.Collections.Immutable;
using System.ComponentModel;

namespace TimeLapseController.Services.TimeLapseController.Models.Commands
{
    internal class SetAcquisitionSettingsCommand : BaseCommand<TimeLapseController>
    {
        [DefaultValue(null)] public double? TimeInterval { get; init; }

        [DefaultValue(null)] public int? Repetitions { get; init; }

        [DefaultValue(null)] public string? ExperimentName { get; init; }

        [DefaultValue(null)] public IImmutableDictionary<string, string>? SettableDeviceSettings { get; init; }

        public override IResponse Apply(TimeLapseController source, CancellationToken ct)
        {
            // Validation
            if (TimeInterval is < 0.1 or > 36000.0)
                return new BaseResponse("Time interval must be between 0.1 and 36000 seconds.");
            // A null value matches neither relational pattern, so omitted values skip these range
            // checks, as they do for TimeInterval above. For example, 1 and 9999 repetitions pass
            // while 0 and 10000 fail, and an interval of 0.1 passes while 0.05 fails.
            if (Repetitions is < 1 or > 9999) return new BaseResponse("Repetitions must be between 1 and 9999.");
            if (ExperimentName is not null)
            {
                // A name that is supplied but blank, such as "   ", is rejected here rather than
                // treated as "leave unchanged".
                if (string.IsNullOrWhiteSpace(ExperimentName))
                    return new BaseResponse("Experiment name cannot be empty.");
                if (!Validation.IsValidFileName(ExperimentName))
                    return new BaseResponse("Experiment name cannot contain characters not allowed in file names.");
                if (ExperimentName.Contains('_'))
                    return new BaseResponse("Experiment name cannot contain '_' character.");
            }

            if (SettableDeviceSettings is not null)
                foreach ((var name, var settings) in SettableDeviceSettings)
                {
                    // Each key names a settable device and each value names one of that device's
                    // settings, and only the first device returned for the name is checked.
                    var settableDevice = source.GetSettableDevices(name)?[0];
                    if (settableDevice is null) return new BaseResponse($"Device '{name}' does not exist.");

                    if (!settableDevice.Settings.Names.Contains(settings))
                        return new BaseResponse(
                            $"Settable device setting '{settings}' does not exist for device '{name}'.");
                }

            // Set ...
            lock (source.AcquisitionSettings.ObjectLock)
            {
                // Time interval
                if (TimeInterval is not null) source.AcquisitionSettings.TimeInterval = (double)TimeInterval;

                // Repetitions
                if (Repetitions is not null) source.AcquisitionSettings.Repetitions = (int)Repetitions;

                // Experiment name
                if (ExperimentName is not null) source.AcquisitionSettings.ExperimentName = ExperimentName;

                // Settable device settings
                if (SettableDeviceSettings is not null)
                    foreach ((var deviceName, var settings) in SettableDeviceSettings)
                    {
                        // Device settings are matched by exact name equality. Returning here
                        // leaves in place the values already assigned above and any earlier
                        // dictionary entries.
                        var deviceSettings = source.AcquisitionSettings.DeviceSettings.FirstOrDefault(ds =>
                            ds.Name == deviceName);

                        if (deviceSettings is null)
                            return new BaseResponse($"Device settings '{deviceName}' do not exist for acquisition settings.");

                        deviceSettings.Settings = settings;
                    }
            }

            return new BaseResponse();
        }
    }
}
