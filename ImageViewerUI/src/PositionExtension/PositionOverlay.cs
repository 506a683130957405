/*
 * Draws a green stage-position label and a centre cross on a canvas laid over the image. Positions
 * and sizes are in image pixels. The constructor redraws whenever the view model's properties
 * change or the display raises Updated, and it also draws once at the start. Draw does nothing
 * until the display has metadata. The context menu item shows or collapses the whole canvas,
 * whatever Draw sets.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ImageViewer.UI.Extensions;

namespace ImageViewer.UI.PositionExtension
{
    /// <summary>
    /// Writes the stage position in the top-left corner of the image and marks the image centre
    /// with a cross while the stage stands at the image's position.
    /// </summary>
    public class PositionOverlay : BaseImageOverlay
    {
        private readonly PositionOverlayViewModel _viewModel;
        /// <summary>
        /// Hit testing is off so the overlay never takes the mouse input the image canvas needs.
        /// </summary>
        private readonly Canvas _canvas = new Canvas { IsHitTestVisible = false };
        private readonly TextBlock _text = new TextBlock { Foreground = Brushes.LightGreen };
        private readonly Path _cross = new Path { Stroke = Brushes.LightGreen };
        private readonly MenuItem _showMenuItem = new MenuItem { Header = "Show stage position", IsCheckable = true, IsChecked = true };

        public PositionOverlay(PositionOverlayViewModel viewModel)
        {
            _viewModel = viewModel;
            _canvas.Children.Add(_cross);
            _canvas.Children.Add(_text);
            _showMenuItem.Click += (sender, e) => _canvas.Visibility = _showMenuItem.IsChecked ? Visibility.Visible : Visibility.Collapsed;
            // The view model subscribed to the display's Updated event in its own constructor,
            // before this overlay existed. Its handler therefore runs first, so the Draw below
            // already sees the current text and IsStageAtImage.
            _viewModel.PropertyChanged += (sender, e) => Draw();
            _viewModel.ImageDisplay.Updated += (sender, e) => Draw();
            Draw();
        }

        public override UIElement Visual => _canvas;

        public override IEnumerable<object> MenuItems => new object[] { _showMenuItem };

        /// <summary>
        /// Sizes follow the image, so they look the same at any image size once fitted.
        /// </summary>
        private void Draw()
        {
            var imageSize = _viewModel.ImageDisplay.ImageDisplay.Metadata?.ImageSize;
            if (imageSize == null)
                return;

            // The shorter side sets every size. For a 2048 x 1024 image, size is 1024, giving a
            // font of 25.6, a margin of 20.48, a cross arm of 51.2 and a stroke of about 3.4. For
            // 200 x 200, the floors apply: a font of 8 and a stroke of 1.
            var size = Math.Min(imageSize.Width, imageSize.Height);
            _text.Text = _viewModel.StageText;
            _text.FontSize = Math.Max(8, size / 40.0);
            Canvas.SetLeft(_text, size / 50.0);
            Canvas.SetTop(_text, size / 50.0);

            var center = new Point(imageSize.Width / 2.0, imageSize.Height / 2.0);
            var arm = size / 20.0;
            var geometry = new GeometryGroup();
            geometry.Children.Add(new LineGeometry(center - new Vector(arm, 0), center + new Vector(arm, 0)));
            geometry.Children.Add(new LineGeometry(center - new Vector(0, arm), center + new Vector(0, arm)));
            _cross.Data = geometry;
            _cross.StrokeThickness = Math.Max(1, size / 300.0);
            // The cross is only shown when the stage's named position matches the image's; the
            // label is always drawn.
            _cross.Visibility = _viewModel.IsStageAtImage ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
