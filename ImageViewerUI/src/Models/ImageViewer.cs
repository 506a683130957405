using System.Collections.Generic;
using System.Collections.ObjectModel;
using ImageIO.Services.ImageProviders;

namespace ImageViewer.Models
{
    /// <summary>
    /// The viewer's model: its displays and the image provider they read from. The camera sets the
    /// provider from its device thread, so the members are thread-safe.
    /// </summary>
    public class ImageViewer
    {
        private readonly object _objectLock = new object();
        private IImageProvider _imageProvider;

        public ImageViewer()
        {
            SelectedDisplay = new ImageDisplay();
            Displays = new List<ImageDisplay> { SelectedDisplay }.AsReadOnly();
        }

        public ReadOnlyCollection<ImageDisplay> Displays { get; }

        /// <summary>
        /// The display that remote commands act on.
        /// </summary>
        public ImageDisplay SelectedDisplay { get; }

        /// <summary>
        /// Setting the provider hands it to every display.
        /// </summary>
        public IImageProvider ImageProvider
        {
            get { lock (_objectLock) return _imageProvider; }
            set
            {
                lock (_objectLock)
                {
                    _imageProvider = value;
                    foreach (var display in Displays)
                        display.ImageProvider = value;
                }
            }
        }
    }
}
