/*
 * Forwards a directory to the time-lapse controller's SaveAllSettings and turns its returned error
 * text, or null for success, into the response.
 */
using System.Threading;
using JsonCommandServer.Services;
using MicroscopeCommon.Models.Commands;
using Newtonsoft.Json;

namespace JsonCommandServer.Models.Commands
{
    class SaveAllSettingsCommand : BaseCommand<SystemCommandExecutor>
    {
        /// <summary>
        /// The request must include Directory or it fails to parse.
        /// </summary>
        [JsonRequired] public string Directory { get; set; }

        public override IResponse Apply(SystemCommandExecutor source, CancellationToken ct)
        {
            // Null when no time-lapse controller component was among the components at dependency
            // load.
            if (source.TimeLapseControllerComponent == null)
            {
                return new BaseResponse("Time-lapse controller component not found. Cannot save settings.");
            }

            string error = source.TimeLapseControllerComponent.TimeLapseController.SaveAllSettings(Directory);

            if (error != null)
            {
                return new BaseResponse(error);
            }
            else
            {
                return new BaseResponse(null);
            }
        }
    }
}
