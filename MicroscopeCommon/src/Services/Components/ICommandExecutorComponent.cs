using MicroscopeCommon.Models.Commands.Executors;

namespace MicroscopeCommon.Services.Components
{
	/// <summary>
	/// Предоставляет интерфейс исполнителя команд для компонента.
	/// </summary>
	public interface ICommandExecutorComponent : IComponent
	{
		/// <summary>
		/// Возвращает исполнителя команд у данного компонента.
		/// </summary>
		ICommandExecutor CommandExecutor { get; }
	}
}
