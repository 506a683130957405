using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using ImageViewer.Models;
using ImageViewer.UI.Extensions;

namespace ImageViewer.UI
{
    /// <summary>
    /// The viewer as placed in a window: the image canvas of the viewer's selected display with the
    /// given extensions, and a settings row for each channel.
    /// </summary>
    public partial class ImageViewerContainerControl : UserControl
    {
        public ImageViewerContainerControl(global::ImageViewer.Models.ImageViewer imageViewer, IEnumerable<BaseImageViewerExtension> extensions)
        {
            Display = new ImageDisplayViewModel(imageViewer.SelectedDisplay);
            InitializeComponent();
            ImageCanvas.ImageDisplay = Display;
            ImageCanvas.Extensions = extensions.ToList();
        }

        /// <summary>
        /// The colours a channel can be shown in.
        /// </summary>
        public static IReadOnlyList<ImageColorLUT> ColorLUTs { get; } = Enum.GetValues(typeof(ImageColorLUT)).Cast<ImageColorLUT>().ToList();

        public ImageDisplayViewModel Display { get; }

        /// <summary>
        /// Reads new images and redraws; called by the component on every UI update.
        /// </summary>
        public void Update()
        {
            Display.Update();
        }
    }
}
