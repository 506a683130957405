/*
 * Code-behind for a WPF control that holds a PositionSettingsListBoxViewModel in its ViewModel
 * dependency property for bindings; the constructor only loads the XAML markup through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace StageXYZ.UI.PositionSettings
{
    /// <summary>
    /// Interaction logic for PositionSettingsControl.xaml
    /// </summary>
    public partial class PositionSettingsControl
    {
        public static readonly DependencyProperty ViewModelProperty
            = DependencyProperty.Register(nameof(ViewModel), typeof(PositionSettingsListBoxViewModel), typeof(PositionSettingsControl));


        public PositionSettingsControl()
        {
            InitializeComponent();
        }

        public PositionSettingsListBoxViewModel ViewModel
        {
            get { return (PositionSettingsListBoxViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }
    }
}
