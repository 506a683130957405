/*
 * WPF user control for the range XY editor. It exposes its view model through a dependency
 * property so that XAML can bind it.
 */
using System.Windows;
using System.Windows.Controls;

namespace StageXYZ.UI.PositionSettings
{
    /// <summary>
    /// Interaction logic for RangeXYEditorControl.xaml
    /// </summary>
    public partial class RangeXYEditorControl : UserControl
    {
        public RangeXYEditorControl()
        {
            InitializeComponent();
        }
        public RangeXYEditorViewModel ViewModel
        {
            get => (RangeXYEditorViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
        /// <summary>
        /// The property is registered without metadata, so its default is null and no change
        /// callback runs.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
      DependencyProperty.Register(nameof(ViewModel), typeof(RangeXYEditorViewModel), typeof(RangeXYEditorControl));
    }
}
