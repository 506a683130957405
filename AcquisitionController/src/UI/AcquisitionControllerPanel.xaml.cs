namespace AcquisitionController.UI
{
    using System;
    using System.Windows.Media.Imaging;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for AcquisitionControllerPanel.xaml
    /// </summary>
    public partial class AcquisitionControllerPanel : UserControl
    {
        /// <summary>
        /// View-model property.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel",
            typeof(AcquisitionControllerViewModel), typeof(AcquisitionControllerPanel));

        /// <summary>
        /// Image property.
        /// </summary>
        public static readonly DependencyProperty ImageProperty = DependencyProperty.Register("Image",
            typeof(BitmapImage), typeof(AcquisitionControllerPanel));
        
        /// <summary>
        /// Initializes a new instance of the AcquisitionControllerPanel class.
        /// </summary>
        /// <param name="viewModel">View-model.</param>
        /// <param name="image">Optics module image.</param>
        public AcquisitionControllerPanel(AcquisitionControllerViewModel viewModel, String image)
        {
            // The image is built before InitializeComponent so that bindings in the XAML see it at
            // load time.
            ViewModel = viewModel;
            Image = new BitmapImage();
            Image.BeginInit();
            // The path must be absolute; a relative path throws in the Uri constructor.
            Image.UriSource = new Uri(image, UriKind.Absolute);
            Image.EndInit();

            InitializeComponent();
        }
        
        /// <summary>
        /// View-model.
        /// </summary>
        public AcquisitionControllerViewModel ViewModel
        {
            get { return (AcquisitionControllerViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        /// <summary>
        /// Optics module image.
        /// </summary>
        public BitmapImage Image
        {
            get { return (BitmapImage)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }
    }
}
