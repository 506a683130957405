/*
 * Enumerates three panel locations, one for illumination and two for emission.
 */
namespace FilterWheel.Models;

public enum FilterWheelPanelLocation
{
    Illumination,
    Emission1,
    Emission2
}
