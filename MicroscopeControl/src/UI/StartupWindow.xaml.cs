/*
 * Shows the startup view model, held in a ViewModel dependency property so the window's XAML can
 * bind through it.
 */
using System.Windows;

namespace MicroscopeControl.UI
{
    /// <summary>
    /// Interaction logic for StartupWindow.xaml
    /// </summary>
    public partial class StartupWindow : Window
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel), typeof(StartupViewModel), typeof(StartupWindow));

        public StartupWindow(StartupViewModel viewModel)
        {
            // Assigned before InitializeComponent, so the value is present when the XAML loads.
            ViewModel = viewModel;

            InitializeComponent();
        }

        public StartupViewModel ViewModel
        {
            get => (StartupViewModel) GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
    }
}
