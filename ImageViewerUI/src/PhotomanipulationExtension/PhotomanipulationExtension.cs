/*
 * Hosts a view model in a WPF dependency property and builds one overlay per image display from
 * it. Assigning a non-null view model marks the extension configured, and GenerateOverlay then
 * asks that view model for a new overlay and wraps it, together with the display, in a
 * PhotomanipulationOverlay.
 */
using System.Windows;
using ImageViewer.UI.Extensions;

namespace ImageViewer.UI.PhotomanipulationExtension
{
    public class PhotomanipulationExtension : BaseImageViewerExtension
    {
        public PhotomanipulationExtensionViewModel ViewModel
        {
            get => (PhotomanipulationExtensionViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(
                "ViewModel",
                typeof(PhotomanipulationExtensionViewModel),
                typeof(PhotomanipulationExtension),
                new PropertyMetadata(ViewModelPropertyChangedCallback));

        public override BaseImageOverlay GenerateOverlay(ImageDisplayViewModel imageDisplay)
        {
            // ViewModel is dereferenced here, so it must be assigned before any overlay is
            // generated.
            var markingOverlay = ViewModel.CreateNewOverlay(imageDisplay);
            return new PhotomanipulationOverlay(imageDisplay, markingOverlay);
        }

        private static void ViewModelPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is PhotomanipulationExtension c))
                return;

            if (e.NewValue != null)
            {
                c.IsOverlayConfigured = true;
            }
        }
    }
}
