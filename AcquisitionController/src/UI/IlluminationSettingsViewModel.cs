/*
 * Edits one illumination preset as a list of intensity editors, one for each illumination name the
 * device supplies, each registered as a child editor with its own validation. LoadModelToEdition
 * fills each editor from the model's intensity map, showing "0" for names the map lacks.
 * SaveToModel builds a fresh map from the editors' text. IlluminationIntensityViewModel is the
 * child editor: a name, a label and one validated percentage text.
 */
namespace AcquisitionController.UI
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using AcquisitionController.Models.Settings;
    using MicroscopeCommon.Services;
    using SoftwareCommon.UI.Core;
    using SoftwareCommon.UI.UserSettings;
    using SoftwareCommon.Utilities;

    public class IlluminationSettingsViewModel : UserSettingsItemViewModel<IlluminationUserSettings>
    {
        public IlluminationSettingsViewModel(IlluminationUserSettings model,
            SoftwareCommon.Services.AppServices services,
            ReadOnlyCollection<string> illuminationNames,
            ReadOnlyDictionary<string, string> illuminationLabels) :
            base(model, services)
        {
            var illuminationIntensities = new List<IlluminationIntensityViewModel>();
            foreach (string name in illuminationNames)
            {
                // The label is looked up with the dictionary indexer, so a name with no entry in
                // the labels throws KeyNotFoundException here.
                var intensity = new IlluminationIntensityViewModel(name, illuminationLabels[name]);
                // A failing child is reported by its label, as "Invalid illumination: '<label>'.".
                RegisterChildEditor(intensity, "IlluminationIntensities",
                    "Invalid illumination: '" + intensity.Label + "'.");

                illuminationIntensities.Add(intensity);
            }
            IlluminationIntensities = illuminationIntensities.AsReadOnly();
        }

        public ReadOnlyCollection<IlluminationIntensityViewModel> IlluminationIntensities
        {
            get;
        }

        protected override void SaveToModel()
        {
            // A new map is built and assigned instead of editing the model's map in place, and it
            // holds only the editors' names, so entries for names the device no longer supplies
            // are dropped on save.
            var illuminIntensities = new Dictionary<string, double>();

            foreach (IlluminationIntensityViewModel illuminationIntensity in IlluminationIntensities)
            {
                illuminIntensities[illuminationIntensity.Name] =
                    Number.ParseDoubleArithmetic(illuminationIntensity.IntensityEdit);
            }

            Model.IlluminIntensities = illuminIntensities;

            base.SaveToModel();
        }

        protected override void LoadModelToEdition()
        {
            foreach (IlluminationIntensityViewModel illuminationIntensity in IlluminationIntensities)
            {
                // A preset with no key for an illumination would make the indexer throw;
                // ContainsKey avoids that, and the editor shows "0" instead.
                if (Model.IlluminIntensities.ContainsKey(illuminationIntensity.Name))
                {
                    illuminationIntensity.IntensityEdit =
                        Convert.ToString(Model.IlluminIntensities[illuminationIntensity.Name]);
                }
                else
                {
                    illuminationIntensity.IntensityEdit = "0";
                }
            }

            base.LoadModelToEdition();
        }
    }

    public class IlluminationIntensityViewModel : BaseEditionViewModel
    {
        private string _intensity = "0";

        public IlluminationIntensityViewModel(string name, string label) :
            base(null)
        {
            Name = name;
            Label = label;

            RegisterProperty(nameof(IntensityEdit), ValidateIntensityEdit);
        }

        public string Name
        {
            get;
        }

        public string Label
        {
            get;
        }

        public string IntensityEdit
        {
            get { return _intensity; }
            set
            {
                if (_intensity == value)
                {
                    return;
                }
                SetEditionProperty(nameof(IntensityEdit), ref _intensity, value);
            }
        }

        private string ValidateIntensityEdit()
        {
            // The text is checked as a percentage against the bounds 1 and 100.
            return Number.ValidateArithmetic(IntensityEdit, "%", 1, 1, 100, true);
        }
    }
}
