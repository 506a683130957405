/*
 * Groups the settings, prompt and permission services that an application hands to its parts into
 * one object, whose references are fixed once it is constructed.
 */
using SoftwareCommon.Services.PermissionManager;
using SoftwareCommon.Services.Prompt;
using SoftwareCommon.Services.SettingsManager;

namespace SoftwareCommon.Services
{
    /// <summary>
    /// The services an application hands to its parts.
    /// </summary>
    public class AppServices
    {
        /// <summary>
        /// Stores each argument as given, without null checks; the properties are read-only
        /// afterwards.
        /// </summary>
        public AppServices(ISettingsManager settingsManager, IPromptService promptService,
                           IPermissionManager permissionManager)
        {
            SettingsManager = settingsManager;
            PromptService = promptService;
            PermissionManager = permissionManager;
        }

        public ISettingsManager SettingsManager { get; }

        public IPromptService PromptService { get; }

        public IPermissionManager PermissionManager { get; }
    }
}
