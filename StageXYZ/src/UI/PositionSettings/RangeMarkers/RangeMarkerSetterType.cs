/*
 * Setter kinds for stack and grid range markers; each member needs a case in
 * RangeMarkerSetterTypeToIconConverter, which throws otherwise.
 */
namespace StageXYZ.UI.PositionSettings.RangeMarkers
{
    public enum RangeMarkerSetterType
    {
        StackInvalid,
        StackEdge,
        StackTop,
        StackCenterSetTop,
        StackCenterSetBottom,
        StackBottom,
        GridInvalid,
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
