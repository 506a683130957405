/*
 * Code-behind for a WPF user control that builds its XAML content and exposes a PID controller
 * view model as a dependency property.
 */
using System.Windows;
using System.Windows.Controls;

namespace EnvironmentControl.UI {
    /// <summary>
    /// Interaction logic for PIDControllerControl.xaml
    /// </summary>
    public partial class PIDControllerControl : UserControl {

        /// <summary>
        /// No metadata is given, so the property defaults to null until it is set or bound.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(PIDControllerViewModel), typeof(PIDControllerControl));
        public PIDControllerViewModel ViewModel {
            get { return (PIDControllerViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        public PIDControllerControl() {
            this.InitializeComponent();
        }
    }
}
