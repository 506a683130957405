using System.Windows;

namespace EnvironmentControl.UI
{
    public partial class EnvironmentControlWindow
    {
        /// <summary>
        /// The view model for this window.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(EnvironmentControlViewModel), typeof(EnvironmentControlWindow));

        /// <summary>
        /// ViewModel is set before InitializeComponent so that bindings resolved while loading
        /// already find it.
        /// </summary>
        public EnvironmentControlWindow(EnvironmentControlViewModel environmentControlViewModel)
        {
            ViewModel = environmentControlViewModel;
            InitializeComponent();
        }

        /// <summary>
        /// Gets or sets the view model for this window.
        /// </summary>
        public EnvironmentControlViewModel ViewModel
        {
            get => (EnvironmentControlViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
    }
}
