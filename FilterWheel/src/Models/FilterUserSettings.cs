/*
 * Holds one stored filter entry whose own value is a wheel position. The position starts at 1 for
 * new entries, and Clone copies it together with the name and modified version.
 */
using Newtonsoft.Json;
using SoftwareCommon.Models.Settings.UserSettings;

namespace FilterWheel.Models {
    /// <summary>
    /// Subclass of UserSettingsItem that holds filter wheel settings.
    /// </summary>
    public class FilterUserSettings : UserSettingsItem {
        private int _position;

        public FilterUserSettings(string name) : base(name) {
            Position = 1;
        }

        [JsonRequired]
        public int Position {
            get { return GetProperty(ref _position); }
            set { SetProperty(ref _position, value); }
        }

        public override object Clone() {
            // The copy is taken inside the base item's ObjectLock.
            lock (ObjectLock) {
                return new FilterUserSettings(Name) {
                    Position = Position,
                    ModifiedVersion = ModifiedVersion
                };
            }
        }
    }
}
