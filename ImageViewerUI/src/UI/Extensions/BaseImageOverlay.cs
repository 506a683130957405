using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ImageViewer.UI.Extensions
{
    /// <summary>
    /// Drawing over the image of one display, in image pixel coordinates, with its own entries in
    /// the canvas context menu. The canvas forwards mouse positions in image pixel coordinates.
    /// </summary>
    public abstract class BaseImageOverlay
    {
        /// <summary>
        /// Added on top of the image; it should not take mouse input.
        /// </summary>
        public abstract UIElement Visual { get; }

        public virtual IEnumerable<object> MenuItems
        {
            get { return Enumerable.Empty<object>(); }
        }

        public virtual void OnMouseMove(Point mousePosition)
        {
        }

        public virtual void OnMouseLeaveImage()
        {
        }

        public virtual void OnContextMenuOpening()
        {
        }
    }
}
