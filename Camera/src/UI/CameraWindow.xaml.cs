/*
 * Code-behind for the camera window. It stores the view model and a bitmap loaded from the given
 * absolute path in dependency properties for binding. After InitializeComponent, it fills the
 * magnification, format and compression combo boxes and hosts the image viewer's control.
 */
using ImageViewer.UI;
using System;
using System.Collections.Generic;
using System.Windows;
using Com = SoftwareCommon.UI;

namespace Camera.UI
{
    public partial class CameraWindow : Window
    {
        #region Dependency Properties
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(CameraViewModel), typeof(CameraWindow));

        public CameraViewModel ViewModel
        {
            get { return (CameraViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        public static readonly DependencyProperty ImageProperty =
            DependencyProperty.Register(nameof(Image), typeof(System.Windows.Media.Imaging.BitmapImage), typeof(CameraWindow));

        public System.Windows.Media.Imaging.BitmapImage Image
        {
            get { return (System.Windows.Media.Imaging.BitmapImage)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }
        #endregion

        #region Constructors
        public CameraWindow(CameraViewModel viewModel, string image, ImageViewerContainerControl imageViewerContainerControl)
        {
            ViewModel = viewModel;
            // UriSource is set between BeginInit and EndInit as a single initialization; new Uri
            // with UriKind.Absolute throws UriFormatException for a relative path.
            Image = new System.Windows.Media.Imaging.BitmapImage();
            Image.BeginInit();
            Image.UriSource = new Uri(image, UriKind.Absolute);
            Image.EndInit();
            InitializeComponent();
            // The named controls exist only after InitializeComponent; Jetraw is offered only when
            // the device settings enable it.
            MagFactorLabelComboBoxPanel.ItemsSource = new List<string>(viewModel.MagFactors);
            FormatLabelComboBoxPanel.ItemsSource = new List<string>() { "OME-TIFF Stack" };
            var compressionList = new List<string>() { "None", "LZW" };
            if (viewModel.CanUseJetrawCompression) compressionList.Add("Jetraw");
            CompresionLabelComboBoxPanel.ItemsSource = compressionList;
            ImageViewerContainer.Content = imageViewerContainerControl;
        }
        #endregion
    }
}
