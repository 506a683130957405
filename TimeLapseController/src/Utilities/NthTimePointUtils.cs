/*
 * Converts the "acquire every Nth time point" setting between integers and display labels, where 0
 * means never. The static constructor builds Labels in the same order as Values, so index i of one
 * matches index i of the other, and both conversion methods depend on that alignment. Time points
 * are counted from 1.
 */
using System.Collections.Immutable;
using System.Linq;

namespace TimeLapseController.Utilities;

public static class NthTimePointUtils
{
    public static readonly IImmutableList<int> Values = ImmutableList.Create(1, 2, 3, 4, 6, 8, 10, 12, 18, 24,
        0);

    public static readonly IImmutableList<string> Labels;

    static NthTimePointUtils()
    {
        var builder = ImmutableArray.CreateBuilder<string>(Values.Count);
        foreach (var nthTimePoint in Values)
        {
            switch (nthTimePoint)
            {
                case 0:
                    builder.Add("Never");
                    break;
                case 1:
                    builder.Add("Time point");
                    break;
                case 2:
                    builder.Add("2nd time point");
                    break;
                case 3:
                    builder.Add("3rd time point");
                    break;
                default:
                    // Covers every value other than 0 to 3 in Values, for example "4th time point"
                    // and "18th time point".
                    builder.Add($"{nthTimePoint}th time point");
                    break;
            }
        }
        Labels = builder.ToImmutable();
    }

    public static string NthTimePointToLabel(int nthTimePoint)
    {
        if (Values.Contains(nthTimePoint))
            return Labels[Values.IndexOf(nthTimePoint)];
        // Values missing from the list, such as 5, throw instead of producing a generated label.
        throw new ArgumentException("Unsupported AcquireNthTimePoint value.", nameof(nthTimePoint));
    }

    public static int NthTimePointToInt(string nthTimePoint)
    {
        if (Labels.Contains(nthTimePoint))
            return Values[Labels.IndexOf(nthTimePoint)];
        throw new ArgumentException("Unsupported AcquireNthTimePoint value.", nameof(nthTimePoint));
    }

    public static bool IsTimePointActive(int timePoint, int nthTimePoint)
    {
        if (nthTimePoint == 0)
            return false;

        // Example: with nthTimePoint 3, time points 1, 4 and 7 are active, while point 5 gives 4 %
        // 3 = 1 and is not. With nthTimePoint 1, every time point is active.
        return (timePoint - 1) % nthTimePoint == 0;
    }
}
