using System;

namespace MicroscopeCommon.Services.Devices
{
	/// <summary>
	/// Предоставляет состояние команды.
	/// </summary>
	public class CommandState : IEquatable<CommandState>
	{
		private CommandStatus commandStatus;
		private string commandName;
		private string errorMessage;
		private double? time;

		/// <summary>
		/// Инициализирует новый экземпляр класса <see cref="CommandState"/>.
		/// </summary>
		/// <param name="commandStatus">Статус команды.</param>
		/// <param name="commandName">Имя команды.</param>
		public CommandState(CommandStatus commandStatus, string commandName)
			: this(commandStatus, commandName, null, null)
		{
		}

		/// <summary>
		/// Инициализирует новый экземпляр класса <see cref="CommandState"/>.
		/// </summary>
		/// <param name="commandStatus">Статус команды.</param>
		/// <param name="commandName">Имя команды.</param>
		/// <param name="time">Время выполнения комады.</param>
		public CommandState(CommandStatus commandStatus, string commandName, double? time)
			: this(commandStatus, commandName, time, null)
		{
		}

		/// <summary>
		/// Инициализирует новый экземпляр класса <see cref="CommandState"/>.
		/// </summary>
		/// <param name="commandStatus">Статус команды.</param>
		/// <param name="commandName">Имя команды.</param>
		/// <param name="errorMessage">Сообщение об ошибки.</param>
		public CommandState(CommandStatus commandStatus, string commandName, string errorMessage)
            : this(commandStatus, commandName, null, errorMessage)
		{
		}

		/// <summary>
		/// Инициализирует новый экземпляр класса <see cref="CommandState"/>.
		/// </summary>
		/// <param name="commandStatus">Статус команды.</param>
		/// <param name="commandName">Имя команды.</param>
		/// <param name="time">Время выполнения комады.</param>
		/// <param name="errorMessage">Сообщение об ошибки.</param>
		public CommandState(CommandStatus commandStatus, string commandName, double? time, string errorMessage)
		{
			// A null name would break Label and the equality checks, so it is refused up front.
			if (commandName == null)
			{
				throw new ArgumentNullException(nameof(commandName), "CommandName can not be null.");
			}
			// An error message is required exactly when the status is Error and forbidden
			// otherwise, so ErrorMessage is non-null only for failed commands.
			if (commandStatus == CommandStatus.Error)
			{
				if (errorMessage == null)
				{
					throw new ArgumentNullException(nameof(errorMessage),
                        "Error message can not be null is commandStatus is Error");
				}
			}
			else
			{
				if (errorMessage != null)
				{
					throw new ArgumentException(
						"Error message can only have non-null value if commandStatus is Error",
						nameof(errorMessage));
				}
			}

			this.commandStatus = commandStatus;
			this.commandName = commandName;
			this.errorMessage = errorMessage;
		    // Time may be null for any status; Label then shows only the name.
		    this.time = time;
		}

		/// <summary>
		/// Возвращает имя команды.
		/// </summary>
		public string CommandName
		{
			get { return commandName; }
		}

		/// <summary>
		/// Возвращает статус команды.
		/// </summary>
		public CommandStatus Status
		{
			get { return commandStatus; }
		}

		/// <summary>
		/// Возвращает время выполнения команды.
		/// </summary>
		public double? Time
		{
		    get { return time; }
		}

		/// <summary>
		/// Возвращает сообщение об ошибки.
		/// </summary>
		public string ErrorMessage
		{
			get { return errorMessage; }
		}

		/// <summary>
		/// Возвращает подпись команды.
		/// </summary>
		public string Label
		{ 
			get 
			{
                if (!Time.HasValue)
                    return CommandName;
               // Time is rounded to whole milliseconds for display, e.g. name "Move" with 12.6
               // gives "Move (13 ms)".
               return CommandName + String.Format(" ({0} ms)", Math.Round(time.Value));
			}
		}

        /// <summary>
        /// Проверка на равенство.
        /// </summary>
        /// <param name="obj">Объект для сравнения.</param>
        /// <returns>True - если объекты равны.</returns>
		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			if (Object.ReferenceEquals(this, obj))
				return true;
			var cs = obj as CommandState;
			if (cs == null)
				return false;
            // All four fields take part, so two states that differ only in time are not equal.
            return commandName == cs.CommandName && commandStatus == cs.Status && errorMessage == cs.ErrorMessage && time == cs.Time;
		}

		/// <summary>
		/// Проверка на равенство.
		/// </summary>
		/// <param name="cs">Объект для сравнения.</param>
		/// <returns>True - если объекты равны.</returns>
		public bool Equals(CommandState cs)
		{
			if (cs == null)
				return false;
			if (Object.ReferenceEquals(this, cs))
				return true;
			return commandName == cs.CommandName && commandStatus == cs.Status && errorMessage == cs.ErrorMessage && time == cs.Time;
		}

		/// <summary>
		/// Возвращает хэш в котором содержатся данные состояния.
		/// </summary>
		/// <returns>Возвращает хэш.</returns>
		public override int GetHashCode()
		{
			// Both branches give the same string when the message is null, since null concatenates
			// as empty; the split only skips that term.
			if (errorMessage == null)
			{
				// The hash joins the same fields Equals compares; a null time renders as an empty
				// string, so equal states always hash alike.
				return (commandName + commandStatus.ToString() + time.ToString()).GetHashCode();
			}

			return (commandName + commandStatus.ToString() + errorMessage + time.ToString()).GetHashCode();
		}
	}
}
