/*
 * Draws the region given by a marking model as a single magenta path on a canvas over the image.
 * The model raises a change after display updates. Draw then rebuilds the path geometry from the
 * region's centre, size, rotation and type, or clears it when there is no metadata or region. A
 * checkable menu item shows or collapses the canvas.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ImageViewer.UI.Extensions;
using Photomanipulation.Models;

namespace ImageViewer.UI.PhotomanipulationExtension
{
    /// <summary>
    /// Draws the photomanipulation region of the displayed position: a point region as an ellipse
    /// of its width and height, a line region as a line of its width, both turned by the region's
    /// rotation about their centre.
    /// </summary>
    public class PhotomanipulationOverlay : BaseImageOverlay
    {
        private readonly ImageDisplayViewModel _imageDisplay;
        private readonly PhotomanipulationMarkingOverlay _markingOverlay;
        private readonly Canvas _canvas = new Canvas { IsHitTestVisible = false };
        private readonly Path _marking = new Path { Stroke = Brushes.Magenta };
        private readonly MenuItem _showMenuItem = new MenuItem { Header = "Show photomanipulation region", IsCheckable = true, IsChecked = true };

        public PhotomanipulationOverlay(ImageDisplayViewModel imageDisplay, PhotomanipulationMarkingOverlay markingOverlay)
        {
            _imageDisplay = imageDisplay;
            _markingOverlay = markingOverlay;
            // The path is added once; Draw only swaps its geometry.
            _canvas.Children.Add(_marking);
            _showMenuItem.Click += (sender, e) => _canvas.Visibility = _showMenuItem.IsChecked ? Visibility.Visible : Visibility.Collapsed;
            _markingOverlay.PropertyChanged += (sender, e) => Draw();
            Draw();
        }

        public override UIElement Visual => _canvas;

        public override IEnumerable<object> MenuItems => new object[] { _showMenuItem };

        private void Draw()
        {
            var imageSize = _imageDisplay.ImageDisplay.Metadata?.ImageSize;
            if (imageSize == null || !_markingOverlay.IsDefined)
            {
                // Clearing the data hides the marking when the position has no region.
                _marking.Data = null;
                return;
            }

            var center = new Point(_markingOverlay.CenterX, _markingOverlay.CenterY);
            Geometry geometry;
            if (_markingOverlay.Type == RegionType.Line)
            {
                var half = new Vector(_markingOverlay.Width / 2, 0);
                geometry = new LineGeometry(center - half, center + half);
            }
            else
            {
                // A height of zero or less draws a circle; width 40 and height 0 give radii of 20
                // and 20.
                var radiusY = _markingOverlay.Height > 0 ? _markingOverlay.Height / 2 : _markingOverlay.Width / 2;
                geometry = new EllipseGeometry(center, _markingOverlay.Width / 2, radiusY);
            }

            // A positive WPF rotation turns clockwise on screen, so the angle is negated to turn
            // counter-clockwise about the centre.
            geometry.Transform = new RotateTransform(-_markingOverlay.Rotation, center.X, center.Y);
            _marking.Data = geometry;
            // The thickness follows the shorter image side, never below 1; a 2048 pixel side gives
            // about 6.8.
            _marking.StrokeThickness = Math.Max(1, Math.Min(imageSize.Width, imageSize.Height) / 300.0);
        }
    }
}
