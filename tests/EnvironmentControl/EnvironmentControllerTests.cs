using System.Globalization;
using System.Linq;
using System.Threading;
using EnvironmentControl.Services.PIDController;
using Xunit;

namespace MicroscopeTests
{
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class EnvironmentCultureCollection
    {
        public const string Name = "Environment culture";
    }

    /// <summary>
    /// Readings of the two gas sensors through the EnvironmentController. Runs alone, because it sets the
    /// culture that new threads get.
    /// </summary>
    [Collection(EnvironmentCultureCollection.Name)]
    public class EnvironmentReadingsTests
    {
        [Fact]
        public void ReadingsArriveScaledByTheirFactorsAndAveraged()
        {
            // The driver threads do not get App's en-US culture: under a comma-decimal culture a
            // reading of "209.2" must still be 209.2.
            var culture = CultureInfo.DefaultThreadCurrentCulture;
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            try
            {
                using (var rig = new EnvironmentRig(415, 209.2))
                {
                    rig.SetSetting("ApplicationSettings.json", "FactorO2", 10);
                    rig.O2Sensor.ReplyFormat = "% {0:000.0}";
                    rig.Start();
                    var environment = rig.Environment;

                    EnvironmentRig.WaitFor(() => environment.ConcentrationCO2 != null && environment.ConcentrationO2 != null);
                    Assert.Equal(4.15, environment.ConcentrationCO2.Value, 6);
                    Assert.Equal(20.92, environment.ConcentrationO2.Value, 6);
                    Assert.True(environment.IsLidClosed);

                    // A new reading moves the average, not the value, at once.
                    rig.CO2Sensor.Reading = 615;
                    rig.O2Sensor.Reading = 219.2;
                    EnvironmentRig.WaitFor(() => environment.ConcentrationCO2 > 4.1501 && environment.ConcentrationO2 > 20.9201);
                    Assert.InRange(environment.ConcentrationCO2.Value, 4.1501, 6.1499);
                    Assert.InRange(environment.ConcentrationO2.Value, 20.9201, 21.9199);
                }
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = culture;
            }
        }
    }

    /// <summary>
    /// The CO2 sensor's calibration through the EnvironmentController.
    /// </summary>
    public class EnvironmentCalibrationTests
    {
        [Fact]
        public void CalibrationIsSentInFreshAir()
        {
            using (var rig = new EnvironmentRig(co2Reading: 4))
            {
                rig.Start();
                EnvironmentRig.WaitFor(() => rig.Environment.ConcentrationCO2 != null);

                Assert.Null(rig.Environment.CalibrateCO2Sensor());
                EnvironmentRig.WaitFor(() => rig.CO2Sensor.Calibrations == 1);
            }
        }

        [Fact]
        public void CalibrationIsRefusedAboveItsLimit()
        {
            using (var rig = new EnvironmentRig(co2Reading: 415))
            {
                rig.Start();
                EnvironmentRig.WaitFor(() => rig.Environment.ConcentrationCO2 != null);

                Assert.NotNull(rig.Environment.CalibrateCO2Sensor());
                Assert.DoesNotContain("G", rig.CO2Sensor.Requests);
            }
        }
    }

    /// <summary>
    /// A sensor whose reply does not match its regular expression.
    /// </summary>
    public class EnvironmentUnmatchedReplyTests
    {
        [Fact]
        public void UnmatchedReplyGivesNoReadingAndThePIDControllerWaitsForIt()
        {
            using (var rig = new EnvironmentRig())
            {
                rig.CO2Sensor.ReplyFormat = "Z ERR";
                rig.Start();
                var environment = rig.Environment;
                EnvironmentRig.WaitFor(() => environment.ConcentrationO2 != null && rig.CO2Sensor.Requests.Count(r => r == "Z") >= 3);
                Assert.True(environment.CanSetCO2);
                Assert.Null(environment.ConcentrationCO2);

                // Without a reading the CO2 controller skips its first pass, leaves the valve and keeps running.
                rig.CO2PID.Start();
                Thread.Sleep(500);
                Assert.True(rig.CO2PID.Running);
                Assert.DoesNotContain(rig.ValveBlock.Requests, r => r.StartsWith("CO2 "));

                rig.CO2Sensor.ReplyFormat = "Z {0:00000}";
                EnvironmentRig.WaitFor(() => environment.ConcentrationCO2 != null);
                Assert.Equal(4.15, environment.ConcentrationCO2.Value, 6);
                // Its next pass, one update interval later, commands the valve again.
                EnvironmentRig.WaitFor(() => rig.ValveBlock.Requests.Any(r => r.StartsWith("CO2 ")),
                                       (PIDController.UpdateInterval + 2) * 1000);
            }
        }
    }
}
