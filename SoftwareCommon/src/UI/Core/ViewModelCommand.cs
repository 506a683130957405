using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace SoftwareCommon.UI.Core
{
    /// <summary>
    /// A command that runs an action and is enabled only while no source disables it. Sources are keys, so
    /// several conditions can disable the same command independently; null is a valid key.
    /// </summary>
    public class ViewModelCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly HashSet<string> _disablingSources = new HashSet<string>();

        /// <summary>
        /// A command whose action ignores the command parameter.
        /// </summary>
        public ViewModelCommand(Action execute)
            : this(parameter => execute())
        {
        }

        /// <summary>
        /// A command whose action receives the command parameter.
        /// </summary>
        public ViewModelCommand(Action<object> execute)
        {
            _execute = execute;
        }

        /// <summary>
        /// Raised when the command becomes enabled or disabled.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Text shown for the command, e.g. as a menu header.
        /// </summary>
        public string Label { get; set; }

        public bool CanExecute(object parameter)
        {
            return _disablingSources.Count == 0;
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        /// <summary>
        /// Disables the command until the same source enables it again.
        /// </summary>
        public void Disable(string source = null)
        {
            if (_disablingSources.Add(source) && _disablingSources.Count == 1)
            {
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Withdraws the source's disabling; the command is enabled when no other source disables it.
        /// </summary>
        public void Enable(string source = null)
        {
            if (_disablingSources.Remove(source) && _disablingSources.Count == 0)
            {
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Enables or disables the command for the given source.
        /// </summary>
        public void SetEnable(bool enable, string source = null)
        {
            if (enable)
            {
                Enable(source);
            }
            else
            {
                Disable(source);
            }
        }
    }
}
