/*
 * Window code-behind for the virtual hand controller. It takes the VirtualHandControllerViewModel
 * as a dependency property for bindings and gives keyboard focus to WindowContainer on creation,
 * then again whenever that element is clicked.
 */
using System.Windows;
using System.Windows.Input;
using SoftwareCommon.UI.Core;

namespace StageXYZ.UI.VirtualHandControllerWindow
{
    /// <summary>
    /// Interaction logic for VirtualHandControllerWindow.xaml
    /// </summary>
    public partial class VirtualHandControllerWindow : Window
    {
        public static readonly DependencyProperty ViewModelProperty
            = DependencyProperty.Register(nameof(ViewModel), typeof(VirtualHandControllerViewModel),
                typeof(VirtualHandControllerWindow));

        public VirtualHandControllerWindow(VirtualHandControllerViewModel viewModel)
        {
            ViewModel = viewModel;
            InitializeComponent();
            WindowContainer.Focus();
        }

        public VirtualHandControllerViewModel ViewModel
        {
            get => (VirtualHandControllerViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        private void WindowContainer_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            WindowContainer.Focus();
        }
    }
}
