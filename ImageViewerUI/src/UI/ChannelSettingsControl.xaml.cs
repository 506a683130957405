/*
 * Code-behind for a channel settings control that exposes its ChannelInfoViewModel as a dependency
 * property and lets the mouse wheel step numeric text boxes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SoftwareCommon.UI;

namespace ImageViewer.UI {
    public partial class ChannelSettingsControl : UserControl {
        public static readonly DependencyProperty ChannelProperty = DependencyProperty.Register(nameof(Channel), typeof(ChannelInfoViewModel), typeof(ChannelSettingsControl));

        public ChannelSettingsControl() {
            InitializeComponent();
        }

        public ChannelInfoViewModel Channel {
            get { return (ChannelInfoViewModel) GetValue(ChannelProperty); }
            set { SetValue(ChannelProperty, value); }
        }


        /// <summary>
        /// Each wheel step moves the value by 500 up or down, clamped to 0–65535, so 65300 plus one
        /// upward step gives 65535. Non-numeric text and a zero delta leave the box unchanged.
        /// UpdateSource pushes the new text through the binding at once.
        /// </summary>
        private void TextBoxOnMouseWheel(object sender, MouseWheelEventArgs e) {
            var textBox = (LabelTextBox) sender;
            if (!int.TryParse(textBox.Text, out var value)) {
                return;
            }
            if (e.Delta > 0) {
                value += 500;
            } else if (e.Delta < 0) {
                value -= 500;
            } else {
                return;
            }
            textBox.Text = System.Math.Max(System.Math.Min(65535, value), 0).ToString();
            textBox.GetBindingExpression(LabelTextBox.TextProperty)?.UpdateSource();
        }
    }
}
