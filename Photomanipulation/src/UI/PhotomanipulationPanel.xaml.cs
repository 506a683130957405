/*
 * Builds a panel that holds a view model and a bitmap loaded from an absolute path or URI string.
 * It also fills a combo box with the region type names that RegionSettingsViewModel parses back
 * into RegionType.
 */
using Photomanipulation.Models;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Photomanipulation.UI
{
    /// <summary>
    /// Interaction logic for PhotomanipulationPanel.xaml
    /// </summary>
    public partial class PhotomanipulationPanel : UserControl
    {
        public PhotomanipulationPanel(PhotomanipulationViewModel viewModel, string image)
        {
            ViewModel = viewModel;

            // BeginInit and EndInit bracket the UriSource assignment. UriKind.Absolute makes a
            // relative path such as images\a.png throw UriFormatException. Both properties are
            // assigned before InitializeComponent, so they already hold values when the markup's
            // elements are built.
            Image = new BitmapImage();
            Image.BeginInit();
            Image.UriSource = new System.Uri(image, System.UriKind.Absolute);
            Image.EndInit();

            InitializeComponent();

            // Enum.GetNames yields "Point" and "Line", the same text Convert.ToString produces for
            // TypeEdit in the view model.
            TypeLabelComboBoxPanel.ItemsSource = Enum.GetNames(typeof(RegionType)).ToList();
        }

        #region Dependency Properties

        /// <summary>
        /// Registered without metadata, so the value stays null until the constructor assigns it.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(PhotomanipulationViewModel), typeof(PhotomanipulationPanel));
        public PhotomanipulationViewModel ViewModel
        {
            get { return (PhotomanipulationViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        public static readonly DependencyProperty ImageProperty = DependencyProperty.Register(nameof(Image), typeof(BitmapImage), typeof(PhotomanipulationPanel));
        public BitmapImage Image
        {
            get { return (BitmapImage)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }

        #endregion Dependency Properties
    }
}
