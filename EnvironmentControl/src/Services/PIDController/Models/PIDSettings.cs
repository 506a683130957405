/*
 * Holds one gas's PID tuning, loaded from JSON. JsonRequired on every property makes loading fail
 * if any value is absent. PIDController copies the flow and gain values and the delay at
 * initialization, and reads the thresholds on each pass.
 */
using Newtonsoft.Json;
using SoftwareCommon.Models.Settings;

namespace EnvironmentControl.Services.PIDController.Models
{
    public class PIDSettings : ISettings
    {
        [JsonRequired]
        public double FlowFull { get; set; }

        [JsonRequired]
        public double Kp { get; set; }

        [JsonRequired]
        public double Ki { get; set; }

        [JsonRequired]
        public double Kd { get; set; }

        [JsonRequired]
        public double IntegrationThresholdMin { get; set; }

        [JsonRequired]
        public double IntegrationThresholdMax { get; set; }

        [JsonRequired]
        public double IntegrationDependentGasErrorThreshold { get; set; }

        /// <summary>
        /// PIDController counts this down by UpdateInterval per pass, so it is measured in seconds.
        /// </summary>
        [JsonRequired]
        public int IntegrationDelay { get; set; }
    }
}
