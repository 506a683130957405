/*
 * Names the calibration actions: one for the CO2 sensor, three flow settings each for CO2 and N2,
 * and stopping the flow.
 */
namespace EnvironmentControl.UI
{
	public enum CalibrateActions
	{
		CO2Sensor,
		SetCO2Flow100,
		SetCO2Flow10,
		SetCO2Flow1,
		SetN2Flow100,
		SetN2Flow10,
		SetN2Flow1,
		StopFlow
	}
}
