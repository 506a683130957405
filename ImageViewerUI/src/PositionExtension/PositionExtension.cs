/*
 * Exposes a position view model as a WPF dependency property and turns it into overlays for image
 * displays. Setting a non-null view model marks the extension configured, and GenerateOverlay
 * wraps the view model's new per-display overlay in a PositionOverlay.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using ImageViewer.UI.Extensions;

namespace ImageViewer.UI.PositionExtension
{
    public class PositionExtension : BaseImageViewerExtension
    {
        public PositionExtensionViewModel ViewModel
        {
            get => (PositionExtensionViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(
                "ViewModel",
                typeof(PositionExtensionViewModel),
                typeof(PositionExtension),
                new PropertyMetadata(ViewModelPropertyChangedCallback));

        public override BaseImageOverlay GenerateOverlay(ImageDisplayViewModel imageDisplay)
        {
            return new PositionOverlay(ViewModel.CreateNewOverlay(imageDisplay));
        }

        private static void ViewModelPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is PositionExtension c))
                return;

            // Only non-null values set the flag, so assigning null later leaves
            // IsOverlayConfigured as it was.
            if (e.NewValue != null)
            {
                c.IsOverlayConfigured = true;
            }
        }
    }
}
