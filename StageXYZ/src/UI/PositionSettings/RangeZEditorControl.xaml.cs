/*
 * Hosts the Z range editor view and exposes its view model as a registered dependency property
 * named "ViewModel", so markup can bind it and the control's own bindings can reach it.
 */
using System.Windows;
using System.Windows.Controls;


namespace StageXYZ.UI.PositionSettings
{
    /// <summary>
    /// Interaction logic for RangeZEditorControl.xaml
    /// </summary>
    public partial class RangeZEditorControl : UserControl
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof (RangeZEditorViewModel), typeof (RangeZEditorControl));


        public RangeZEditorControl()
        {
            InitializeComponent();
        }


        public RangeZEditorViewModel ViewModel
        {
            get { return (RangeZEditorViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }
    }
}
