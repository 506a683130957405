/*
 * Edits a Z range for a stage position by letting the user record markers at the stage's current
 * position; two markers define the range, whose width and midpoint feed the paired center editor.
 * Every change to the marker collection recomputes the width, reassigns marker roles, recomputes
 * the role the next mark would take, revalidates and flags the editor dirty. Update samples the
 * stage position, and edits to the center editor's Z shift the markers so they stay centred on it.
 * CenterXYZEditor must be assigned before markers change, because several paths dereference it.
 * Saving stores the markers as X/Y offsets from the center plus the width, and loading rebuilds
 * them around the model position.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using StageXYZ.Models.Settings;
using StageXYZ.Services.Devices;
using StageXYZ.UI.PositionSettings.RangeMarkers;
using SoftwareCommon.UI.Core;


namespace StageXYZ.UI.PositionSettings
{
    public class RangeZEditorViewModel : BaseEditionViewModel<PositionUserSettings>
    {
        private const string NotMeasuredText = "Not measured";
        private const string MeasuringText = "1 marker left...";
        private const string RangeUnit = "µm";

        /// <summary>
        /// In stage Z units. Z values closer than this count as the same height, both for ignoring
        /// small stage moves in Update and for refusing a mark too close to an existing marker.
        /// </summary>
        private const double MinZDistance = 1;

        private readonly StageXYZDevice _stageXYZDevice;

        /// <summary>
        /// Last stage position accepted by Update; null while any axis is unknown.
        /// </summary>
        private Tuple<double, double, double> _stagePosition;
        private CenterXYZEditorViewModel _centerXYZEditor;
        private double? _rangeZ;
        private double? _rangeZEdit;
        private RangeMarkerSetterType _currentRangeZMarkerType;
        private bool _canEditRangeZ;


        public RangeZEditorViewModel(PositionUserSettings model, StageXYZDevice stageXYZDevice)
            : base(model)
        {
            _stageXYZDevice = stageXYZDevice;

            RangeZMarkersEdit = new ObservableCollection<RangeMarkerViewModel>();

            MoveToMarkerCommand = new ViewModelCommand(MoveToMarker);
            RemoveMarkerCommand = new ViewModelCommand(RemoveMarker);
            ClearMarkersCommand = new ViewModelCommand(ClearMarkers);
            MarkRangeZCommand = new ViewModelCommand(MarkRangeZ);

            // Ties the marker collection's validation to SaveCommand, with
            // ValidateRangeZMarkersEdit as the rule.
            RegisterProperty("RangeZMarkersEdit", ValidateRangeZMarkersEdit, new List<ViewModelCommand> { SaveCommand });

            RangeZMarkersEdit.CollectionChanged += RangeZMarkersEditOnCollectionChanged;
        }


        public CenterXYZEditorViewModel CenterXYZEditor
        {
            get { return _centerXYZEditor; }
            set
            {
                // The editor can be set only once; a second assignment throws, so the
                // PropertyChanged handler is never attached twice.
                if (_centerXYZEditor != null)
                    throw new InvalidOperationException("The center XYZ editor is already set.");

                _centerXYZEditor = value;

                _centerXYZEditor.PropertyChanged += CenterXYZEditorOnPropertyChanged;
            }
        }

        public double? RangeZ
        {
            get { return _rangeZ; }
            private set
            {
                if (_rangeZ == value)
                    return;

                SetProperty("RangeZ", ref _rangeZ, value);
            }
        }

        public double? RangeZEdit
        {
            get { return _rangeZEdit; }
            private set
            {
                if (_rangeZEdit == value)
                    return;

                SetEditionProperty("RangeZEdit", ref _rangeZEdit, value);

                OnPropertyChanged("RangeZEditDisplay");
                OnPropertyChanged("RangeZEditUnit");
            }
        }

        public string RangeZEditDisplay
        {
            get
            {
                // A null width with markers present means the count is not two, e.g. after the
                // first mark, so the display shows the measuring text instead of "Not measured".
                if (RangeZEdit == null)
                {
                    if (RangeZMarkersEdit.Count > 0)
                        return MeasuringText;

                    return NotMeasuredText;
                }

                // The edited width is shown with up to three decimals, e.g. 12.5 gives "12.5"; the
                // unit comes separately from RangeZEditUnit.
                return $"{RangeZEdit:0.###}";
            }
        }

        public string RangeZEditUnit
        {
            get
            {
                if(RangeZEdit == null)
                    return string.Empty;

                return RangeUnit;
            }
        }

        public ObservableCollection<RangeMarkerViewModel> RangeZMarkersEdit { get; }

        public RangeMarkerSetterType CurrentRangeZMarkerType
        {
            get { return _currentRangeZMarkerType; }
            set
            {
                if (_currentRangeZMarkerType == value) 
                    return;

                SetProperty("CurrentRangeZMarkerType", ref _currentRangeZMarkerType, value);

                OnPropertyChanged("CanMarkRangeZ");
            }
        }

        public bool CanMarkRangeZ
        {
            // Only the invalid state disables marking; every other setter type allows it.
            get { return CurrentRangeZMarkerType != RangeMarkerSetterType.StackInvalid; }
        }

        public bool CanEditRangeZ
        {
            get { return _canEditRangeZ; }
            set
            {
                if (_canEditRangeZ == value) return;

                SetProperty("CanEditRangeZ", ref _canEditRangeZ, value);
            }
        }

        public ViewModelCommand MoveToMarkerCommand { get; }

        public ViewModelCommand RemoveMarkerCommand { get; }

        public ViewModelCommand ClearMarkersCommand { get; }

        public ViewModelCommand MarkRangeZCommand { get; }


        public override void Update()
        {
            base.Update();

            Tuple<double, double, double> stagePosition = null;
            if (_stageXYZDevice.CurrentPositionX != null && _stageXYZDevice.CurrentPositionY != null && _stageXYZDevice.CurrentPositionZ != null)
                stagePosition = Tuple.Create(_stageXYZDevice.CurrentPositionX.Value, _stageXYZDevice.CurrentPositionY.Value, _stageXYZDevice.CurrentPositionZ.Value);

            // A null to null transition also passes this test, because the null-conditional yields
            // null rather than true.
            if (_stagePosition?.Equals(stagePosition) != true)
            {
                // Distance is measured on Z only and only when both positions are known. X or Y
                // moves with Z within MinZDistance are ignored, e.g. a stored Z of 100 and a new Z
                // of 100.5 are skipped and 100 is kept, while 101.2 is accepted.
                var distance = _stagePosition != null && stagePosition != null ? Math.Abs(_stagePosition.Item3 - stagePosition.Item3) : default(double?);
                if (distance == null || distance > MinZDistance)
                {
                    _stagePosition = stagePosition;

                    UpdateCurrentRangeZMarkerType();
                }
            }
        }

        /// <summary>
        /// A single marker becomes the edge. With more markers, the lowest Z becomes top and the
        /// highest becomes bottom, swapped when ZStackDirection is -1; any markers in between keep
        /// their previous type.
        /// </summary>
        private void UpdateRangeZMarkersType()
        {
            if (RangeZMarkersEdit.Count == 0)
                return;

            if (RangeZMarkersEdit.Count == 1)
            {
                RangeZMarkersEdit[0].Type = RangeMarkerType.StackEdge;
                return;
            }

            var orderedMarkers = RangeZMarkersEdit.OrderBy(m => m.Z).ToList();
            if (_stageXYZDevice.ZStackDirection == -1.0)
                orderedMarkers.Reverse();

            var markerTop = orderedMarkers.First();
            markerTop.Type = RangeMarkerType.StackTop;
            var markerBottom = orderedMarkers.Last();
            markerBottom.Type = RangeMarkerType.StackBottom;
        }

        /// <summary>
        /// Decides which role a mark at the last accepted stage position would take. It is invalid
        /// when the position is unknown or within MinZDistance of any marker, and it is the edge
        /// when there are no markers yet.
        /// </summary>
        private void UpdateCurrentRangeZMarkerType()
        {
            var isPositionValid = _stagePosition != null;
            if (isPositionValid)
            {
                foreach (RangeMarkerViewModel marker in RangeZMarkersEdit)
                {
                    if (Math.Abs(marker.Z - _stagePosition.Item3) < MinZDistance)
                        isPositionValid = false;
                }
            }

            if (!isPositionValid)
            {
                CurrentRangeZMarkerType = RangeMarkerSetterType.StackInvalid;
                return;
            }

            if (RangeZMarkersEdit.Count == 0)
            {
                CurrentRangeZMarkerType = RangeMarkerSetterType.StackEdge;
                return;
            }

            var allMarkersZ = RangeZMarkersEdit.Select(marker => marker.Z).ToList();
            // The stage Z is appended after the markers, so its index equals the marker count and
            // can be found again after sorting.
            var posZIndex = RangeZMarkersEdit.Count;
            allMarkersZ.Add(_stagePosition.Item3);
            // Sorts the indices by Z rather than the values themselves, so the first and last
            // entries tell whether the stage lies beyond either end.
            var orderedMarkers = allMarkersZ
                .Select((value, index) => new { value, index })
                .OrderBy(x => x.value).Select(x => x.index)
                .ToList();
            if (_stageXYZDevice.ZStackDirection == -1.0)
                orderedMarkers.Reverse();

            var posZIndexLeft = orderedMarkers.First();
            var posZIndexRight = orderedMarkers.Last();

            if (posZIndexLeft == posZIndex)
                CurrentRangeZMarkerType = RangeMarkerSetterType.StackTop;

            if (posZIndexRight == posZIndex)
                CurrentRangeZMarkerType = RangeMarkerSetterType.StackBottom;

            // Two markers with the stage between them: the stage is compared with their midpoint.
            // For markers at 10 and 30, a stage at 25 and direction +1, the midpoint is 20; 25 >
            // 20 is true and the direction test is false, so the mark replaces the bottom marker
            // at 30, the nearer one.
            if (orderedMarkers.Count == 3 && orderedMarkers[1] == posZIndex)
            {
                var middlePositionZ = (RangeZMarkersEdit[0].Z + RangeZMarkersEdit[1].Z) / 2;

                if ((_stagePosition.Item3 > middlePositionZ) == (_stageXYZDevice.ZStackDirection == -1.0))
                    CurrentRangeZMarkerType = RangeMarkerSetterType.StackCenterSetTop;
                else
                    CurrentRangeZMarkerType = RangeMarkerSetterType.StackCenterSetBottom;
            }
        }

        /// <summary>
        /// Width is set only for exactly two markers. The midpoint is still written to the center
        /// editor's Z text whenever a marker exists; one marker puts its own Z there, and markers
        /// at 10 and 30 give a width of 20 and a center of "20".
        /// </summary>
        private void UpdateRangeZEdit()
        {
            if (RangeZMarkersEdit.Count == 0)
            {
                RangeZEdit = null;
                return;
            }

            var positionZMin = RangeZMarkersEdit.Min(m => m.Z);
            var positionZMax = RangeZMarkersEdit.Max(m => m.Z);

            if (RangeZMarkersEdit.Count == 2)
                RangeZEdit = positionZMax - positionZMin;
            else
                RangeZEdit = null;

            var positionZEdit = (positionZMin + positionZMax) / 2;
            CenterXYZEditor.PositionZEditText = $"{positionZEdit:0.###}";
        }

        /// <summary>
        /// One marker follows the center Z directly. Otherwise the lowest and highest markers are
        /// placed at center minus and plus half the width, keeping the width, e.g. center 50 and
        /// width 20 give 40 and 60.
        /// </summary>
        private void UpdateRangeZMarkersCoordinates()
        {
            if (RangeZMarkersEdit.Count == 0)
                return;

            if (RangeZMarkersEdit.Count == 1)
            {
                RangeZMarkersEdit[0].Z = CenterXYZEditor.PositionZEdit;
                return;
            }

            // With more than two markers the width stays null, so this path throws.
            if(RangeZEdit == null)
                throw new Exception("The range along Z axis should be defined.");

            var orderedMarkers = RangeZMarkersEdit.OrderBy(m => m.Z).ToList();
            var markerMin = orderedMarkers.First();
            var markerMax = orderedMarkers.Last();
            markerMin.Z = CenterXYZEditor.PositionZEdit - RangeZEdit.Value / 2;
            markerMax.Z = CenterXYZEditor.PositionZEdit + RangeZEdit.Value / 2;
        }

        private void MoveToMarker(object rangeMarkerObject)
        {
            var rangeMarker = rangeMarkerObject as RangeMarkerViewModel;
            if (rangeMarker == null)
                throw new ArgumentException("Unexpected type", nameof(rangeMarkerObject));

            // Starts the move to all three marker coordinates and then calls StageAtPosition with
            // the model name.
            _stageXYZDevice.BeginMoveTo(rangeMarker.X, rangeMarker.Y, rangeMarker.Z);
            _stageXYZDevice.StageAtPosition(Model.Name);
        }

        protected override void SaveToModel()
        {
            // Any count other than two clears the saved range, including the one-marker state.
            if (RangeZMarkersEdit.Count != 2)
            {
                Model.MinRangeZMarker = null;
                Model.MaxRangeZMarker = null;
                Model.RangeZ = null;
            }
            else
            {
                // Markers are stored in ascending Z as X/Y offsets from the center editor's X/Y,
                // e.g. marker X 105 with center X 100 stores 5. Z is not stored; loading derives
                // it from the model Z and the width.
                var orderedMarkers = RangeZMarkersEdit.OrderBy(m => m.Z).Select(marker => new List<double> { marker.X - CenterXYZEditor.PositionXEdit, marker.Y - CenterXYZEditor.PositionYEdit }.AsReadOnly()).ToList();
                Model.MinRangeZMarker = orderedMarkers[0];
                Model.MaxRangeZMarker = orderedMarkers[1];
                Model.RangeZ = RangeZEdit;
            }

            base.SaveToModel();
        }

        protected override void LoadModelToEdition()
        {
            // Each Clear and Add raises the collection handler. In the one-marker state between
            // the two Adds, that marker's Z is written to the center editor before the second Add
            // writes the midpoint.
            RangeZMarkersEdit.Clear();

            if (Model.RangeZ != null)
            {
                // The min marker sits half the width below the model Z and the max marker half
                // above, e.g. PositionZ 50 and RangeZ 20 give 40 and 60.
                if (Model.MinRangeZMarker != null)
                    RangeZMarkersEdit.Add(new RangeMarkerViewModel(Model.PositionX + Model.MinRangeZMarker[0], Model.PositionY + Model.MinRangeZMarker[1], Model.PositionZ - Model.RangeZ.Value/2));

                if (Model.MaxRangeZMarker != null)
                    RangeZMarkersEdit.Add(new RangeMarkerViewModel(Model.PositionX + Model.MaxRangeZMarker[0], Model.PositionY + Model.MaxRangeZMarker[1], Model.PositionZ + Model.RangeZ.Value/2));
            }

            base.LoadModelToEdition();
        }

        private void RemoveMarker(object rangeMarkerObject)
        {
            var rangeMarker = rangeMarkerObject as RangeMarkerViewModel;
            if (rangeMarker == null)
                throw new ArgumentException("Unexpected type", nameof(rangeMarkerObject));

            // Removing a marker that is not in the collection does nothing.
            if (RangeZMarkersEdit.Contains(rangeMarker))
                RangeZMarkersEdit.Remove(rangeMarker);
        }

        private void ClearMarkers()
        {
            RangeZMarkersEdit.Clear();
        }

        private void MarkRangeZ()
        {
            // Recomputes the role first, because Update may not have refreshed it after a small
            // move. The role is judged from the position Update last accepted, while the new
            // marker takes the live position read below.
            UpdateCurrentRangeZMarkerType();

            if (CurrentRangeZMarkerType == RangeMarkerSetterType.StackInvalid)
                return;

            Tuple<double, double, double> currentPosition = null;
            if (_stageXYZDevice.CurrentPositionX != null && _stageXYZDevice.CurrentPositionY != null && _stageXYZDevice.CurrentPositionZ != null)
                currentPosition = Tuple.Create(_stageXYZDevice.CurrentPositionX.Value, _stageXYZDevice.CurrentPositionY.Value, _stageXYZDevice.CurrentPositionZ.Value);

            if (currentPosition == null)
                return;

            // Top and center-set-top replace the existing top marker, and bottom and
            // center-set-bottom replace the bottom one, so the count stays at two. An edge mark
            // removes nothing.
            if (CurrentRangeZMarkerType == RangeMarkerSetterType.StackTop || CurrentRangeZMarkerType == RangeMarkerSetterType.StackCenterSetTop)
            {
                var topMarker = RangeZMarkersEdit.FirstOrDefault(m => m.Type == RangeMarkerType.StackTop);
                if (topMarker != null)
                    RangeZMarkersEdit.Remove(topMarker);
            }

            if (CurrentRangeZMarkerType == RangeMarkerSetterType.StackBottom || CurrentRangeZMarkerType == RangeMarkerSetterType.StackCenterSetBottom)
            {
                var bottomMarker = RangeZMarkersEdit.FirstOrDefault(m => m.Type == RangeMarkerType.StackBottom);
                if (bottomMarker != null)
                    RangeZMarkersEdit.Remove(bottomMarker);
            }
            
            var newRangeMarker = new RangeMarkerViewModel(currentPosition.Item1, currentPosition.Item2, currentPosition.Item3);
            RangeZMarkersEdit.Add(newRangeMarker);

            // The new marker is persisted at once rather than waiting for the save command.
            Save();

            _stageXYZDevice.StageAtPosition(Model.Name);
        }

        private string ValidateRangeZMarkersEdit()
        {
            // An empty list is valid and means no range; otherwise exactly two markers are needed.
            if (RangeZMarkersEdit.Count == 0)
                return null;

            if (RangeZMarkersEdit.Count != 2)
                return "Range along Z axis must have exactly 2 markers.";

            return null;
        }

        protected override void OnModelChanged()
        {
            base.OnModelChanged();

            // RangeZ mirrors the saved model value, while RangeZEdit tracks the unsaved markers.
            RangeZ = Model.RangeZ;
        }

        protected override void OnModelPermissionChanged()
        {
            base.OnModelPermissionChanged();

            CanEditRangeZ = !Model.IsPropertyFrozen("RangeZ");
        }

        private void RangeZMarkersEditOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The width is recomputed first so the display reads current values. The display is
            // raised explicitly because going from zero markers to one leaves RangeZEdit null, so
            // its setter would not announce the text change.
            UpdateRangeZEdit();
            UpdateRangeZMarkersType();
            UpdateCurrentRangeZMarkerType();

            OnPropertyChanged("RangeZEditDisplay");

            ValidateProperty("RangeZMarkersEdit");

            OnDirty();
        }

        private void CenterXYZEditorOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Z edits move markers; X and Y edits to the center leave them in place.
            if (e.PropertyName.Equals("PositionZEdit"))
            {
                UpdateRangeZMarkersCoordinates();

                UpdateCurrentRangeZMarkerType();
            }
        }
    }
}
