namespace MicroscopeCommon.Services.Drivers
{
    /// <summary>
    /// Предостпвляет результат выполнения команды на устройстве.
    /// </summary>
    public class DriverResult
    {
        /// <summary>
        /// Инициализирует экземпляр класса <see cref="DriverResult"/>.
        /// </summary>
        public DriverResult()
        {
            CommandError = null;
            DeviceError = null;
        }

        /// <summary>
        /// Инициализирует экземпляр класса <see cref="DriverResult"/>.
        /// </summary>
        /// <param name="commandError">Сообщение об ошибке верхнего уровня.</param>
        public DriverResult(string commandError)
        {
            if (commandError == null)
            {
                throw new System.ArgumentNullException(nameof(commandError),
                    "Argument commandError can not be null.");
            }
            CommandError = commandError;
            DeviceError = null;
        }

        /// <summary>
        /// Инициализирует экземпляр класса <see cref="DriverResult"/>.
        /// </summary>
        /// <param name="commandError">Сообщение об ошибке верхнего уровня.</param>
        /// <param name="deviceError">Сообщение об ошибки устройства.</param>
        public DriverResult(string commandError, string deviceError)
        {
            if (commandError == null)
            {
                throw new System.ArgumentNullException(nameof(commandError),
                    "Argument commandError can not be null.");
            }
            if (deviceError == null)
            {
                throw new System.ArgumentNullException(nameof(deviceError),
                    "Atgument deviceError can not be null.");
            }
            CommandError = commandError;
            DeviceError = deviceError;
        }

        /// <summary>
        /// Возвращает сообщение об ошибке верхнего уровня.
        /// </summary>
        public string CommandError { get; }

        /// <summary>
        /// Возвращает сообщение об ошибки устройства.
        /// </summary>
        public string DeviceError { get; }

        /// <summary>
        /// Either text alone marks an error; IsError is always the negation of IsSuccess.
        /// </summary>
        public bool IsError => CommandError != null | DeviceError != null;
        public bool IsSuccess => CommandError == null && DeviceError == null;

        /// <summary>
        /// Each call returns a new instance with both errors null.
        /// </summary>
        public static DriverResult ResultSuccess()
        {
            return new DriverResult();
        }

        public static DriverResult ResultDeviceError(string error)
        {
            // Null is refused because it would produce a result that reads as success.
            if (error == null)
            {
                throw new System.ArgumentNullException(nameof(error),
                    "Argument can not be null.");
            }
            // A device error puts the same text in both fields, so CommandError is non-null for
            // every error result and code that reads only CommandError still sees it.
            return new DriverResult(error, error);
        }

        public static DriverResult ResultCommandError(string error)
        {
            if (error == null)
            {
                throw new System.ArgumentNullException(nameof(error),
                    "Argument can not be null.");
            }
            // A command error leaves DeviceError null, which tells it apart from a device error.
            return new DriverResult(error);
        }
    }
}
