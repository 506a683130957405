/*
 * Describes one menu entry a component adds, pairing the control with a list of strings held in
 * Location. The constants are header texts of top-level menus, where the underscore marks the next
 * letter as the access key in WPF.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace MicroscopeCommon.UI.ComponentUIBundle
{
    public class MenuItemInfo
    {
        public const string ViewMenu = "_View";
        public const string ComponentsMenu = "_Components";
        public const string AdvancedModulesMenu = "_Advanced modules";
        public const string ServiceMenu = "_Service";

        public Control MenuItem { get; }
        public ReadOnlyCollection<string> Location { get; }

        public MenuItemInfo(Control menuItem, ReadOnlyCollection<string> location)
        {
            // Any other control is rejected here, so code that places entries only ever sees a
            // MenuItem or a Separator; location is not checked and may be null.
            if (!(menuItem is MenuItem) && !(menuItem is Separator))
            {
                throw new ArgumentException("Menu item should be either a MenuItem or a Separator", "menuItem");
            }

            MenuItem = menuItem;
            Location = location;
        }
    }
}
