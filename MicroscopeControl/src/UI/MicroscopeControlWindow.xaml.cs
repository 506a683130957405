/*
 * Builds the main window from the panels and menu items passed to the constructor. Each panel goes
 * into one of three tab controls according to its PanelLocation. Locations that share a tab name
 * are merged side by side into one tab, and the time-lapse panel goes into its own container.
 * Filter wheel tabs start hidden and are shown through checkable entries under a _View menu. Those
 * entries are placed by the same path-walking AddMenuItem that places the supplied menu items. A
 * location may hold at most one panel; a duplicate throws during construction.
 */
using MicroscopeCommon.UI.ComponentUIBundle;
using SoftwareCommon.Resources.Converters;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;

namespace MicroscopeControl.UI
{
    /// <summary>
    /// Interaction logic for MicroscopeControlWindow.xaml
    /// </summary>
    internal partial class MicroscopeControlWindow : Window
    {
        /// <summary>
        /// Backing store for ViewModel, so the window's XAML can bind to the view model.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel), typeof(MicroscopeControlViewModel), typeof(MicroscopeControlWindow));

        public MicroscopeControlWindow(
            MicroscopeControlViewModel viewModel,
            ReadOnlyCollection<PanelInfo> panels,
            ReadOnlyCollection<MenuItemInfo> menuItems)
        {
            // Assigned before InitializeComponent, so the value is already present when the XAML
            // elements are created.
            ViewModel = viewModel;

            InitializeComponent();

            // Order matters: the first panel of a tab name creates the tab, a later one with the
            // same name is put beside it, so IlluminationModuleTabLeft comes before
            // IlluminationModuleTabRight and EmissionFilterWheelTabLeft before
            // EmissionFilterWheelTabRight.
            AddPanelToTab(TabControlColumn1, panels, PanelLocation.IlluminationModuleTabLeft);
            AddPanelToTab(TabControlColumn1, panels, PanelLocation.IlluminationModuleTabRight);
            AddPanelToTab(TabControlColumn1, panels, PanelLocation.PhotomanipulationTab);
            AddPanelToTab(TabControlColumn1, panels, PanelLocation.IlluminationFilterWheelTab);
            AddPanelToTab(TabControlColumn2, panels, PanelLocation.AcquisitionControllerTab);
            AddPanelToTab(TabControlColumn3, panels, PanelLocation.StageXYZTab);
            AddPanelToTab(TabControlColumn3, panels, PanelLocation.EmissionFilterWheelTabLeft);
            AddPanelToTab(TabControlColumn3, panels, PanelLocation.EmissionFilterWheelTabRight);
            // The time-lapse panel sits outside the tab controls, in TimeLapseControllerContainer.
            AddTimeLapseControllerPanel(panels);

            // Each menu item is placed at the end of its Location path of menu header names.
            foreach (var menuItemInfo in menuItems) AddMenuItem(menuItemInfo.Location, menuItemInfo.MenuItem);
        }

        public MicroscopeControlViewModel ViewModel
        {
            get => (MicroscopeControlViewModel) GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// Does nothing when no panel has this location and throws when two or more do. A panel
        /// whose tab name is new gets a new tab. A panel whose tab name already has a tab is placed
        /// beside that tab's existing content.
        /// </summary>
        private void AddPanelToTab(TabControl tabControl, ReadOnlyCollection<PanelInfo> panels, PanelLocation location)
        {
            var panelInfos = panels.Where(p => p.Location == location).ToList();
            if (panelInfos.Count == 0) return;

            if (panelInfos.Count >= 2)
                throw new Exception($"Cannot have two panels at same location {location}.");

            var tabName = GetTabName(location);

            TabItem tabItem = null;
            foreach (var item in tabControl.Items)
            {
                var ti = (TabItem) item;
                // There is no break, so if several tabs carried the same header, the last one
                // would be used.
                if (ti.Header as string == tabName) tabItem = ti;
            }

            if (tabItem == null)
            {
                tabItem = new TabItem {Background = Brushes.White};
                tabItem.Style = (Style) FindResource("MainWindowTabItemStyle");
                tabItem.Header = tabName;
                tabControl.Items.Add(tabItem);
                tabItem.Content = panelInfos[0].Panel;

                // Only the first panel of a tab name reaches this check.
                // EmissionFilterWheelTabRight therefore joins the tab created for
                // EmissionFilterWheelTabLeft, and one View entry shows or hides both.
                if (CanHideTab(location))
                {
                    // SetBinding below replaces this local value, so from then on visibility
                    // follows the menu item's IsChecked through TrueToVisibleConverter.
                    tabItem.Visibility = Visibility.Collapsed;

                    var viewMenuItem = new MenuItem();
                    viewMenuItem.Header = tabName;
                    viewMenuItem.IsCheckable = true;

                    tabItem.SetBinding(VisibilityProperty,
                        new Binding("IsChecked")
                        {
                            Source = viewMenuItem,
                            Mode = BindingMode.TwoWay,
                            Converter = new TrueToVisibleConverter()
                        });

                    // When the tab being hidden is selected, selection moves to the first other
                    // visible tab. If there is none, SelectedItem becomes null. The tab itself is
                    // skipped by reference rather than by its visibility.
                    viewMenuItem.Unchecked += (s, e) =>
                    {
                        if (tabControl.SelectedItem == tabItem)
                        {
                            // Find another visible tab
                            TabItem anotherTabItem = null;
                            foreach (var item in tabControl.Items)
                            {
                                var ti = (TabItem) item;
                                if (ti != tabItem && ti.Visibility == Visibility.Visible)
                                {
                                    anotherTabItem = ti;
                                    break;
                                }
                            }

                            tabControl.SelectedItem = anotherTabItem;
                        }
                    };

                    // This creates a top-level "_View" menu the first time and reuses it
                    // afterwards.
                    AddMenuItem(new List<string> {"_View"}.AsReadOnly(), viewMenuItem);
                }
            }
            else
            {
                // Combine two panels
                var c1 = (UIElement) tabItem.Content;
                // The tab's current content is wrapped in a horizontal StackPanel as the earlier
                // panel, a separator and then the new panel. The order therefore follows the order
                // of the AddPanelToTab calls.
                var c2 = new StackPanel {Orientation = System.Windows.Controls.Orientation.Horizontal};
                tabItem.Content = c2;
                c2.Children.Add(c1);
                var verticalSeparator = new Rectangle {Style = (Style) FindResource("VerticalSeparator")};
                c2.Children.Add(verticalSeparator);
                c2.Children.Add(panelInfos[0].Panel);
            }
        }

        /// <summary>
        /// Uses the same rules as AddPanelToTab: no panel means nothing happens, and two or more
        /// throw.
        /// </summary>
        private void AddTimeLapseControllerPanel(ReadOnlyCollection<PanelInfo> panels)
        {
            var panelInfos = panels.Where(p => p.Location == PanelLocation.TimeLapseControllerSection).ToList();
            if (panelInfos.Count == 0) return;

            if (panelInfos.Count >= 2)
                throw new Exception($"Cannot have two panels at same location {PanelLocation.TimeLapseControllerSection}.");

            TimeLapseControllerContainer.Content = panelInfos[0].Panel;
        }

        /// <summary>
        /// Walks the location names starting from the root Menu. At each level it reuses the first
        /// MenuItem whose string header equals the name, or appends a new one. For example,
        /// {"_View"} finds or creates the top-level _View item and adds the entry inside it. An
        /// empty location adds the entry directly to the root Menu.
        /// </summary>
        private void AddMenuItem(ReadOnlyCollection<string> location, Control menuItem)
        {
            ItemsControl itemsControl = Menu;
            foreach (var name in location)
            {
                ItemsControl nextItemsControl = null;
                foreach (var item in itemsControl.Items)
                {
                    // Entries that are not MenuItems, or whose header is not a string, never
                    // match.
                    if ((item as MenuItem)?.Header as string == name)
                    {
                        nextItemsControl = item as MenuItem;
                        break;
                    }
                }

                if (nextItemsControl == null)
                {
                    nextItemsControl = new MenuItem() {Header = name};
                    itemsControl.Items.Add(nextItemsControl);
                }

                itemsControl = nextItemsControl;
            }

            itemsControl.Items.Add(menuItem);
        }

        private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Closes the main window.
            Close();
        }

        /// <summary>
        /// The Left and Right locations of a module return the same name, and that shared name is
        /// what makes AddPanelToTab merge them.
        /// </summary>
        private static string GetTabName(PanelLocation location)
        {
            switch (location)
            {
                case PanelLocation.IlluminationModuleTabLeft: return "Light Sheet 1 and 2";
                case PanelLocation.IlluminationModuleTabRight: return "Light Sheet 1 and 2";
                case PanelLocation.PhotomanipulationTab: return "Photomanipulation";
                case PanelLocation.IlluminationFilterWheelTab: return "Illumination Filter";
                case PanelLocation.EmissionFilterWheelTabLeft: return "Emission Filter";
                case PanelLocation.EmissionFilterWheelTabRight: return "Emission Filter";
                case PanelLocation.AcquisitionControllerTab: return "Illumination and Exposure";
                case PanelLocation.StageXYZTab: return "Position and Z-Stack";
            }
            
            // TimeLapseControllerSection and any other location with no tab name end up here; that
            // location is handled by AddTimeLapseControllerPanel instead.
            throw new Exception($"Unexpected panel location {location}.");
        }

        /// <summary>
        /// Only the filter wheel tabs can be hidden; all other tabs stay visible with no View
        /// entry.
        /// </summary>
        private static bool CanHideTab(PanelLocation location)
        {
            switch (location)
            {
                case PanelLocation.IlluminationFilterWheelTab:
                case PanelLocation.EmissionFilterWheelTabLeft:
                case PanelLocation.EmissionFilterWheelTabRight:
                    return true;
            }

            return false;
        }
    }
}
