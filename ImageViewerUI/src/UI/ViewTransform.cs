using System;
using System.ComponentModel;
using System.Windows.Media;

namespace ImageViewer.UI
{
    /// <summary>
    /// Zoom and offset that place the image on the canvas: a canvas point is image point * Zoom +
    /// offset. The first image of a size is fitted into the canvas.
    /// </summary>
    public class ViewTransform : INotifyPropertyChanged
    {
        private const double MinZoom = 0.1;
        private const double MaxZoom = 10;

        private int _canvasWidth;
        private int _canvasHeight;
        private int _imageWidth;
        private int _imageHeight;

        public event PropertyChangedEventHandler PropertyChanged;

        public double Zoom { get; private set; } = 1;

        public double OffsetX { get; private set; }

        public double OffsetY { get; private set; }

        public Matrix Transform
        {
            get { return new Matrix(Zoom, 0, 0, Zoom, OffsetX, OffsetY); }
        }

        public void SetTransform(double zoom, double offsetX, double offsetY)
        {
            Zoom = zoom;
            OffsetX = offsetX;
            OffsetY = offsetY;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Zoom)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OffsetX)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OffsetY)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Transform)));
        }

        /// <summary>
        /// The first known canvas size fits an image that is already known.
        /// </summary>
        public void UpdateCanvasSize(int width, int height)
        {
            var firstSize = _canvasWidth == 0 || _canvasHeight == 0;
            _canvasWidth = width;
            _canvasHeight = height;
            if (firstSize)
                Fit();
        }

        /// <summary>
        /// A new image size centres the image and zooms it to fit the canvas.
        /// </summary>
        public void UpdateImageSize(int width, int height)
        {
            if (width == _imageWidth && height == _imageHeight)
                return;
            _imageWidth = width;
            _imageHeight = height;
            Fit();
        }

        private void Fit()
        {
            if (_canvasWidth == 0 || _canvasHeight == 0 || _imageWidth == 0 || _imageHeight == 0)
                return;

            var zoom = Math.Max(MinZoom, Math.Min(MaxZoom, Math.Min((double)_canvasWidth / _imageWidth, (double)_canvasHeight / _imageHeight)));
            SetTransform(zoom, (_canvasWidth - _imageWidth * zoom) / 2, (_canvasHeight - _imageHeight * zoom) / 2);
        }
    }
}
