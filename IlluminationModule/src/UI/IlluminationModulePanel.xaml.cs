/*
 * Code-behind for the illumination panel. The constructor stores the view model and loads the
 * image from an absolute path before the XAML initializes, so the bindings see both values. A
 * button swaps which of the two settings sub-panels is shown.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace IlluminationModule.UI
{
    /// <summary>
    /// Contains the light sheet settings and the position alignment settings of the illumination module.
    /// </summary>
    public partial class IlluminationModulePanel
    {
        #region Dependency properties

        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            "ViewModel", typeof(IlluminationModuleViewModel), typeof(IlluminationModulePanel));

        public static readonly DependencyProperty ImageProperty = DependencyProperty.Register(
            "Image", typeof(BitmapImage), typeof(IlluminationModulePanel));

        #endregion

        #region Properties

        public IlluminationModuleViewModel ViewModel
        {
            get { return (IlluminationModuleViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        public BitmapImage Image
        {
            get { return (BitmapImage)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }

        #endregion

        public IlluminationModulePanel(IlluminationModuleViewModel viewModel, string image)
        {
            ViewModel = viewModel;

            // Create image from path
            Image = new BitmapImage();
            Image.BeginInit();
            // UriKind.Absolute makes a relative path throw here, so the settings manager must
            // supply a full path or URI.
            Image.UriSource = new Uri(image, UriKind.Absolute);
            Image.EndInit();

            // Called after ViewModel and Image are set, so the XAML bindings resolve against
            // values that already exist.
            InitializeComponent();
        }

        /// <summary>
        /// Only Visible is checked for. A position alignment panel that is Hidden or Collapsed is
        /// made Visible, and the light sheet panel is hidden. Hidden, not Collapsed, keeps each
        /// panel's layout space.
        /// </summary>
        private void SwitchPanelsButtonOnClick(object sender, RoutedEventArgs e)
        {
            if (PositionAlignmentSettingsPanel.Visibility == Visibility.Visible)
            {
                PositionAlignmentSettingsPanel.Visibility = Visibility.Hidden;
                LightSheetSettingsPanel.Visibility = Visibility.Visible;
            }
            else
            {
                LightSheetSettingsPanel.Visibility = Visibility.Hidden;
                PositionAlignmentSettingsPanel.Visibility = Visibility.Visible;
            }
        }
    }
}
