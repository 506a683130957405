/*
 * Code-behind for a channel panel that exposes its ChannelSettingsViewModel as a dependency
 * property. The options button toggles its own context menu: a click while the menu is open closes
 * it, otherwise the menu is anchored below the button and opened.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TimeLapseController.UI;

public partial class ChannelPanel : UserControl
{
    #region  Dependency properties

    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        nameof(ViewModel), typeof(ChannelSettingsViewModel), typeof(ChannelPanel));

    #endregion

    public ChannelPanel()
    {
        InitializeComponent();
    }

    public ChannelSettingsViewModel ViewModel
    {
        get => (ChannelSettingsViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    private void ChannelOptionsButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Expects the sender to be a Button with a ContextMenu assigned.
        var button = (Button)sender;
        var contextMenu = button.ContextMenu;
        if (contextMenu.IsOpen)
        {
            contextMenu.IsOpen = false;
            return;
        }

        contextMenu.PlacementTarget = button;
        contextMenu.Placement = PlacementMode.Bottom;
        contextMenu.IsOpen = true;
    }
}
