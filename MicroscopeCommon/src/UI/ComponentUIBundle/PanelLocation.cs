/*
 * Names the tabs, tab halves and one section where a component panel can be placed.
 */
namespace MicroscopeCommon.UI.ComponentUIBundle
{
    public enum PanelLocation
    {
        IlluminationModuleTabLeft,
        IlluminationModuleTabRight,
        PhotomanipulationTab,
        IlluminationFilterWheelTab,
        EmissionFilterWheelTabLeft,
        EmissionFilterWheelTabRight,
        AcquisitionControllerTab,
        StageXYZTab,
        TimeLapseControllerSection
    }
}
