/*
 * Names the two region shapes a user can pick: Point and Line.
 */
namespace Photomanipulation.Models
{
    public enum RegionType
    {
        Point,
        Line
    }
}
