namespace MicroscopeCommon.Services.Devices
{
	/// <summary>
	/// Предоставляет статус выполнения команды.
	/// </summary>
	public enum CommandStatus
	{
		/// <summary>
		/// Обозначает, что команда выполняется.
		/// </summary>
		Running,

		/// <summary>
		/// Обозначает, что команда выполнилась без ошибок.
		/// </summary>
		Success,

		/// <summary>
		/// Обозначает, что была ошибка при выполнении команды.
		/// </summary>
		Error
	}
}
