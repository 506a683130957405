namespace SoftwareCommon.Services.Prompt
{
    /// <summary>
    /// Tells the user of errors, warnings and information, and asks yes/no questions.
    /// </summary>
    public interface IPromptService
    {
        void ShowError(string message);

        void ShowWarning(string message);

        void ShowInfo(string message);

        bool AskYesNoQuestion(string question);
    }
}
