using System.Windows.Controls;

namespace SoftwareCommon.UI
{
    /// <summary>
    /// The button of the information rows of a panel (Content and Command are the button's own).
    /// </summary>
    public class ButtonInfo : Button
    {
    }
}
