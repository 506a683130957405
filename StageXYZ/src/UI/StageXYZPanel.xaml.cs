/*
 * Hosts the stage panel as a WPF user control that carries a StageXYZViewModel and a BitmapImage
 * as dependency properties for its markup to bind. The constructor loads the image from the given
 * path before the XAML is built.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace StageXYZ.UI
{
    public partial class StageXYZPanel : UserControl
    {
        public static readonly DependencyProperty ViewModelProperty
            = DependencyProperty.Register(nameof(StageXYZPanel.ViewModel), typeof(StageXYZViewModel),
                typeof(StageXYZPanel));

        public static readonly DependencyProperty ImageProperty
            = DependencyProperty.Register(nameof(StageXYZPanel.Image), typeof(BitmapImage),
                typeof(StageXYZPanel));

        public StageXYZPanel(StageXYZViewModel viewModel, string image)
        {
            ViewModel = viewModel;
            Image = new BitmapImage();
            Image.BeginInit();
            // The string must be an absolute URI; a relative path makes the Uri constructor throw.
            // UriSource is set between BeginInit and EndInit, which BitmapImage requires.
            Image.UriSource = new System.Uri(image, System.UriKind.Absolute);
            Image.EndInit();

            InitializeComponent();
        }

        public StageXYZViewModel ViewModel
        {
            get { return (StageXYZViewModel) GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        public BitmapImage Image
        {
            get { return (BitmapImage) GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }

    }
}
