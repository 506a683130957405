/*
 * Tab item for photomanipulation settings that holds its view model in a WPF dependency property,
 * so it can be set or bound from XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace TimeLapseController.UI
{
    /// <summary>
    /// Interaction logic for PhotomanipulationSettingsTabItem.xaml
    /// </summary>
    public partial class PhotomanipulationSettingsTabItem : TabItem
    {
        /// <summary>
        /// Registered with no metadata, so it defaults to null and has no change callback.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
                                                                          "ViewModel",
                                                                          typeof(PhotomanipulationSettingsViewModel),
                                                                          typeof(PhotomanipulationSettingsTabItem));
        
        public PhotomanipulationSettingsTabItem()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// CLR wrapper over GetValue and SetValue; WPF bindings set the dependency property
        /// directly and do not go through this setter.
        /// </summary>
        public PhotomanipulationSettingsViewModel ViewModel
        {
            get
            {
                return (PhotomanipulationSettingsViewModel)GetValue(ViewModelProperty);
            }
            set
            {
                SetValue(ViewModelProperty, value);
            }
        }
    }
}
