using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SoftwareCommon.UI.Core
{
    /// <summary>
    /// Base of the view models: change notification and validation of registered properties. A registered
    /// property is validated whenever its change is notified; while its validator returns a message it is
    /// invalid, its error is reported through <see cref="INotifyDataErrorInfo"/> and its commands are disabled
    /// (with the property name as disabling source).
    /// </summary>
    public abstract class BaseViewModel : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        private readonly Dictionary<string, PropertyRegistration> _registrations = new Dictionary<string, PropertyRegistration>();
        private readonly Dictionary<string, string> _errors = new Dictionary<string, string>();

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// True while any registered property is invalid.
        /// </summary>
        public bool HasErrors => _errors.Count > 0;

        /// <summary>
        /// The error message of the property (none when valid), or all messages for a null or empty name.
        /// </summary>
        public IEnumerable GetErrors(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                return _errors.Values.ToList();
            }

            return _errors.TryGetValue(propertyName, out var error) ? new[] { error } : Array.Empty<string>();
        }

        /// <summary>
        /// Assigns the field and notifies the change.
        /// </summary>
        protected void SetProperty<T>(string propertyName, ref T field, T value)
        {
            field = value;
            OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Assigns the field and notifies the change of the calling property.
        /// </summary>
        protected void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            SetProperty(propertyName, ref field, value);
        }

        /// <summary>
        /// Raises PropertyChanged; a registered property and the properties depending on it are validated.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            if (propertyName != null && _registrations.TryGetValue(propertyName, out var registration))
            {
                ValidateProperty(propertyName);
                foreach (var dependentProperty in registration.DependentProperties.ToList())
                {
                    ValidateProperty(dependentProperty);
                }
            }
        }

        /// <summary>
        /// Registers a property for validation. The commands are disabled while the property is invalid; the
        /// properties in dependsOnProperties are re-validated whenever this property changes.
        /// Registering a name again adds to its registration.
        /// </summary>
        protected void RegisterProperty(string propertyName, Func<string> validator = null,
                                        IEnumerable<ViewModelCommand> commands = null,
                                        IEnumerable<string> dependsOnProperties = null)
        {
            if (!_registrations.TryGetValue(propertyName, out var registration))
            {
                registration = new PropertyRegistration();
                _registrations.Add(propertyName, registration);
            }

            if (validator != null)
            {
                registration.Validator = validator;
            }

            if (commands != null)
            {
                registration.Commands.AddRange(commands);
            }

            if (dependsOnProperties != null)
            {
                registration.DependentProperties.AddRange(dependsOnProperties);
            }
        }

        /// <summary>
        /// Registers a property whose change re-validates the given properties.
        /// </summary>
        protected void RegisterProperty(string propertyName, Func<string> validator, IEnumerable<string> dependsOnProperties)
        {
            RegisterProperty(propertyName, validator, null, dependsOnProperties);
        }

        /// <summary>
        /// Registers a property that disables one command while invalid.
        /// </summary>
        protected void RegisterProperty(string propertyName, Func<string> validator, ViewModelCommand command)
        {
            RegisterProperty(propertyName, validator, new[] { command }, null);
        }

        /// <summary>
        /// Registers a property whose change re-validates one other property.
        /// </summary>
        protected void RegisterProperty(string propertyName, Func<string> validator, string dependsOnProperty)
        {
            RegisterProperty(propertyName, validator, null, new[] { dependsOnProperty });
        }

        /// <summary>
        /// Runs the validation of a registered property and updates its error and its commands.
        /// </summary>
        protected void ValidateProperty(string propertyName)
        {
            if (propertyName == null || !_registrations.TryGetValue(propertyName, out var registration))
            {
                return;
            }

            var error = GetPropertyError(propertyName, registration.Validator);
            _errors.TryGetValue(propertyName, out var oldError);
            var hadErrors = HasErrors;
            if (error == null)
            {
                _errors.Remove(propertyName);
            }
            else
            {
                _errors[propertyName] = error;
            }

            foreach (var command in registration.Commands)
            {
                command.SetEnable(error == null, propertyName);
            }

            OnPropertyValidated(propertyName, error);

            if (oldError != error)
            {
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            }

            if (hadErrors != HasErrors)
            {
                OnPropertyChanged(nameof(HasErrors));
            }
        }

        /// <summary>
        /// Validates every registered property.
        /// </summary>
        protected void ValidateAll()
        {
            foreach (var propertyName in _registrations.Keys.ToList())
            {
                ValidateProperty(propertyName);
            }
        }

        /// <summary>
        /// The error message of a registered property, or null when it is valid.
        /// </summary>
        private protected virtual string GetPropertyError(string propertyName, Func<string> validator)
        {
            return validator?.Invoke();
        }

        /// <summary>
        /// Called after a registered property was validated.
        /// </summary>
        private protected virtual void OnPropertyValidated(string propertyName, string error)
        {
        }

        private sealed class PropertyRegistration
        {
            public Func<string> Validator { get; set; }

            public List<ViewModelCommand> Commands { get; } = new List<ViewModelCommand>();

            public List<string> DependentProperties { get; } = new List<string>();
        }
    }
}
