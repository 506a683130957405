/*
 * Stack and grid marker kinds; each member needs a case in RangeMarkerTypeToIconConverter, which
 * throws otherwise.
 */
namespace StageXYZ.UI.PositionSettings.RangeMarkers
{
    public enum RangeMarkerType
    {
        StackEdge,
        StackTop,
        StackBottom,

        GridEdge,
        GridLeft,
        GridTopLeft,
        GridTop,
        GridTopRight,
        GridRight,
        GridBottomRight,
        GridBottom,
        GridBottomLeft
    }
}
