using System;
using System.Windows;

namespace ImageViewer.UI.Extensions
{
    /// <summary>
    /// A plug-in of the image canvas: once configured, it generates one overlay for each display
    /// it is shown on.
    /// </summary>
    public abstract class BaseImageViewerExtension : DependencyObject
    {
        private bool _isOverlayConfigured;

        /// <summary>
        /// Raised when IsOverlayConfigured becomes true.
        /// </summary>
        public event EventHandler OverlayConfigured;

        public bool IsOverlayConfigured
        {
            get { return _isOverlayConfigured; }
            protected set
            {
                if (_isOverlayConfigured == value)
                    return;
                _isOverlayConfigured = value;
                if (value)
                    OverlayConfigured?.Invoke(this, EventArgs.Empty);
            }
        }

        public abstract BaseImageOverlay GenerateOverlay(ImageDisplayViewModel imageDisplay);
    }
}
