using SoftwareCommon.Services.Prompt;

namespace MicroscopeTests
{
    /// <summary>
    /// Headless prompts: nothing is shown and every question is answered no.
    /// </summary>
    internal sealed class TestPromptService : IPromptService
    {
        public void ShowError(string message) { }

        public void ShowWarning(string message) { }

        public void ShowInfo(string message) { }

        public bool AskYesNoQuestion(string question) => false;
    }
}
