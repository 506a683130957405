/*
 * Named Z-stack definition: the step between planes in micrometres and the plane count, kept
 * through the base class's property helpers and copied under ObjectLock by Clone.
 */
using Newtonsoft.Json;
using SoftwareCommon.Models.Settings.UserSettings;

namespace StageXYZ.Models.Settings
{
    public class ZStackUserSettings : UserSettingsItem
    {
        public ZStackUserSettings(string name)
            : base(name)
        {
            // Defaults are 1 µm steps and 6 planes. The setters accept any value; the 0 to 100
            // step and 1 to 1000 plane limits are applied by SetZStackCommand, not here.
            Step = 1;
            Planes = 6;
        }

        /// <summary>
        /// [um]
        /// </summary>
        private double _step;
        /// <summary>
        /// [um]
        /// </summary>
        [JsonRequired]
        public double Step
        {
            get { return GetProperty(ref _step); }
            set { SetProperty(ref _step, value); }
        }

        private int _planes;
        [JsonRequired]
        public int Planes
        {
            get { return GetProperty(ref _planes); }
            set { SetProperty(ref _planes, value); }
        }

        public override object Clone()
        {
            lock (ObjectLock)
            {
                return new ZStackUserSettings(Name)
                {
                    Step = this.Step,
                    Planes = this.Planes,

                    ModifiedVersion = this.ModifiedVersion
                };
            }
        }
    }
}
