/*
 * Edits the XY scan range of a stage position by collecting markers captured at stage positions,
 * then deriving the range extent, its center and a tile layout from them. Every change to the
 * marker collection runs one handler. It recomputes the extent, reclassifies each marker as an
 * edge or corner, picks the kind of marker the current stage position would set, refreshes display
 * text and tile counts, and revalidates. Update polls the device's modified version to refresh the
 * stage position and camera frame parameters. The center editor must be assigned before markers
 * are added, because recomputing the extent writes the center back to it. Saving stores markers
 * relative to that center, and loading rebuilds absolute positions from the center and the saved
 * range.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using StageXYZ.Models.Settings;
using StageXYZ.Services.Devices;
using StageXYZ.UI.PositionSettings.RangeMarkers;
using StageXYZ.Utilities;
using SoftwareCommon.UI.Core;
using MMath = System.Math;

namespace StageXYZ.UI.PositionSettings
{
    /// <summary>
    /// Edits a PositionUserSettings model through the base class, which calls LoadModelToEdition
    /// and SaveToModel to move data between the model and the marker collection.
    /// </summary>
    public class RangeXYEditorViewModel : BaseEditionViewModel<PositionUserSettings>
    {
        #region Constants

        /// <summary>
        /// For each kind of marker being set, the existing marker types it replaces. A corner
        /// replaces the same corner and the two edges that meet there, and an edge replaces only
        /// the same edge. GridEdge has no entry, so setting the first marker removes nothing.
        /// </summary>
        private static readonly Dictionary<RangeMarkerSetterType, List<RangeMarkerType>> MarkersToRemoveAtSet = new Dictionary<RangeMarkerSetterType, List<RangeMarkerType>>
        {
            {RangeMarkerSetterType.GridLeft, new List<RangeMarkerType> {RangeMarkerType.GridLeft}},
            {RangeMarkerSetterType.GridRight, new List<RangeMarkerType> {RangeMarkerType.GridRight}},
            {RangeMarkerSetterType.GridTop, new List<RangeMarkerType> {RangeMarkerType.GridTop}},
            {RangeMarkerSetterType.GridBottom, new List<RangeMarkerType> {RangeMarkerType.GridBottom}},
            {RangeMarkerSetterType.GridTopLeft, new List<RangeMarkerType> {RangeMarkerType.GridTopLeft, RangeMarkerType.GridLeft, RangeMarkerType.GridTop}},
            {RangeMarkerSetterType.GridBottomLeft, new List<RangeMarkerType> {RangeMarkerType.GridBottomLeft, RangeMarkerType.GridLeft, RangeMarkerType.GridBottom}},
            {RangeMarkerSetterType.GridTopRight, new List<RangeMarkerType> {RangeMarkerType.GridTopRight, RangeMarkerType.GridRight, RangeMarkerType.GridTop}},
            {RangeMarkerSetterType.GridBottomRight, new List<RangeMarkerType> {RangeMarkerType.GridBottomRight, RangeMarkerType.GridRight, RangeMarkerType.GridBottom}}
        };

        /// <summary>
        /// Maps grid sides to stored extreme types. Left is the largest X and top the smallest Y,
        /// matching how UpdateRangeXYMarkersType classifies markers. SaveToModel indexes this map
        /// directly, so every marker must carry one of these eight types when saved.
        /// </summary>
        private static readonly Dictionary<RangeMarkerType, RangeXYMarker.RangeXYMarkerType> MarkerTypeToRangeXYMarkerType = new Dictionary<RangeMarkerType, RangeXYMarker.RangeXYMarkerType>
        {
            {RangeMarkerType.GridLeft, RangeXYMarker.RangeXYMarkerType.MaxX},
            {RangeMarkerType.GridTopLeft, RangeXYMarker.RangeXYMarkerType.MaxXMinY},
            {RangeMarkerType.GridTop, RangeXYMarker.RangeXYMarkerType.MinY},
            {RangeMarkerType.GridTopRight, RangeXYMarker.RangeXYMarkerType.MinXMinY},
            {RangeMarkerType.GridRight, RangeXYMarker.RangeXYMarkerType.MinX},
            {RangeMarkerType.GridBottomRight, RangeXYMarker.RangeXYMarkerType.MinXMaxY},
            {RangeMarkerType.GridBottom, RangeXYMarker.RangeXYMarkerType.MaxY},
            {RangeMarkerType.GridBottomLeft, RangeXYMarker.RangeXYMarkerType.MaxXMaxY}
        };

        /// <summary>
        /// Used by ClearRedundantMarkers: once two opposite corners exist they define the whole
        /// rectangle, so every other marker is dropped.
        /// </summary>
        private static readonly Dictionary<RangeMarkerType, RangeMarkerType> OppositeCorners = new Dictionary<RangeMarkerType, RangeMarkerType>
        {
            {RangeMarkerType.GridTopLeft, RangeMarkerType.GridBottomRight},
            {RangeMarkerType.GridTopRight, RangeMarkerType.GridBottomLeft},
            {RangeMarkerType.GridBottomLeft, RangeMarkerType.GridTopRight},
            {RangeMarkerType.GridBottomRight, RangeMarkerType.GridTopLeft}
        };

        /// <summary>
        /// Used by ClearRedundantMarkers: an edge marker on either side that meets at a corner is
        /// dropped when that corner marker exists.
        /// </summary>
        private static readonly Dictionary<RangeMarkerType, List<RangeMarkerType>> CornerToSingleEdge = new Dictionary<RangeMarkerType, List<RangeMarkerType>>
        {
            {RangeMarkerType.GridTopLeft, new List<RangeMarkerType> {RangeMarkerType.GridLeft, RangeMarkerType.GridTop}},
            {RangeMarkerType.GridTopRight, new List<RangeMarkerType> {RangeMarkerType.GridRight, RangeMarkerType.GridTop}},
            {RangeMarkerType.GridBottomLeft, new List<RangeMarkerType> {RangeMarkerType.GridLeft, RangeMarkerType.GridBottom}},
            {RangeMarkerType.GridBottomRight, new List<RangeMarkerType> {RangeMarkerType.GridRight, RangeMarkerType.GridBottom}}
        };

        /// <summary>
        /// Shown when there is no range, with no markers at all.
        /// </summary>
        private const string NotMeasuredText = "Not measured";
        /// <summary>
        /// Shown when exactly one marker exists, since a range needs two.
        /// </summary>
        private const string MeasuringText = "1 marker left...";

        private const string RangeUnit = "µm";

        /// <summary>
        /// Distance in stage units on each of X and Y. Position changes at or below it are ignored,
        /// and marking closer than it to an existing marker is refused.
        /// </summary>
        private const double MinXYDistance = 1;

        #endregion

        private readonly StageXYZDevice _stageXYZDevice;

        public RangeXYEditorViewModel(PositionUserSettings model, StageXYZDevice stageXYZDevice)
            : base(model)
        {
            // -1 makes the first Update read device state, unless the device version is itself -1.
            _stageXYZDeviceModifiedVersion = -1;
            RangeXYMarkersEdit = new ObservableCollection<RangeMarkerViewModel>();

            _stageXYZDevice = stageXYZDevice;

            MoveToMarkerCommand = new ViewModelCommand(MoveToMarker);
            RemoveMarkerCommand = new ViewModelCommand(RemoveMarker);
            ClearMarkersCommand = new ViewModelCommand(ClearMarkers);
            MarkRangeXYCommand = new ViewModelCommand(MarkRangeXY);

            // Registers ValidateRangeXYMarkersEdit as the validator for the marker collection and
            // associates it with SaveCommand.
            RegisterProperty(nameof(RangeXYMarkersEdit), ValidateRangeXYMarkersEdit, new List<ViewModelCommand> {SaveCommand});

            // All recomputation is driven from collection changes, so adding, removing or clearing
            // markers anywhere updates the extent, types, text and tiles.
            RangeXYMarkersEdit.CollectionChanged += RangeXYMarkersEditOnCollectionChanged;
        }

        #region Properties

        public ObservableCollection<RangeMarkerViewModel> RangeXYMarkersEdit { get; }

        public CenterXYZEditorViewModel CenterXYZEditor
        {
            get => _centerXYZEditor;

            set
            {
                // The editor can be assigned only once, so the PropertyChanged subscription below
                // is never duplicated.
                if (_centerXYZEditor != null)
                    throw new InvalidOperationException("The center XYZ editor is already set.");

                _centerXYZEditor = value;
                _centerXYZEditor.PropertyChanged += CenterXYZEditorOnPropertyChanged;
            }
        }
        private CenterXYZEditorViewModel _centerXYZEditor;

        /// <summary>
        /// The kind of marker MarkRangeXY would add at the current stage position. GridInvalid
        /// means marking is not allowed there.
        /// </summary>
        public RangeMarkerSetterType CurrentRangeXYMarkerType
        {
            get => _currentRangeXYMarkerType;

            set
            {
                if (_currentRangeXYMarkerType == value)
                    return;

                SetProperty(nameof(CurrentRangeXYMarkerType), ref _currentRangeXYMarkerType, value);

                OnPropertyChanged(nameof(CanMarkRangeXY));
            }
        }
        private RangeMarkerSetterType _currentRangeXYMarkerType;

        public bool CanMarkRangeXY => CurrentRangeXYMarkerType != RangeMarkerSetterType.GridInvalid;

        /// <summary>
        /// Range stored in the model, refreshed in OnModelChanged. A sequence-equal value is
        /// skipped to avoid a change notification.
        /// </summary>
        public ReadOnlyCollection<double> RangeXY
        {
            get => _rangeXY;

            private set
            {
                if (value != null && _rangeXY != null && _rangeXY.SequenceEqual(value)) return;
                SetProperty(nameof(RangeXY), ref _rangeXY, value);
            }
        }
        private ReadOnlyCollection<double> _rangeXY;

        /// <summary>
        /// Extent of the markers as {X size, Y size}, or null with fewer than two markers. A new
        /// value also refreshes both display strings and the tile layout.
        /// </summary>
        public ReadOnlyCollection<double> RangeXYEdit
        {
            get => _rangeXYEdit;

            private set
            {
                if (value != null && _rangeXYEdit != null && _rangeXYEdit.SequenceEqual(value)) return;
                SetProperty(nameof(RangeXYEdit), ref _rangeXYEdit, value);
                OnPropertyChanged(nameof(RangeXYEditDisplay));
                OnPropertyChanged(nameof(RangeXYEditDisplayApprox));
                UpdateTilesInfo();
            }
        }
        private ReadOnlyCollection<double> _rangeXYEdit;

        public string RangeXYEditDisplay
        {
            get
            {
                if (RangeXYEdit == null)
                    return RangeXYMarkersEdit.Count > 0 ? MeasuringText : NotMeasuredText;

                // Markers are stage positions, so one camera frame (AOI pixels times voxel size)
                // is added to show the whole imaged area. Example: extent {100, 50}, AOI 1000x500,
                // voxel 0.2 gives "300 x 150µm".
                var fullSizeFrameX = RangeXYEdit[0] + _cameraAOIWidth * _cameraVoxelXYSize;
                var fullSizeFrameY = RangeXYEdit[1] + _cameraAOIHeight * _cameraVoxelXYSize;
                return $"{fullSizeFrameX:0.###} x {fullSizeFrameY:0.###}{RangeUnit}";
            }
        }

        /// <summary>
        /// Same sizes as RangeXYEditDisplay, rounded to whole units.
        /// </summary>
        public string RangeXYEditDisplayApprox
        {
            get
            {
                if (RangeXYEdit == null)
                    return RangeXYMarkersEdit.Count > 0 ? MeasuringText : NotMeasuredText;

                var fullSizeFrameX = RangeXYEdit[0] + _cameraAOIWidth * _cameraVoxelXYSize;
                var fullSizeFrameY = RangeXYEdit[1] + _cameraAOIHeight * _cameraVoxelXYSize;
                return $"{fullSizeFrameX:0} x {fullSizeFrameY:0}{RangeUnit}";
            }
        }

        /// <summary>
        /// Tile counts come from UpdateTilesInfo, which is rerun whenever RangeXYEdit, the frame
        /// size or the minimum overlap changes.
        /// </summary>
        public string TileXYEditDisplay => RangeXYEdit == null ? "No tiling" : $"{_tileCount.Item1} x {_tileCount.Item2}";

        public string TileOverlapXYEditDisplay => RangeXYEdit == null ? null : $"{_tileOverlapXY.Item1:0.#} x {_tileOverlapXY.Item2:0.#}%";

        /// <summary>
        /// Set from the model's frozen state in OnModelPermissionChanged.
        /// </summary>
        public bool CanEditRangeXY
        {
            get => _canEditRangeXY;

            set
            {
                if (_canEditRangeXY == value)
                    return;

                SetProperty(nameof(CanEditRangeXY), ref _canEditRangeXY, value);
            }
        }
        private bool _canEditRangeXY;

        public ViewModelCommand MoveToMarkerCommand { get; }

        public ViewModelCommand RemoveMarkerCommand { get; }

        public ViewModelCommand ClearMarkersCommand { get; }

        public ViewModelCommand MarkRangeXYCommand { get; }

        #endregion

        #region Methods

        public override void Update()
        {
            base.Update();

            // Device state is reread only when its modified version changes, so repeated Update
            // calls between changes cost nothing.
            if (_stageXYZDeviceModifiedVersion != _stageXYZDevice.ModifiedVersion)
            {
                _stageXYZDeviceModifiedVersion = _stageXYZDevice.ModifiedVersion;

                // Stays null unless all three axes report a value, which makes the position
                // unknown rather than partially filled.
                Tuple<double, double, double> newStagePosition = null;

                if (_stageXYZDevice.CurrentPositionX.HasValue && _stageXYZDevice.CurrentPositionY.HasValue && _stageXYZDevice.CurrentPositionZ.HasValue)
                    newStagePosition = Tuple.Create(_stageXYZDevice.CurrentPositionX.Value, _stageXYZDevice.CurrentPositionY.Value, _stageXYZDevice.CurrentPositionZ.Value);

                if (_stagePosition?.Equals(newStagePosition) != true)
                {
                    double? deltaStagePositionX = null;
                    double? deltaStagePositionY = null;

                    // Deltas are computed only when both the old and new positions are known.
                    if (_stagePosition != null && newStagePosition != null)
                    {
                        deltaStagePositionX = MMath.Abs(_stagePosition.Item1 - newStagePosition.Item1);
                        deltaStagePositionY = MMath.Abs(_stagePosition.Item2 - newStagePosition.Item2);
                    }

                    // A null delta makes the lifted comparison false, so a position that appears
                    // or disappears is always accepted. Otherwise a move of at most MinXYDistance
                    // on both X and Y is ignored, and Z is not compared. Example: stored
                    // (10,10,0), new (10.5,10.8,5) is ignored; new (11.2,10,0) is accepted because
                    // dx is 1.2.
                    if (!(deltaStagePositionX <= MinXYDistance && deltaStagePositionY <= MinXYDistance))
                    {
                        _stagePosition = newStagePosition;
                        UpdateCurrentRangeXYMarkerType();
                    }
                }

                // Frame size feeds the display strings and the tile layout, so both are refreshed
                // when any camera parameter changes.
                if (_cameraAOIWidth != _stageXYZDevice.CameraAOIWidth ||
                    _cameraAOIHeight != _stageXYZDevice.CameraAOIHeight ||
                    _cameraVoxelXYSize != _stageXYZDevice.CameraVoxelXYSize)
                {
                    _cameraAOIWidth = _stageXYZDevice.CameraAOIWidth;
                    _cameraAOIHeight = _stageXYZDevice.CameraAOIHeight;
                    _cameraVoxelXYSize = _stageXYZDevice.CameraVoxelXYSize;

                    OnPropertyChanged(nameof(RangeXYEditDisplay));
                    OnPropertyChanged(nameof(RangeXYEditDisplayApprox));

                    UpdateTilesInfo();
                }

                if (_minTileOverlap != _stageXYZDevice.MinTileOverlap)
                {
                    _minTileOverlap = _stageXYZDevice.MinTileOverlap;
                    UpdateTilesInfo();
                }
            }
        }

        /// <summary>
        /// Classifies each marker by which extremes of the marker set it lies on. Left is the
        /// largest X, right the smallest X, top the smallest Y and bottom the largest Y.
        /// </summary>
        private void UpdateRangeXYMarkersType()
        {
            if (RangeXYMarkersEdit.Count == 0)
                return;

            // A single marker has no extremes to compare against, so it gets the generic GridEdge
            // type.
            if (RangeXYMarkersEdit.Count == 1)
            {
                RangeXYMarkersEdit[0].Type = RangeMarkerType.GridEdge;
                return;
            }

            var minX = RangeXYMarkersEdit.Min(m => m.X);
            var maxX = RangeXYMarkersEdit.Max(m => m.X);
            var minY = RangeXYMarkersEdit.Min(m => m.Y);
            var maxY = RangeXYMarkersEdit.Max(m => m.Y);

            // The epsilon comparison is effectively exact equality, so only markers with exactly
            // the extreme coordinate count.
            var leftMarkers = RangeXYMarkersEdit.Where(m => MMath.Abs(m.X - maxX) < double.Epsilon).ToList();
            var rightMarkers = RangeXYMarkersEdit.Where(m => MMath.Abs(m.X - minX) < double.Epsilon).ToList();
            var topMarkers = RangeXYMarkersEdit.Where(m => MMath.Abs(m.Y - minY) < double.Epsilon).ToList();
            var bottomMarkers = RangeXYMarkersEdit.Where(m => MMath.Abs(m.Y - maxY) < double.Epsilon).ToList();

            // Example: markers (0,0) and (10,5). (10,5) is both left and bottom, so it becomes
            // GridBottomLeft, and (0,0) becomes GridTopRight in the next loop. A marker on none of
            // the four extremes keeps the type it had before.
            foreach (var marker in leftMarkers)
            {
                if (topMarkers.Contains(marker))
                    marker.Type = RangeMarkerType.GridTopLeft;
                else if (bottomMarkers.Contains(marker))
                {
                    // When all markers share one X, a marker is both left and right. It is then
                    // left to the right loop, which gives it GridBottomRight.
                    if (!rightMarkers.Contains(marker))
                        marker.Type = RangeMarkerType.GridBottomLeft;
                }
                else
                    marker.Type = RangeMarkerType.GridLeft;
            }

            foreach (var marker in rightMarkers)
            {
                if (bottomMarkers.Contains(marker))
                    marker.Type = RangeMarkerType.GridBottomRight;
                else if (topMarkers.Contains(marker))
                {
                    // Likewise a marker that is left, right and top already got GridTopLeft in the
                    // left loop and keeps it.
                    if (!leftMarkers.Contains(marker))
                        marker.Type = RangeMarkerType.GridTopRight;
                }
                else
                    marker.Type = RangeMarkerType.GridRight;
            }

            // Edge-only types go to markers not already handled as left or right, so corners are
            // not overwritten.
            foreach (var marker in topMarkers)
            {
                if (!leftMarkers.Contains(marker) && !rightMarkers.Contains(marker))
                    marker.Type = RangeMarkerType.GridTop;
            }

            foreach (var marker in bottomMarkers)
            {
                if (!leftMarkers.Contains(marker) && !rightMarkers.Contains(marker))
                    marker.Type = RangeMarkerType.GridBottom;
            }
        }

        /// <summary>
        /// Decides from the stored stage position, not the live device reading, which kind of
        /// marker could be set next.
        /// </summary>
        private void UpdateCurrentRangeXYMarkerType()
        {
            var isValidPosition = _stagePosition != null;

            if (isValidPosition)
            {
                // Marking is refused within MinXYDistance on both X and Y of any existing marker,
                // so two markers never sit at nearly the same XY point.
                foreach (var marker in RangeXYMarkersEdit)
                {
                    var dx = MMath.Abs(_stagePosition.Item1 - marker.X);
                    var dy = MMath.Abs(_stagePosition.Item2 - marker.Y);

                    if (dx < MinXYDistance && dy < MinXYDistance)
                        isValidPosition = false;
                }
            }

            if (!isValidPosition)
            {
                CurrentRangeXYMarkerType = RangeMarkerSetterType.GridInvalid;
                return;
            }

            if (RangeXYMarkersEdit.Count == 0)
            {
                CurrentRangeXYMarkerType = RangeMarkerSetterType.GridEdge;
                return;
            }

            var minX = RangeXYMarkersEdit.Min(m => m.X);
            var maxX = RangeXYMarkersEdit.Max(m => m.X);
            var minY = RangeXYMarkersEdit.Min(m => m.Y);
            var maxY = RangeXYMarkersEdit.Max(m => m.Y);

            // The outside* flags include the boundary and the *Side flags require being strictly
            // beyond it. A corner therefore needs to be strictly beyond on one axis and at or
            // beyond on the other.
            var outsideRight = _stagePosition.Item1 >= maxX;
            var maxSideRight = _stagePosition.Item1 > maxX;
            var outsideLeft = _stagePosition.Item1 <= minX;
            var minSideLeft = _stagePosition.Item1 < minX;
            var outsideTop = _stagePosition.Item2 <= minY;
            var minSideTop = _stagePosition.Item2 < minY;
            var outsideBottom = _stagePosition.Item2 >= maxY;
            var maxSideBottom = _stagePosition.Item2 > maxY;

            // Corners are tested before edges, in this order. Example: one marker at (0,0) and
            // stage at (5,3). The first three tests fail, then X at or beyond maxX and Y strictly
            // beyond maxY give GridBottomLeft.
            if (outsideRight && minSideTop || maxSideRight && outsideTop)
            {
                CurrentRangeXYMarkerType = RangeMarkerSetterType.GridTopLeft;
                return;
            }

            if (outsideLeft && maxSideBottom || minSideLeft && outsideBottom)
            {
                CurrentRangeXYMarkerType = RangeMarkerSetterType.GridBottomRight;
                return;
            }

            if (outsideLeft && minSideTop || minSideLeft && outsideTop)
            {
                CurrentRangeXYMarkerType = RangeMarkerSetterType.GridTopRight;
                return;
            }

            if (outsideRight && maxSideBottom || maxSideRight && outsideBottom)
            {
                CurrentRangeXYMarkerType = RangeMarkerSetterType.GridBottomLeft;
                return;
            }

            // Only one axis is strictly beyond the bounds here, so an edge kind is chosen.
            if (maxSideRight)
            {
                CurrentRangeXYMarkerType = RangeMarkerSetterType.GridLeft;
                return;
            }

            if (minSideLeft)
            {
                CurrentRangeXYMarkerType = RangeMarkerSetterType.GridRight;
                return;
            }

            if (minSideTop)
            {
                CurrentRangeXYMarkerType = RangeMarkerSetterType.GridTop;
                return;
            }

            if (maxSideBottom)
            {
                CurrentRangeXYMarkerType = RangeMarkerSetterType.GridBottom;
                return;
            }

            // The position lies inside or on the current bounds, where no marker can extend the
            // range.
            CurrentRangeXYMarkerType = RangeMarkerSetterType.GridInvalid;
        }

        /// <summary>
        /// Recomputes the extent and pushes the bounding-box center into the center editor. With
        /// one marker the extent is null, but the center still moves to that marker.
        /// </summary>
        private void UpdateRangeXYEdit()
        {
            if (RangeXYMarkersEdit.Count == 0)
            {
                RangeXYEdit = null;
                return;
            }

            var minX = RangeXYMarkersEdit.Min(m => m.X);
            var maxX = RangeXYMarkersEdit.Max(m => m.X);
            var minY = RangeXYMarkersEdit.Min(m => m.Y);
            var maxY = RangeXYMarkersEdit.Max(m => m.Y);

            if (RangeXYMarkersEdit.Count >= 2)
                RangeXYEdit = new List<double> {maxX - minX, maxY - minY}.AsReadOnly();
            else
                RangeXYEdit = null;

            // The center is written as text with three decimals.
            var centerXEdit = (minX + maxX) / 2;
            var centerYEdit = (minY + maxY) / 2;
            CenterXYZEditor.PositionXEditText = $"{centerXEdit:0.###}";
            CenterXYZEditor.PositionYEditText = $"{centerYEdit:0.###}";
        }

        /// <summary>
        /// Translates every marker so that the midpoint of their bounding box matches the center
        /// editor. Example: markers at X 0 and 10 (center 5) with editor X 8 give dx 3, moving them
        /// to 3 and 13. Extents and relative types do not change, and editing marker coordinates
        /// does not raise CollectionChanged.
        /// </summary>
        private void UpdateRangeXYMarkersCoordinates()
        {
            if (RangeXYMarkersEdit.Count == 0)
                return;

            var minX = RangeXYMarkersEdit.Min(m => m.X);
            var maxX = RangeXYMarkersEdit.Max(m => m.X);
            var minY = RangeXYMarkersEdit.Min(m => m.Y);
            var maxY = RangeXYMarkersEdit.Max(m => m.Y);

            var rangeCenterX = (minX + maxX) / 2;
            var rangeCenterY = (minY + maxY) / 2;

            var dx = CenterXYZEditor.PositionXEdit - rangeCenterX;
            var dy = CenterXYZEditor.PositionYEdit - rangeCenterY;

            foreach (var marker in RangeXYMarkersEdit)
            {
                marker.X += dx;
                marker.Y += dy;
            }
        }

        /// <summary>
        /// The command parameter must be a RangeMarkerViewModel. Any other type, including null,
        /// throws.
        /// </summary>
        private void MoveToMarker(object rangeMarkerObject)
        {
            if (!(rangeMarkerObject is RangeMarkerViewModel rangeMarker))
                throw new ArgumentException("Unexpected type", nameof(rangeMarkerObject));

            _stageXYZDevice.BeginMoveTo(rangeMarker.X, rangeMarker.Y, rangeMarker.Z);
            _stageXYZDevice.StageAtPosition(Model.Name);
        }

        /// <summary>
        /// Without a range, tile info is cleared so the display falls back to "No tiling".
        /// </summary>
        private void UpdateTilesInfo()
        {
            if (RangeXYEdit == null)
            {
                _tileCount = null;
                _tileOverlapXY = null;
                OnPropertyChanged(nameof(TileXYEditDisplay));
                OnPropertyChanged(nameof(TileOverlapXYEditDisplay));
                return;
            }

            // Frame size in stage units is AOI pixel count times voxel size.
            var frameWidth = _cameraAOIWidth * _cameraVoxelXYSize;
            var frameHeight = _cameraAOIHeight * _cameraVoxelXYSize;

            // The overlap is derived from the chosen tile counts, so the count must be computed
            // first.
            _tileCount = TileUtils.GetTileCount(RangeXYEdit[0], RangeXYEdit[1], frameWidth, frameHeight, _minTileOverlap);
            _tileOverlapXY = TileUtils.GetTileOverlap(RangeXYEdit[0], RangeXYEdit[1], frameWidth, frameHeight, _tileCount.Item1, _tileCount.Item2);

            OnPropertyChanged(nameof(TileXYEditDisplay));
            OnPropertyChanged(nameof(TileOverlapXYEditDisplay));
        }

        /// <summary>
        /// Removing fires CollectionChanged, which recomputes everything. Redundant-marker cleanup
        /// is not rerun here.
        /// </summary>
        private void RemoveMarker(object rangeMarkerObject)
        {
            if (!(rangeMarkerObject is RangeMarkerViewModel rangeMarker))
                throw new ArgumentException("Unexpected type", nameof(rangeMarkerObject));

            if (RangeXYMarkersEdit.Contains(rangeMarker))
                RangeXYMarkersEdit.Remove(rangeMarker);
        }

        /// <summary>
        /// Clear raises a reset notification, which sets RangeXYEdit to null and the text back to
        /// "Not measured".
        /// </summary>
        private void ClearMarkers()
        {
            RangeXYMarkersEdit.Clear();
        }

        /// <summary>
        /// Adds a marker at the live stage position, replaces markers it supersedes, prunes
        /// redundant ones, then saves.
        /// </summary>
        private void MarkRangeXY()
        {
            // Recomputed first so the decision reflects current markers and the stored position.
            UpdateCurrentRangeXYMarkerType();

            if (CurrentRangeXYMarkerType == RangeMarkerSetterType.GridInvalid)
                return;

            // The marker uses a fresh device reading. Nothing is added if any axis is unknown.
            Tuple<double, double, double> currentStagePosition = null;

            if (_stageXYZDevice.CurrentPositionX.HasValue && _stageXYZDevice.CurrentPositionY.HasValue && _stageXYZDevice.CurrentPositionZ.HasValue)
                currentStagePosition = Tuple.Create(_stageXYZDevice.CurrentPositionX.Value, _stageXYZDevice.CurrentPositionY.Value, _stageXYZDevice.CurrentPositionZ.Value);

            if (currentStagePosition == null)
                return;

            var markerToAdd = new RangeMarkerViewModel(currentStagePosition.Item1, currentStagePosition.Item2, currentStagePosition.Item3);

            // Removal matches the types from the last classification. Each Remove reclassifies the
            // remaining markers.
            if (MarkersToRemoveAtSet.TryGetValue(CurrentRangeXYMarkerType, out var markerTypesToRemove))
            {
                var removeList = RangeXYMarkersEdit.Where(m => markerTypesToRemove.Contains(m.Type)).ToList();
                foreach (var marker in removeList)
                    RangeXYMarkersEdit.Remove(marker);
            }

            // Adding triggers the collection handler, which gives the new marker its edge or
            // corner type before ClearRedundantMarkers reads the types.
            RangeXYMarkersEdit.Add(markerToAdd);

            ClearRedundantMarkers();

            Save();
            _stageXYZDevice.StageAtPosition(Model.Name);
        }

        /// <summary>
        /// Runs in two passes: opposite corners first, then edges made redundant by a corner.
        /// </summary>
        private void ClearRedundantMarkers()
        {
            // The break after removing is needed. Modifying an ObservableCollection while
            // enumerating it makes the enumerator throw on its next step.
            foreach (var marker in RangeXYMarkersEdit)
            {
                if (OppositeCorners.TryGetValue(marker.Type, out var oppositeType))
                {
                    var oppositeMarker = RangeXYMarkersEdit.FirstOrDefault(m => m.Type == oppositeType);

                    if (oppositeMarker != null)
                    {
                        var removeList = RangeXYMarkersEdit.Where(m => m.Type != marker.Type && m.Type != oppositeMarker.Type).ToList();
                        foreach (var removeMarker in removeList)
                            RangeXYMarkersEdit.Remove(removeMarker);

                        break;
                    }
                }
            }

            // Removals are gathered first and applied after the loop, for the same enumeration
            // reason as above. The set avoids removing a marker twice when two corners share an
            // edge type.
            var removeSet = new HashSet<RangeMarkerViewModel>();
            foreach (var marker in RangeXYMarkersEdit)
            {
                if (CornerToSingleEdge.TryGetValue(marker.Type, out var singleEdgeTypes))
                {
                    var singleEdgeMarkers = RangeXYMarkersEdit.Where(m => singleEdgeTypes.Contains(m.Type)).ToList();
                    removeSet.UnionWith(singleEdgeMarkers);
                }
            }

            foreach (var marker in removeSet)
                RangeXYMarkersEdit.Remove(marker);
        }

        /// <summary>
        /// An empty collection is valid and means no range.
        /// </summary>
        private string ValidateRangeXYMarkersEdit()
        {
            if (RangeXYMarkersEdit.Count == 0)
                return null;

            // One marker, or more than four, is rejected.
            if (RangeXYMarkersEdit.Count < 2 || RangeXYMarkersEdit.Count > 4)
                return "Range along X and Y axes must have between 2 and 4 markers.";

            // RangeXYEdit is non-null here because the collection handler recomputes it before
            // validating. A zero size on either axis is rejected.
            if (RangeXYEdit[0] <= double.Epsilon || RangeXYEdit[1] <= double.Epsilon)
                return "Range cannot be null.";

            return null;
        }

        protected override void SaveToModel()
        {
            // Fewer than two markers clear both the range and the markers in the model.
            if (RangeXYMarkersEdit.Count < 2)
            {
                Model.RangeXY = null;
                Model.RangeXYMarkers = null;
            }
            else
            {
                var rangeXYMarkers = new List<RangeXYMarker>();

                foreach (var markerEdit in RangeXYMarkersEdit)
                {
                    var markerType = MarkerTypeToRangeXYMarkerType[markerEdit.Type];
                    // Edge markers on a Y extreme keep their X offset from the center, and edge
                    // markers on an X extreme keep their Y offset. Corners store null for both,
                    // because center plus or minus half the range fixes them. Example: center X
                    // 100 and a MinY marker at X 103 store 3.
                    var xRelative = markerType == RangeXYMarker.RangeXYMarkerType.MinY ||
                                    markerType == RangeXYMarker.RangeXYMarkerType.MaxY ? (markerEdit.X - CenterXYZEditor.PositionXEdit) : ((double?) null);
                    var yRelative = markerType == RangeXYMarker.RangeXYMarkerType.MinX ||
                                    markerType == RangeXYMarker.RangeXYMarkerType.MaxX ? (markerEdit.Y - CenterXYZEditor.PositionYEdit) : ((double?) null);
                    // Z is always stored as an offset from the center Z.
                    var zRelative = markerEdit.Z - CenterXYZEditor.PositionZEdit;
                    var markerRel = new RangeXYMarker(markerType, new List<double?> {xRelative, yRelative, zRelative}.AsReadOnly());

                    rangeXYMarkers.Add(markerRel);
                }

                Model.RangeXYMarkers = rangeXYMarkers.AsReadOnly();
                Model.RangeXY = RangeXYEdit;
            }

            base.SaveToModel();
        }

        /// <summary>
        /// Rebuilds absolute marker positions from the model center, the saved range and the
        /// relative offsets written by SaveToModel. Each Add runs the collection handler, which
        /// writes the center editor, so that editor must already be set.
        /// </summary>
        protected override void LoadModelToEdition()
        {
            RangeXYMarkersEdit.Clear();

            // RangeXYMarkers should not require RangeXY to be non-null but doing so reduces code complexity
            if (Model.RangeXY != null && Model.RangeXYMarkers != null)
            {
                foreach (var markerRel in Model.RangeXYMarkers)
                {
                    double x, y, z;

                    // X extremes sit at the center plus or minus half the range. Example:
                    // PositionX 100 and range 20 give X 90 for MinX types and 110 for MaxX types.
                    // Other types need a stored X offset and throw if it is null.
                    switch (markerRel.Type)
                    {
                        case RangeXYMarker.RangeXYMarkerType.MinX:
                        case RangeXYMarker.RangeXYMarkerType.MinXMinY:
                        case RangeXYMarker.RangeXYMarkerType.MinXMaxY:
                            x = Model.PositionX - Model.RangeXY[0] / 2;
                            break;
                        case RangeXYMarker.RangeXYMarkerType.MaxX:
                        case RangeXYMarker.RangeXYMarkerType.MaxXMinY:
                        case RangeXYMarker.RangeXYMarkerType.MaxXMaxY:
                            x = Model.PositionX + Model.RangeXY[0] / 2;
                            break;
                        default:
                            if (markerRel.Coordinates[0] == null)
                                throw new Exception("Invalid range marker X coordinate");
                            x = Model.PositionX + markerRel.Coordinates[0].Value;
                            break;
                    }

                    // The same rule applies for Y, using the second range entry and the second
                    // stored offset.
                    switch (markerRel.Type)
                    {
                        case RangeXYMarker.RangeXYMarkerType.MaxXMaxY:
                        case RangeXYMarker.RangeXYMarkerType.MinXMaxY:
                        case RangeXYMarker.RangeXYMarkerType.MaxY:
                            y = Model.PositionY + Model.RangeXY[1] / 2;
                            break;
                        case RangeXYMarker.RangeXYMarkerType.MaxXMinY:
                        case RangeXYMarker.RangeXYMarkerType.MinXMinY:
                        case RangeXYMarker.RangeXYMarkerType.MinY:
                            y = Model.PositionY - Model.RangeXY[1] / 2;
                            break;
                        default:
                            if (markerRel.Coordinates[1] == null)
                                throw new Exception("Invalid range marker Y coordinate");
                            y = Model.PositionY + markerRel.Coordinates[1].Value;
                            break;
                    }

                    // Every marker must have a Z offset.
                    if (markerRel.Coordinates[2] == null)
                        throw new Exception("Invalid range marker Z coordinate");
                    z = Model.PositionZ + markerRel.Coordinates[2].Value;

                    var rangeMarkerEdit = new RangeMarkerViewModel(x, y, z);
                    RangeXYMarkersEdit.Add(rangeMarkerEdit);
                }
            }

            base.LoadModelToEdition();
        }

        protected override void OnModelChanged()
        {
            base.OnModelChanged();
            // RangeXY mirrors the model range rather than the edited one.
            RangeXY = Model.RangeXY;
        }

        protected override void OnModelPermissionChanged()
        {
            base.OnModelPermissionChanged();
            // Editing is disabled when the model marks RangeXY as frozen.
            CanEditRangeXY = !Model.IsPropertyFrozen(nameof(RangeXY));
        }

        /// <summary>
        /// The last accepted stage position, updated only on moves larger than MinXYDistance. It is
        /// null when any axis is unknown.
        /// </summary>
        private Tuple<double, double, double> _stagePosition;

        private double _minTileOverlap;
        private int _cameraAOIWidth;
        private int _cameraAOIHeight;
        private double _cameraVoxelXYSize;
        /// <summary>
        /// Both tile fields are null when there is no range.
        /// </summary>
        private Tuple<int, int> _tileCount;
        private Tuple<double, double> _tileOverlapXY;

        private int _stageXYZDeviceModifiedVersion;

        #endregion

        #region Event handling

        /// <summary>
        /// RangeXYEdit is recomputed first because validation reads it. The display notifications
        /// are raised again because the text can change while RangeXYEdit stays null, as when going
        /// from zero markers to one.
        /// </summary>
        private void RangeXYMarkersEditOnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            UpdateRangeXYEdit();
            UpdateRangeXYMarkersType();
            UpdateCurrentRangeXYMarkerType();
            OnPropertyChanged(nameof(RangeXYEditDisplay));
            OnPropertyChanged(nameof(RangeXYEditDisplayApprox));
            UpdateTilesInfo();

            ValidateProperty(nameof(RangeXYMarkersEdit));
            // Marks the edition as changed after every marker change.
            OnDirty();
        }

        private void CenterXYZEditorOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only X or Y center edits move the markers. A Z change affects only the offsets
            // computed at save.
            if (e.PropertyName.Equals(nameof(CenterXYZEditor.PositionXEdit)) || e.PropertyName.Equals(nameof(CenterXYZEditor.PositionYEdit)))
            {
                UpdateRangeXYMarkersCoordinates();
                UpdateCurrentRangeXYMarkerType();
            }
        }

        #endregion
    }
}
