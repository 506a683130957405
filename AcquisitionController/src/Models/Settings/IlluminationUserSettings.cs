/*
 * Holds one named illumination preset as a map from illumination name to intensity, starting
 * empty; Clone copies that map into a new Dictionary so adding or changing entries on the copy
 * leaves the source's map unchanged.
 */
namespace AcquisitionController.Models.Settings
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using SoftwareCommon.Models.Settings.UserSettings;

    public class IlluminationUserSettings : UserSettingsItem
    {
        private Dictionary<String, Double> _illuminIntensities;

        public IlluminationUserSettings(String name) : base(name)
        {
            // An empty map means every illumination name is shown as "0" by
            // IlluminationSettingsViewModel.LoadModelToEdition until a value is saved.
            IlluminIntensities = new Dictionary<string, double>();
        }

        [JsonRequired] public Dictionary<String, Double> IlluminIntensities
        {
            get { return GetProperty(ref _illuminIntensities); }
            set { SetProperty(ref _illuminIntensities, value); }
        }

        public override Object Clone()
        {
            lock (ObjectLock)
            {
                return new IlluminationUserSettings(Name)
                {
                    IlluminIntensities = new Dictionary<string, double>(IlluminIntensities),
                    ModifiedVersion = ModifiedVersion
                };
            }
        }
    }
}
