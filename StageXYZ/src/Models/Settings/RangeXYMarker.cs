/*
 * Immutable XY range marker: a marker type plus three coordinates, of which only the third (Z)
 * must be present. The get-only properties are set only in the constructor, so its checks hold for
 * every instance.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.ObjectModel;

namespace StageXYZ.Models.Settings
{
    public class RangeXYMarker
    {
        public RangeXYMarker(RangeXYMarkerType type, ReadOnlyCollection<double?> coordinates)
        {
            if (coordinates == null)
            {
                throw new ArgumentNullException(nameof(coordinates), "The coordinates cannot be null.");
            }
            // Exactly three entries are required; the first two may be null, e.g. (null, 5.0, 1.2)
            // is accepted while (1.0, 2.0) throws.
            if (coordinates.Count != 3)
            {
                throw new ArgumentException("The coordinates must contain exactly 3 values.", nameof(coordinates));
            }
            if (!coordinates[2].HasValue)
            {
                throw new ArgumentException("The Z coordinate cannot be null.", nameof(coordinates));
            }

            Type = type;
            Coordinates = coordinates;
        }

        /// <summary>
        /// Serialized as the member name, so renaming an enum member changes the stored JSON.
        /// </summary>
        [JsonRequired]
        [JsonConverter(typeof(StringEnumConverter))]
        public RangeXYMarkerType Type { get; }
        [JsonRequired]
        public ReadOnlyCollection<double?> Coordinates { get; }

        public enum RangeXYMarkerType
        {
            MinX,
            MinXMinY,
            MinXMaxY,
            MaxX,
            MaxXMinY,
            MaxXMaxY,
            MinY,
            MaxY
        }
    }
}
