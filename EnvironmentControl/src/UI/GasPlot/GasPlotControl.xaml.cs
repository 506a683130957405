/*
 * Code-behind for a WPF user control that builds its XAML content and exposes the gas plot view
 * model as a dependency property.
 */
using System.Windows;
using System.Windows.Controls;

namespace EnvironmentControl.UI.GasPlot {
    /// <summary>
    /// Interaction logic for GasPlotControl.xaml
    /// </summary>
    public partial class GasPlotControl : UserControl {

        /// <summary>
        /// The property is registered without metadata, so the value stays null until a parent
        /// assigns or binds it.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(GasPlotViewModel), typeof(GasPlotControl));
        public GasPlotViewModel ViewModel {
            get { return (GasPlotViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        public GasPlotControl() {
            this.InitializeComponent();
        }
    }
}
