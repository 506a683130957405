/*
 * Collects the windows, panels and menu items that one component contributes to the user
 * interface. A bundle never changes after construction: Add returns a new bundle holding the
 * existing entries followed by the new ones. Null collections are treated as empty, so the
 * properties are never null.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

namespace MicroscopeCommon.UI.ComponentUIBundle
{
    public class ComponentUIBundle
    {
        public ComponentUIBundle()
        {
            Windows = new List<Window>().AsReadOnly();
            Panels = new List<PanelInfo>().AsReadOnly();
            MenuItems = new List<MenuItemInfo>().AsReadOnly();
        }

        public ComponentUIBundle(ReadOnlyCollection<Window> windows,
                                 ReadOnlyCollection<PanelInfo> panels,
                                 ReadOnlyCollection<MenuItemInfo> menuItems)
        {
            // The given read-only collections are stored as passed, not copied.
            Windows = windows ?? new List<Window>().AsReadOnly();
            Panels = panels ?? new List<PanelInfo>().AsReadOnly();
            MenuItems = menuItems ?? new List<MenuItemInfo>().AsReadOnly();
        }

        public ReadOnlyCollection<Window> Windows { get; }

        public ReadOnlyCollection<PanelInfo> Panels { get; }

        public ReadOnlyCollection<MenuItemInfo> MenuItems { get; }

        /// <summary>
        /// For example, a bundle with two panels plus a call with three panels and null windows
        /// gives a new bundle with five panels in that order and the original windows; the current
        /// bundle is left as it was.
        /// </summary>
        public ComponentUIBundle Add(ReadOnlyCollection<Window> windows,
                                     ReadOnlyCollection<PanelInfo> panels,
                                     ReadOnlyCollection<MenuItemInfo> menuItems)
        {
            var newwindows = new List<Window>();
            newwindows.AddRange(Windows);
            if (windows != null) { newwindows.AddRange(windows); }

            var newpanels = new List<PanelInfo>();
            newpanels.AddRange(Panels);
            if (panels != null) { newpanels.AddRange(panels); }

            var newmenuItems = new List<MenuItemInfo>();
            newmenuItems.AddRange(MenuItems);
            if (menuItems != null) { newmenuItems.AddRange(menuItems); }

            return new ComponentUIBundle(newwindows.AsReadOnly(),
                                         newpanels.AsReadOnly(),
                                         newmenuItems.AsReadOnly());
        }
    }
}
