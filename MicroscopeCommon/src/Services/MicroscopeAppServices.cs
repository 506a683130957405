/*
 * Extends the shared AppServices with a settings manager typed for the microscope, so view models
 * and services here can reach the microscope-specific loaders without casting.
 */
using MicroscopeCommon.Services.SettingsManager;
using SoftwareCommon.Services;
using SoftwareCommon.Services.PermissionManager;
using SoftwareCommon.Services.Prompt;

namespace MicroscopeCommon.Services
{
    public class MicroscopeAppServices : AppServices
    {
        public MicroscopeAppServices(IMicroscopeSettingsManager settingsManager,
                                     IPromptService promptService,
                                     IPermissionManager permissionManager) : base(settingsManager,
                                                                                  promptService,
                                                                                  permissionManager)
        {
            SettingsManager = settingsManager;
        }

        /// <summary>
        /// The same instance passed to the base constructor, kept again under its narrower
        /// IMicroscopeSettingsManager type.
        /// </summary>
        public IMicroscopeSettingsManager SettingsManager { get; }
    }
}
