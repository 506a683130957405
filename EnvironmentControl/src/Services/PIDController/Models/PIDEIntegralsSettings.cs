using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using SoftwareCommon.Models.Settings.UserSettings;

namespace EnvironmentControl.Services.PIDController.Models
{
    /// <summary>
    /// Learned error integrals per gas-settings key, together with the warning threshold. All
    /// access to them is serialized on ObjectLock.
    /// </summary>
    public class PIDEIntegralsSettings : BaseUserSettings
    {
        private Dictionary<string, double> _eIntegrals;
        private double _flowExcessThreshold;

        public PIDEIntegralsSettings()
        {
            EIntegrals = new Dictionary<string, double>();
            FlowExcessThreshold = 2.0;
        }

        /// <summary>
        /// This property is private but JsonRequired, so it is serialized while the dictionary
        /// stays hidden from callers.
        /// </summary>
        [JsonRequired]
        private Dictionary<string, double> EIntegrals
        {
            get => GetProperty(ref _eIntegrals);
            set => SetProperty(ref _eIntegrals, value);
        }

        /// <summary>
        /// Gets the expected maximal ratio between the learned relative flow of CO2 and the set relative flow of O2.
        /// Under normal operation conditions the ratio should be close to 1 since the goal value of CO2 is in most cases mille-level and the goal value of O2
        /// is always specified in percents.
        /// </summary>
        [DefaultValue(2.0)]
        public double FlowExcessThreshold
        {
            get => GetProperty(ref _flowExcessThreshold);
            set => SetProperty(ref _flowExcessThreshold, value);
        }

        #region Behavior

        /// <summary>
        /// The clone gets a copy of the dictionary, so later updates do not change a copy taken for
        /// saving.
        /// </summary>
        public override object Clone()
        {
            lock (ObjectLock)
            {
                return new PIDEIntegralsSettings
                {
                    EIntegrals = new Dictionary<string, double>(EIntegrals),
                    FlowExcessThreshold = FlowExcessThreshold,
                    ModifiedVersion = ModifiedVersion
                };
            }
        }

        #endregion

        #region Helper methods

        public double GetEIntegral(string key)
        {
            lock (ObjectLock)
            {
                if (EIntegrals.TryGetValue(key, out var eIntegral))
                    return eIntegral;
            }

            // An unknown key returns 0, so new settings start learning from zero.
            return 0;
        }

        public void UpdateEIntegral(string key, double value)
        {
            lock (ObjectLock)
            {
                EIntegrals[key] = value;

                // Every update marks the settings as modified, which happens once per controller
                // pass.
                OnModified();
            }
        }

        public void Reset(string key = null)
        {
            lock (ObjectLock)
            {
                if (key != null)
                    EIntegrals.Remove(key);
                else
                    EIntegrals.Clear();

                OnModified();
            }
        }

        #endregion
    }
}
