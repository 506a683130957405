using System.Windows;
using System.Windows.Controls;

namespace EnvironmentControl.UI
{
    /// <summary>
    /// Interaction logic for GasStatus.xaml
    /// </summary>
    public partial class GasStatusControl : UserControl
    {
        /// <summary>
        /// The view model for this control.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(GasStatusViewModel), typeof(GasStatusControl));

        /// <summary>
        /// ViewModel is a dependency property so the hosting XAML can bind it.
        /// </summary>
        public GasStatusControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets or sets the view model for this control.
        /// </summary>
        public GasStatusViewModel ViewModel
        {
            get => (GasStatusViewModel) GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
    }
}
