using System.Windows;

namespace SoftwareCommon.UI.EULAPopup
{
    /// <summary>
    /// Dialog asking the user to accept the licence agreement of the product before the application
    /// starts. Closing it any other way than with Accept counts as declining.
    /// </summary>
    public partial class EULAPopup : Window
    {
        public static readonly DependencyProperty DoNotShowAgainProperty =
            DependencyProperty.Register(nameof(DoNotShowAgain), typeof(bool), typeof(EULAPopup));

        public EULAPopup()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets whether the user has accepted the agreement.
        /// </summary>
        public bool HasAccepted { get; private set; }

        /// <summary>
        /// Gets whether the user asked not to be shown the agreement again.
        /// </summary>
        public bool DoNotShowAgain
        {
            get => (bool)GetValue(DoNotShowAgainProperty);
            set => SetValue(DoNotShowAgainProperty, value);
        }

        private void AcceptClick(object sender, RoutedEventArgs e)
        {
            HasAccepted = true;
            DialogResult = true;
        }

        private void DeclineClick(object sender, RoutedEventArgs e)
        {
            HasAccepted = false;
            DialogResult = false;
        }
    }
}
