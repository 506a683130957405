/*
 * User-editable gas setpoints: target CO2 and O2 values plus flags that turn control of each gas
 * on or off, all read and written through the base class's GetProperty and SetProperty.
 */
using Newtonsoft.Json;
using SoftwareCommon.Models.Settings.UserSettings;

namespace EnvironmentControl.Services.EnvironmentController.Models
{
	public class GasSettings : BaseUserSettings
	{
		#region --Private Memmber Variables--
		private double _setCO2;
		private double _setO2;
		private bool _controlCO2;
		private bool _controlO2;
		#endregion

		#region --Public Properties--
		[JsonRequired]
		public double SetCO2
		{
			get { return GetProperty(ref _setCO2); }
			set { SetProperty(ref _setCO2, value); }
		}

		[JsonRequired]
		public double SetO2
		{
			get { return GetProperty(ref _setO2); }
			set { SetProperty(ref _setO2, value); }
		}

		[JsonRequired]
		public bool ControlCO2
		{
			get { return GetProperty(ref _controlCO2); }
			set { SetProperty(ref _controlCO2, value); }
		}

		[JsonRequired]
		public bool ControlO2
		{
			get { return GetProperty(ref _controlO2); }
			set { SetProperty(ref _controlO2, value); }
		}
		#endregion

		#region --Overrides--
		/// <summary>
		/// Copies the four values under the base ObjectLock, and ModifiedVersion too, so the clone
		/// carries the source's version.
		/// </summary>
		public override object Clone()
		{
			lock (ObjectLock)
			{
				return new GasSettings
				{
					SetCO2 = this.SetCO2,
					SetO2 = this.SetO2,
					ControlCO2 = this.ControlCO2,
					ControlO2 = this.ControlO2,
					ModifiedVersion = this.ModifiedVersion
				};
			}
		}
		#endregion


		#region --Public Methods--
		/// <summary>
		/// Builds a label from the controlled gases only, one decimal each, in the current culture.
		/// Example: CO2 5 and O2 1.2 both on gives CO2_5.0_O2_1.2, only O2 on gives O2_1.2, and
		/// neither on gives an empty string.
		/// </summary>
		public string GenerateKey()
		{
			string key = "";

			if (ControlCO2)
			{
				key += string.Format("CO2_{0:F1}", SetCO2);
			}

			if (ControlCO2 && ControlO2)
			{
				key += "_";
			}

			if (ControlO2)
			{
				key += string.Format("O2_{0:F1}", SetO2);
			}

			return key;
		}
		#endregion
	}
}
