using System;

namespace MicroscopeCommon.Services.Devices
{
	/// <summary>
	/// Предоставляет текущее состояние устройства.
	/// </summary>
	public class DeviceState : IEquatable<DeviceState>
	{
        private DeviceStatus deviceStatus;
		private string errorMessage;

		/// <summary>
		/// Инициализирует новый экземпляр класса <see cref="DeviceState"/>.
		/// </summary>
		/// <param name="deviceStatus">Статус устройства.</param>
		/// <param name="errorMessage">Текст последней ошибки.</param>
        public DeviceState(DeviceStatus deviceStatus, string errorMessage = null)
		{
            // A message is required exactly for Error and forbidden for Unknown, Ready and Busy,
            // so ErrorMessage is non-null only in the error state.
            if (deviceStatus == DeviceStatus.Error)
			{
				if (errorMessage == null)
				{
                    throw new ArgumentNullException(nameof(errorMessage),
                        "Error message can not be null is status is Error or HardwareError");
				}
			}
			else
			{
				if (errorMessage != null)
				{
					throw new ArgumentException(
                        "Error message can only have non-null value if status is Error or HardwareError",
						nameof(errorMessage));
				}
			}
            this.deviceStatus = deviceStatus;
			this.errorMessage = errorMessage;
		}

		/// <summary>
		/// Возвращает статус устройства.
		/// </summary>
		public DeviceStatus Status
		{
			get { return deviceStatus; }
		}

		/// <summary>
		/// Возвращает детали последней ошибки.
		/// </summary>
		public string ErrorMessage
		{ 
			get { return errorMessage; }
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
			var ds = obj as DeviceState;
			if (ds == null)
				return false;
			// Two error states with different messages are unequal, so a new error text counts as
			// a change.
			return deviceStatus == ds.Status && errorMessage == ds.ErrorMessage;
		}

		/// <summary>
		/// Проверка на равенство.
		/// </summary>
		/// <param name="ds">Объект для сравнения.</param>
		/// <returns>True - если объекты равны.</returns>
		public bool Equals(DeviceState ds)
		{
			if (ds == null)
				return false;
			if (Object.ReferenceEquals(this, ds))
				return true;
			return deviceStatus == ds.Status && errorMessage == ds.ErrorMessage;
		}

		/// <summary>
		/// Возвращает хэш в котором содержатся данные состояния.
		/// </summary>
		/// <returns>Возвращает хэш.</returns>
		public override int GetHashCode()
		{
			if (errorMessage == null)
			{
				// Hashes only the status name when there is no message; states that Equals treats
				// as equal always produce the same string and so the same hash.
				return deviceStatus.ToString().GetHashCode();
			}
			return (deviceStatus.ToString() + ErrorMessage).GetHashCode();
		}
	}
}
