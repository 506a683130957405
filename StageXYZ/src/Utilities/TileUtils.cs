/*
 * Computes how many tiles cover a rectangular area for a given minimum overlap percent, and the
 * overlap percent that a given tile count actually yields. Both methods add one tile size to each
 * range before computing.
 */
using System;

namespace StageXYZ.Utilities
{
    public static class TileUtils
    {
        #region StaticFields

        private const double TileGridMinRange = 50;

        #endregion

        #region Methods

        /// <summary>
        /// Example: rangeX 1000, tileWidth 200 and overlap 10 give dX 20 and rangeXMod 1200, so
        /// ceil(1180 / 180) = ceil(6.56) = 7 tiles.
        /// </summary>
        public static Tuple<int, int> GetTileCount(double rangeX, double rangeY, double tileWidth, double tileHeight, double minTileOverlap)
        {
            //Minimum overlay in microns
            double dX = (tileWidth * minTileOverlap) / 100;
            double dY = (tileHeight * minTileOverlap) / 100;

            //Compute range: we force at least one tile
            double rangeXMod = rangeX + tileWidth;
            double rangeYMod = rangeY + tileHeight;
            // This holds exactly when rangeX is below 50; the range then becomes one tile and the
            // formula gives ceil(1) = 1.
            if (rangeXMod - TileGridMinRange < tileWidth)
                rangeXMod = tileWidth;
            if (rangeYMod - TileGridMinRange < tileHeight)
                rangeYMod = tileHeight;

            //Compute tiling
            int nTilesX = (int)Math.Ceiling((rangeXMod - dX) / (tileWidth - dX));
            int nTilesY = (int)Math.Ceiling((rangeYMod - dY) / (tileHeight - dY));

            //Return
            return Tuple.Create(nTilesX, nTilesY);
        }

        /// <summary>
        /// Spreads the tiles' surplus length over the gaps between them: 7 tiles of 200 over 1000
        /// give (1400 - 1200) / 6 = 33.3, which is 16.7%; a single tile gives 0.
        /// </summary>
        public static Tuple<double, double> GetTileOverlap(double rangeX, double rangeY, double tileWidth, double tileHeight, int tileCountX, int tileCountY)
        {
            //Compute range: we force at least one tile
            double rangeXMod = rangeX + tileWidth;
            double rangeYMod = rangeY + tileHeight;

            //Compute overlap
            double overlapWidth = (tileCountX * tileWidth) - rangeXMod;
            double overlapHeight = (tileCountY * tileHeight) - rangeYMod;
            double overlapX = 0;
            if(tileCountX > 1)
            {
                overlapX = (overlapWidth) / (tileCountX - 1);
            }
            double overlapY = 0;
            if (tileCountY > 1)
            {
                overlapY = (overlapHeight) / (tileCountY - 1);
            }

            //Return
            return Tuple.Create((overlapX / tileWidth) * 100, (overlapY / tileHeight) * 100);
        }

        #endregion
    }
}
