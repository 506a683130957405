/*
 * Partially updates a named Z-stack: NewName, Step and Planes are optional, and only the values
 * sent are changed. Checks run in order (existence, name, step, planes), and the first failure
 * returns its message; writes happen under the settings' ObjectLock only after all checks pass.
 */
using MicroscopeCommon.Models.Commands;
using Newtonsoft.Json;
using SoftwareCommon.Models.Settings.UserSettings;
using System.ComponentModel;
using System.Threading;

namespace StageXYZ.Services.Devices.Models.Commands
{
    #region Models.Commands.Task

    internal class SetZStackCommand : BaseCommand<StageXYZDevice>
    {
        [JsonRequired]
        public string Name { get; set; }
        [DefaultValue(null)]
        public string NewName { get; set; }
        [DefaultValue(null)]
        public double? Step { get; set; }
        [DefaultValue(null)]
        public int? Planes { get; set; }

        public override IResponse Apply(StageXYZDevice source, CancellationToken ct)
        {
            var settings = source.ZStackSettings.GetItem(Name);
            if (settings == null)
            {
                return new BaseResponse(string.Format("Z-Stack settings '{0}' does not exist.", Name));
            }

            if (NewName != null)
            {
                // Uses the base UserSettingsItem.ValidateName, not
                // PositionUserSettings.ValidateName, so the position rules on file-name characters
                // and '_' are not applied here.
                string result = UserSettingsItem.ValidateName(source.ZStackSettings.Names, Name, NewName);
                if (result != null)
                {
                    return new BaseResponse(result);
                }
            }
            if (Step.HasValue)
            {
                // Inclusive bounds in micrometres: 0 and 100 pass, while 100.5 or -0.1 is
                // rejected.
                if (Step.Value < 0 || Step.Value > 100)
                {
                    return new BaseResponse(string.Format("Step value '{0}' must be between 0 and 100.", Step.Value));
                }
            }
            if (Planes.HasValue)
            {
                // Inclusive 1 to 1000: a request for 0 planes or 1001 planes is rejected before
                // anything is written.
                if (Planes.Value < 1 || Planes.Value > 1000)
                {
                    return new BaseResponse(string.Format("Planes value '{0}' must be between 1 and 1000.", Planes.Value));
                }
            }

            lock (settings.ObjectLock)
            {
                if (NewName != null)
                {
                    settings.Name = NewName;
                }
                if (Step.HasValue)
                {
                    settings.Step = Step.Value;
                }
                if (Planes.HasValue)
                {
                    settings.Planes = Planes.Value;
                }
            }

            return new BaseResponse((string)null);
        }
    }

    #endregion
}
