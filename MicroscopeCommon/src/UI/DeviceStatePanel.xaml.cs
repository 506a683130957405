using System.Windows;
using System.Windows.Controls;
using MicroscopeCommon.Services.Devices;

namespace MicroscopeCommon.UI
{
	/// <summary>
	/// Предоставляет контрол для отображения состояния устройства.
	/// </summary>
	public partial class DeviceStatePanel : UserControl
	{
		/// <summary>
		/// No property metadata is given, so the property starts as null and setting it triggers
		/// nothing beyond binding updates.
		/// </summary>
		public static readonly DependencyProperty DeviceStateProperty =
			DependencyProperty.Register("DeviceState", typeof(DeviceState), typeof(DeviceStatePanel));

		/// <summary>
		/// Инициализирует контрол.
		/// </summary>
		public DeviceStatePanel()
		{
			InitializeComponent();
		    // The DockPanel binds to this control, not to the inherited context, so DeviceState is
		    // reachable by plain path bindings while the UserControl's DataContext stays with the
		    // parent.
		    ParentDockPanel.DataContext = this;
		}

		/// <summary>
		/// Возвращает или устанавливает состояние устройства.
		/// </summary>
		public DeviceState DeviceState
		{
			get { return (DeviceState)GetValue(DeviceStateProperty); }
			set { SetValue(DeviceStateProperty, value); }
		}
	}
}
