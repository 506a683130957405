using System.Windows;
using System.Windows.Controls;

namespace SoftwareCommon.UI
{
    /// <summary>
    /// A combo box with a label in front of it. ItemsSource, SelectedItem, IsEditable and IsEnabled are
    /// those of the combo box.
    /// </summary>
    public partial class LabelComboBox : ComboBox
    {
        public static readonly DependencyProperty LabelTextProperty =
            DependencyProperty.Register(nameof(LabelText), typeof(string), typeof(LabelComboBox));

        public LabelComboBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets or sets the text shown in front of the combo box.
        /// </summary>
        public string LabelText
        {
            get => (string)GetValue(LabelTextProperty);
            set => SetValue(LabelTextProperty, value);
        }
    }
}
