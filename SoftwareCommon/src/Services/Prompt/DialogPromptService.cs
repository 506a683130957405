/*
 * Shows message boxes captioned with the application name for errors, warnings, information and
 * yes/no questions; all four public methods go through one Show helper, and a question counts as
 * yes only on a Yes result.
 */
using System.Windows;

namespace SoftwareCommon.Services.Prompt
{
    /// <summary>
    /// Prompts the user with message boxes captioned with the application name. Messages from other
    /// threads are shown on the application's UI thread.
    /// </summary>
    public class DialogPromptService : IPromptService
    {
        private readonly string _applicationName;

        public DialogPromptService(string applicationName)
        {
            _applicationName = applicationName;
        }

        public void ShowError(string message)
        {
            Show(message, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void ShowWarning(string message)
        {
            Show(message, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public void ShowInfo(string message)
        {
            Show(message, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public bool AskYesNoQuestion(string question)
        {
            return Show(question, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        private MessageBoxResult Show(string message, MessageBoxButton buttons, MessageBoxImage image)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // Off the UI thread, the helper re-enters itself through the dispatcher's synchronous
            // Invoke, so the caller blocks until the box closes and gets its result; without a
            // current Application it shows the box on the calling thread.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                return dispatcher.Invoke(() => Show(message, buttons, image));
            }

            return MessageBox.Show(message, _applicationName, buttons, image);
        }
    }
}
