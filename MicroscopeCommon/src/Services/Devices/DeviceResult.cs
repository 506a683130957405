using MicroscopeCommon.Services.Drivers;

namespace MicroscopeCommon.Services.Devices
{
    /// <summary>
    /// Предостпвляет результат выполнения команды на устройстве.
    /// </summary>
    public class DeviceResult
    {
        /// <summary>
        /// Инициализирует экземпляр класса <see cref="DeviceResult"/>.
        /// </summary>
        public DeviceResult()
        {
            CommandError = null;
            DeviceError = null;
            // Time stays null when no timing was measured.
            Time = null;
            // Disconnected starts false in every constructor and is only changed afterwards
            // through its setter.
            Disconnected = false;
        }

        /// <summary>
        /// Инициализирует экземпляр класса <see cref="DeviceResult"/>.
        /// </summary>
        /// <param name="time">Время выполнения команды.</param>
        public DeviceResult(double time)
        {
            CommandError = null;
            DeviceError = null;
            Time = time;
            Disconnected = false;
        }

        /// <summary>
        /// Инициализирует экземпляр класса <see cref="DeviceResult"/>.
        /// </summary>
        /// <param name="commandError">Сообщение об ошибки.</param>
        public DeviceResult(string commandError)
        {
            // A null message would make this result look like success, so the error constructor
            // refuses it.
            if (commandError == null)
            {
                throw new System.ArgumentNullException(nameof(commandError), "Argument commandError can not be null.");
            }
            CommandError = commandError;
            DeviceError = null;
            Time = null;
            Disconnected = false;
        } 

        /// <summary>
        /// Инициализирует экземпляр класса <see cref="DeviceResult"/>.
        /// </summary>
        /// <param name="commandError">Сообщение об ошибке верхнего уровня.</param>
        /// <param name="deviceError">Сообщение об ошибки устройства.</param>
        public DeviceResult(string commandError, string deviceError)
        {
            // Both texts are required here; for a result with only a top-level error use the
            // single-argument constructor.
            if (commandError == null)
            {
                throw new System.ArgumentNullException(nameof(commandError), "Argument commandError can not be null.");
            }
            if (deviceError == null)
            {
                throw new System.ArgumentNullException(nameof(deviceError), "Atgument deviceError can not be null.");
            }
            CommandError = commandError;
            DeviceError = deviceError;
            Time = null;
            Disconnected = false;
        }

        /// <summary>
        /// Copies both error texts from the driver result as they are, so a successful driver
        /// result gives a result with no errors; the driver result must not be null.
        /// </summary>
        public DeviceResult(DriverResult result, double? time = null)
        {
            CommandError = result.CommandError;
            DeviceError = result.DeviceError;
            Time = time;
            Disconnected = false;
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
        /// Возвращает или устанавливает время выполнения команды.
        /// </summary>
        public double? Time { get; set; }

        /// <summary>
        /// Возвращает или устанавливает информацию об отключении устройства при ошибке.
        /// </summary>
        public bool Disconnected { get; set; }
    }
}
