using MicroscopeCommon.Services.Devices;
using System.Windows;
using System.Windows.Controls;

namespace MicroscopeCommon.UI
{
	/// <summary>
	/// Предоставляет контрол для отображения состояния команд.
	/// </summary>
	public partial class CommandStatePanel : UserControl
	{
		/// <summary>
		/// Registered with no metadata, so there is no default value and no change callback; the
		/// value is null until set.
		/// </summary>
		public static readonly DependencyProperty CommandStateProperty =
			DependencyProperty.Register("CommandState", typeof(CommandState), typeof(CommandStatePanel));

		/// <summary>
		/// Инициализирует контрол.
		/// </summary>
		public CommandStatePanel()
		{
		    InitializeComponent();
            // The DockPanel's data context is this control itself, so bindings inside it read
            // CommandState directly; the UserControl's own DataContext stays free for the parent
            // to set.
            ParentDockPanel.DataContext = this;
		}

		/// <summary>
		/// Возвращает или устанавливает состояние команды.
		/// </summary>
		public CommandState CommandState
		{
			get { return (CommandState)GetValue(CommandStateProperty); }
			set { SetValue(CommandStateProperty, value); }
		}
	}
}
