using System.Windows.Controls;

namespace SoftwareCommon.UI
{
    /// <summary>
    /// The combo box of the information rows of a panel (ItemsSource and selection are the combo box's own).
    /// </summary>
    public class ComboBoxInfo : ComboBox
    {
    }
}
