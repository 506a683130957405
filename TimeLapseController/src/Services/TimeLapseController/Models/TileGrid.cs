/*
 * Describes a grid of tiles by its size, the list of tile ids, and each tile's offset from the
 * grid centre, which is looked up by id.
 */
namespace TimeLapseController.Services.TimeLapseController.Models;

using SoftwareCommon.Models.Math;
using System.Collections.Immutable;

internal class TileGrid
{
    private readonly IImmutableDictionary<Vector2I, Vector2D> _tileOffsets;

    public TileGrid(int tileCountX, int tileCountY, IImmutableList<Vector2I> tiles, IImmutableDictionary<Vector2I, Vector2D> tileOffsets)
    {
        // The (x, y) tuple is converted to a Vector2I.
        this.TileCount    = (tileCountX, tileCountY);
        this.Tiles        = tiles;
        this._tileOffsets = tileOffsets;
    }

    public Vector2I           TileCount { get; }
    public IImmutableList<Vector2I> Tiles     { get; }

    /// <summary>
    /// Uses the dictionary indexer, so tileId must be a key of the offsets given to the
    /// constructor.
    /// </summary>
    public Vector2D GetOffsetFromCenter(Vector2I tileId) => this._tileOffsets[tileId];
}
