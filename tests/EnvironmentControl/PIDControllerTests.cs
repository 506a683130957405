using System.IO;
using Newtonsoft.Json.Linq;
using SoftwareCommon.Utilities;
using Xunit;

namespace MicroscopeTests
{
    /// <summary>
    /// A PID pass drives its valve: the CO2 controller (negative gains) the CO2 valve, the O2 controller the N2
    /// valve.
    /// </summary>
    public class PIDControllerPassTests
    {
        [Fact]
        public void PassDrivesTheValvesWithTheErrorWithinFullFlow()
        {
            using (var rig = new EnvironmentRig(co2Reading: 415, o2Reading: 20.92))
            {
                rig.Start();
                var environment = rig.Environment;
                EnvironmentRig.WaitFor(() => environment.ConcentrationCO2 != null && environment.ConcentrationO2 != null);

                // CO2 4.15 % below 5.0 % opens the CO2 valve, O2 20.92 % above 20.0 % opens the N2 valve:
                // 8.5 of 20 ml/min and 46 of 200 ml/min.
                Control(rig, 5.0, 20.0);
                EnvironmentRig.WaitFor(() => rig.ValveBlock.FlowCO2 == 4250 && rig.ValveBlock.FlowN2 == 2300);
                Assert.Equal(8.5, rig.CO2PID.FlowAbsolute.Value, 6);
                Assert.Equal(46.0, rig.O2PID.FlowAbsolute.Value, 6);

                // CO2 above its target closes the valve rather than going negative; O2 far above its target
                // opens the N2 valve fully, not beyond.
                rig.CO2PID.Stop();
                rig.O2PID.Stop();
                Control(rig, 4.0, 10.0);
                EnvironmentRig.WaitFor(() => rig.ValveBlock.FlowCO2 == 0 && rig.ValveBlock.FlowN2 == 10000);
                Assert.True(rig.CO2PID.ControlValue < 0);
                Assert.Equal(0.0, rig.CO2PID.FlowAbsolute.Value);
                Assert.True(rig.O2PID.ControlValue > rig.O2PID.FlowFull);
                Assert.Equal(rig.O2PID.FlowFull, rig.O2PID.FlowAbsolute.Value);

                // Stopping the application closes both valves.
                rig.Stop();
                EnvironmentRig.WaitFor(() => rig.ValveBlock.FlowCO2 == 0 && rig.ValveBlock.FlowN2 == 0);
            }
        }

        private static void Control(EnvironmentRig rig, double setCO2, double setO2)
        {
            var gasSettings = rig.Environment.GasSettings;
            gasSettings.SetCO2 = setCO2;
            gasSettings.SetO2 = setO2;
            gasSettings.ControlCO2 = true;
            gasSettings.ControlO2 = true;
            rig.CO2PID.Start();
            rig.O2PID.Start();
        }
    }

    /// <summary>
    /// Learned error integrals are saved at stop and loaded at the next start, per gas-settings key.
    /// </summary>
    public class PIDControllerLearnedIntegralTests
    {
        [Fact]
        public void LearnedIntegralsAreSavedAndLoadedByKey()
        {
            using (var rig = new EnvironmentRig(co2Reading: 415))
            {
                // No integration delay: the first pass integrates E * 10 s = (4.15 - 5.0) * 10.
                rig.SetSetting("PID_SettingsCO2.json", "IntegrationDelay", 0);
                rig.Start();
                EnvironmentRig.WaitFor(() => rig.Environment.ConcentrationCO2 != null);
                Assert.Equal("CO2_5.0", rig.Environment.GasSettings.GenerateKey());
                rig.CO2PID.Start();
                EnvironmentRig.WaitFor(() => rig.CO2PID.ControlValue != null);
                Assert.Equal(-8.5, rig.CO2PID.EIntegral.Value, 6);
                rig.Stop();

                var saved = Json.LoadFromJsonFile<JObject>(Path.Combine(rig.SettingsDirectory, "PID_EIntegralsCO2.json"));
                Assert.Equal(-8.5, (double)saved["EIntegrals"]["CO2_5.0"], 6);

                // The next start goes on from the learned value of the same key...
                rig.Start();
                EnvironmentRig.WaitFor(() => rig.Environment.ConcentrationCO2 != null);
                rig.CO2PID.Start();
                EnvironmentRig.WaitFor(() => rig.CO2PID.ControlValue != null);
                Assert.Equal(-17.0, rig.CO2PID.EIntegral.Value, 6);

                // ...and another key starts from zero.
                rig.CO2PID.Stop();
                rig.Environment.GasSettings.SetCO2 = 6.0;
                rig.CO2PID.Start();
                EnvironmentRig.WaitFor(() => rig.CO2PID.ControlValue != null);
                Assert.Equal(-18.5, rig.CO2PID.EIntegral.Value, 6);
            }
        }
    }
}
