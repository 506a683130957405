namespace SoftwareCommon.Models.Math
{
    /// <summary>
    /// An integer 2D vector with value equality, e.g. a tile index.
    /// </summary>
    public readonly record struct Vector2I(int X, int Y)
    {
        public static implicit operator Vector2I((int X, int Y) tuple) => new Vector2I(tuple.X, tuple.Y);
    }

    /// <summary>
    /// A 2D vector of doubles with value equality, e.g. a tile offset.
    /// </summary>
    public readonly record struct Vector2D(double X, double Y)
    {
        public static implicit operator Vector2D((double X, double Y) tuple) => new Vector2D(tuple.X, tuple.Y);
    }
}
