/*
 * Pairs a UI element with the PanelLocation where it belongs; neither value is checked for null.
 */
using System.Windows;

namespace MicroscopeCommon.UI.ComponentUIBundle
{
    public class PanelInfo
    {
        public UIElement Panel { get; }
        public PanelLocation Location { get; }

        public PanelInfo(UIElement panel, PanelLocation location)
        {
            Panel = panel;
            Location = location;
        }
    }
}
