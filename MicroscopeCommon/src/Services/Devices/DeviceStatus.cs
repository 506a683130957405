namespace MicroscopeCommon.Services.Devices
{
    /// <summary>
    /// Предоставляет текущее состояние устройства.
    /// </summary>
    public enum DeviceStatus
    {
        /// <summary>
        /// Обозначает устройство в состоянии ошибки.
        /// </summary>
        Error,

        /// <summary>
        /// Обзначает неопределенное состояние.
        /// </summary>
        Unknown,

        /// <summary>
        /// Обозначает готовность устройства к работе.
        /// </summary>
        Ready,

        /// <summary>
        /// Обозначает, что устройство занято.
        /// </summary>
        Busy
    }
}
