/*
 * Code-behind for a WPF control that exposes its CenterXYZEditorViewModel through the ViewModel
 * dependency property for bindings; the constructor only loads the XAML markup through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace StageXYZ.UI.PositionSettings
{
    /// <summary>
    /// Interaction logic for CenterXYZEditorControl.xaml
    /// </summary>
    public partial class CenterXYZEditorControl
    {
        public static readonly DependencyProperty ViewModelProperty
            = DependencyProperty.Register(nameof(ViewModel), typeof (CenterXYZEditorViewModel), typeof (CenterXYZEditorControl));

        public CenterXYZEditorControl()
        {
            InitializeComponent();
        }

        public CenterXYZEditorViewModel ViewModel
        {
            get { return (CenterXYZEditorViewModel) GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }
    }
}
