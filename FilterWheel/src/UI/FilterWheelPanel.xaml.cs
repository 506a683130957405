/*
 * User control for the filter wheel, holding the view model and an image loaded from a path as
 * dependency properties for its XAML.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace FilterWheel.UI {
    /// <summary>
    /// This class is the user control of the filter wheel component.
    /// </summary>
    public partial class FilterWheelPanel : UserControl {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(FilterWheelViewModel), typeof(FilterWheelPanel));
        public static readonly DependencyProperty ImageProperty = DependencyProperty.Register("Image", typeof(BitmapImage), typeof(FilterWheelPanel));

        public FilterWheelViewModel ViewModel {
            get { return (FilterWheelViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }
        public BitmapImage Image {
            get { return (BitmapImage)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }

        /// <summary>
        /// The default constructor.
        /// </summary>
        public FilterWheelPanel(FilterWheelViewModel viewModel, string image) {
            ViewModel = viewModel;
            // A BitmapImage accepts UriSource only between BeginInit and EndInit.
            Image = new BitmapImage();
            Image.BeginInit();
            // The path must be absolute; a relative path string makes the Uri constructor throw
            // UriFormatException.
            Image.UriSource = new Uri(image, UriKind.Absolute);
            Image.EndInit();
            // Both properties are set before InitializeComponent, so they already hold values when
            // the XAML content is created.
            InitializeComponent();
        }
    }
}
