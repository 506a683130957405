/*
 * Immutable bundle of the values that describe one acquisition step of an experiment: frame count,
 * position, time point, tile, channel and camera sequences, views, output directory and timing.
 * The constructor stores each argument unchanged and then derives two counts from the collections
 * it was given. Getters only exist, so the values a caller passes in cannot be replaced after
 * construction.
 */
using ImageIO.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Camera.Models
{
    /// <summary>
    /// An immutable class that represents the parameters for one experiment.
    /// </summary>
    public class AcquisitionParameters
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="AcquisitionParameters"/> class.
        /// </summary>
        public AcquisitionParameters(int frameCount, string position, string settings, int timePoint,
            Tuple<int, int> tileId, Tuple<int, int> tileCount, ReadOnlyCollection<string> channelNames,
            ReadOnlyCollection<ImageColor> channelColors, ReadOnlyCollection<ReadOnlyCollection<int>> channelSequence,
            ReadOnlyCollection<ReadOnlyCollection<int>> cameraSequence, bool view1, bool view2, string experimentDirectoryName,
            double timeDelta, double? timeInterval, Tuple<double, double, double> coordinates, double? voxelSizeZ)
        {
            FrameCount = frameCount;
            Position = position;
            Settings = settings;
            TimePoint = timePoint;
            TileId = tileId;
            TileCount = tileCount;
            ChannelNames = channelNames;
            ChannelColors = channelColors;
            ChannelSequence = channelSequence;
            CameraSequence = cameraSequence;
            View1 = view1;
            View2 = view2;
            ExperimentDirectoryName = experimentDirectoryName;
            TimeDelta = timeDelta;
            TimeInterval = timeInterval;
            Coordinates = coordinates;
            VoxelSizeZ = voxelSizeZ;

            // Channel count comes from the channel names alone, so ChannelColors and
            // ChannelSequence are not checked against it; a null channelNames throws here.
            ChannelCount = channelNames.Count;
            // Camera indices are zero-based, so the count is the highest index used in any group
            // plus one; e.g. groups {0} and {1, 2} give max(1, 3) = 3. An empty outer collection
            // or an empty group makes Max throw InvalidOperationException, so every group needs at
            // least one camera index.
            CameraCount = cameraSequence.Max(g => g.Max(c => c + 1));
        }

        #endregion

        #region Public Properties

        public int FrameCount { get; }

        public string Position { get; }

        public string Settings { get; }

        public int TimePoint { get; }

        public Tuple<int, int> TileId { get; }

        public Tuple<int, int> TileCount { get; }

        public ReadOnlyCollection<string> ChannelNames { get; }

        public ReadOnlyCollection<ImageColor> ChannelColors { get; }

        public ReadOnlyCollection<ReadOnlyCollection<int>> ChannelSequence { get; }

        public ReadOnlyCollection<ReadOnlyCollection<int>> CameraSequence { get; }

        public int ChannelCount { get; }

        public int CameraCount { get; }

        public bool View1 { get; }

        public bool View2 { get; }

        public string ExperimentDirectoryName { get; }

        public double TimeDelta { get; }

        public double? TimeInterval { get; }

        public Tuple<double, double, double> Coordinates { get; }

        public double? VoxelSizeZ { get; }

        #endregion
    }
}
