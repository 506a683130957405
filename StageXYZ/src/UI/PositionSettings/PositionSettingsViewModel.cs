/*
 * View model for one position settings item. It builds three child editors (center XYZ, range XY
 * and range Z) from the same model and device, links them to each other and registers them with
 * the base class. SkipPosition holds the committed value and SkipPositionEdit holds the edited
 * copy. The overrides copy this flag between the model and the edit copy, then call the base
 * method.
 */
using StageXYZ.Models.Settings;
using StageXYZ.Services.Devices;
using SoftwareCommon.Services;
using SoftwareCommon.UI.UserSettings;
using SoftwareCommon.UI.Core;

namespace StageXYZ.UI.PositionSettings
{
    public class PositionSettingsViewModel : UserSettingsItemViewModel<PositionUserSettings>
    {
        public PositionSettingsViewModel(PositionUserSettings model, AppServices services,StageXYZDevice stageXYZDevice)
            : base(model, services)
        {
            CenterXYZEditor = new CenterXYZEditorViewModel(model,services, stageXYZDevice);
            RangeXYEditor = new RangeXYEditorViewModel(model, stageXYZDevice);
            RangeZEditor = new RangeZEditorViewModel(model, stageXYZDevice);
            // The two-way links are assigned only after all three editors exist, because none of
            // their constructors receives the others.
            CenterXYZEditor.RangeXYEditor = RangeXYEditor;
            CenterXYZEditor.RangeZEditor = RangeZEditor;
            RangeXYEditor.CenterXYZEditor = CenterXYZEditor;
            RangeZEditor.CenterXYZEditor = CenterXYZEditor;
            // Each child is registered with its property name and the message used when that child
            // is invalid.
            RegisterChildEditor(CenterXYZEditor, nameof(CenterXYZEditor), "Center XYZ is invalid.");
            RegisterChildEditor(RangeXYEditor, nameof(RangeXYEditor), "Range XY is invalid.");
            RegisterChildEditor(RangeZEditor, nameof(RangeZEditor), "Range Z is invalid.");            
        }
        public CenterXYZEditorViewModel CenterXYZEditor { get; }
        public RangeXYEditorViewModel RangeXYEditor { get; }
        public RangeZEditorViewModel RangeZEditor { get; }

        public bool SkipPosition
        {
            get
            {
                return _skipPosition;
            }
            set
            {
                // An unchanged value returns early, so SetProperty is called only on a real
                // change.
                if (_skipPosition== value)
                    return;
                SetProperty(nameof(SkipPosition), ref _skipPosition, value);
            }
        }
        private bool _skipPosition;

        public bool SkipPositionEdit
        {
            get => _skipPositionEdit;
            set
            {
                if (_skipPositionEdit == value)
                    return;
                SetEditionProperty(nameof(SkipPositionEdit), ref _skipPositionEdit, value);
            }
        }

        private bool _skipPositionEdit;

        /// <summary>
        /// The edited flag is written into the model before the base save runs.
        /// </summary>
        protected override void SaveToModel()
        {
            Model.SkipPosition=SkipPositionEdit;
            base.SaveToModel();
        }

        protected override void LoadModelToEdition()
        {
            SkipPositionEdit = Model.SkipPosition;
            base.LoadModelToEdition();
        }

        /// <summary>
        /// When the model changes, the committed flag is refreshed from it.
        /// </summary>
        protected override void OnModelChanged()
        {
            SkipPosition = Model.SkipPosition;
            base.OnModelChanged();
        }

        protected override string ValidateNameEdit()
        {
            // The proposed NameEdit is checked against the parent's name list, with the current
            // Name also passed in.
            return PositionUserSettings.ValidateName(Model.Parent.Names, Name, NameEdit);
        }
    }
}
