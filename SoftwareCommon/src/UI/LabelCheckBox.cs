using System.Windows;
using System.Windows.Controls;

namespace SoftwareCommon.UI
{
    /// <summary>
    /// A check box whose label is given as text.
    /// </summary>
    public class LabelCheckBox : CheckBox
    {
        public static readonly DependencyProperty LabelTextProperty =
            DependencyProperty.Register(nameof(LabelText), typeof(string), typeof(LabelCheckBox),
                new PropertyMetadata(null, (d, e) => ((LabelCheckBox)d).Content = e.NewValue));

        /// <summary>
        /// Gets or sets the text shown beside the check box.
        /// </summary>
        public string LabelText
        {
            get => (string)GetValue(LabelTextProperty);
            set => SetValue(LabelTextProperty, value);
        }
    }
}
