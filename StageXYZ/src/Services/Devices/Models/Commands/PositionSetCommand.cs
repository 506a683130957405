/*
 * Partially updates a named stored position: every field except Name is optional, and only the
 * fields sent are changed. Apply checks in a fixed order (existence, new name, then X, Y and Z
 * against the device) and returns the first error as the message. Values are written under the
 * settings' ObjectLock only after every check passes, so a rejected request changes nothing, not
 * even the name.
 */
using MicroscopeCommon.Models.Commands;
using Newtonsoft.Json;
using StageXYZ.Models.Settings;
using System.ComponentModel;
using System.Threading;

namespace StageXYZ.Services.Devices.Models.Commands
{
    #region Models.Commands.Task

    internal class PositionSetCommand : BaseCommand<StageXYZDevice>
    {
        [JsonRequired]
        public string Name { get; set; }
        [DefaultValue(null)]
        public string NewName { get; set; }
        [DefaultValue(null)]
        public double? PositionX { get; set; }
        [DefaultValue(null)]
        public double? PositionY { get; set; }
        [DefaultValue(null)]
        public double? PositionZ { get; set; }
        [DefaultValue(null)]
        public bool? SkipPosition { get; set; }

        public override IResponse Apply(StageXYZDevice source, CancellationToken ct)
        {
            var settings = source.PositionSettings.GetItem(Name);
            if (settings == null)
            {
                return new BaseResponse(string.Format("Position settings '{0}' does not exist.", Name));
            }

            // Renaming uses PositionUserSettings.ValidateName, so file-name characters and '_' are
            // refused on top of whatever the base check refuses.
            if (NewName != null)
            {
                string result = PositionUserSettings.ValidateName(source.PositionSettings.Names, Name, NewName);
                if (result != null)
                {
                    return new BaseResponse(result);
                }
            }

            string resultX = null;
            string resultY = null;
            string resultZ = null;
            if (PositionX.HasValue)
            {
                resultX = source.ValidatePositionX(PositionX.Value);
            }
            if (PositionY.HasValue)
            {
                resultY = source.ValidatePositionY(PositionY.Value);
            }
            if (PositionZ.HasValue)
            {
                resultZ = source.ValidatePositionZ(PositionZ.Value);
            }

            // All three device checks run first, and the first non-null message in X, Y, Z order
            // is reported. Example: X accepted, Y and Z both rejected returns only Y's message.
            string resultXYZ = resultX ?? resultY ?? resultZ;
            if (resultXYZ != null)
            {
                return new BaseResponse(resultXYZ);
            }

            lock (settings.ObjectLock)
            {
                if (NewName != null)
                {
                    settings.Name = NewName;
                }
                if (PositionX.HasValue)
                {
                    settings.PositionX = PositionX.Value;
                }
                if (PositionY.HasValue)
                {
                    settings.PositionY = PositionY.Value;
                }
                if (PositionZ.HasValue)
                {
                    settings.PositionZ = PositionZ.Value;
                }
                // SkipPosition is a plain flag and passes through no validation.
                if (SkipPosition.HasValue)
                {
                    settings.SkipPosition = SkipPosition.Value;
                }
            }

            return new BaseResponse((string)null);
        }
    }

    #endregion
}
