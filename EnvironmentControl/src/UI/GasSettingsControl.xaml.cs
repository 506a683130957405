using System.Windows;
using System.Windows.Controls;

namespace EnvironmentControl.UI
{
    /// <summary>
    /// Interaction logic for GasSettings.xaml
    /// </summary>
    public partial class GasSettingsControl : UserControl
    {
        /// <summary>
        /// The view model for this control.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(GasSettingsViewModel), typeof(GasSettingsControl));

        /// <summary>
        /// ViewModel is a dependency property so the hosting XAML can bind it.
        /// </summary>
        public GasSettingsControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets or sets the view model for this control.
        /// </summary>
        public GasSettingsViewModel ViewModel
        {
            get => (GasSettingsViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
    }
}
