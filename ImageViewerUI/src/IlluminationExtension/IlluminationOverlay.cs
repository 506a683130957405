/*
 * Draws two labelled arrows on a canvas that lies over the displayed image, one for each
 * light-sheet angle of the illumination view model. Each display update calls Draw, which rebuilds
 * the canvas only when the image size has changed. AddArrow scales every length from the shorter
 * image side. A checkable menu item shows or collapses the canvas.
 */
namespace ImageViewer.UI.IlluminationExtension
{
  #region Using Directives

  using System;
  using System.Collections.Generic;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Media;
  using System.Windows.Shapes;
  using ImageViewer.UI.Extensions;

  #endregion Using Directives

  /// <summary>
  /// Draws the direction of each light sheet as an arrow pointing at the image centre from the
  /// side the light comes from. An angle of 0 degrees is light travelling from left to right;
  /// angles turn counter-clockwise.
  /// </summary>
  public class IlluminationOverlay : BaseImageOverlay
  {
    #region Fields

    private readonly ImageDisplayViewModel _imageDisplay;
    private readonly IlluminationExtensionViewModel _viewModel;
    /// <summary>
    /// Not hit-test visible, so mouse input passes through to the image beneath.
    /// </summary>
    private readonly Canvas _canvas = new Canvas { IsHitTestVisible = false };
    private readonly MenuItem _showMenuItem = new MenuItem { Header = "Show illumination directions", IsCheckable = true, IsChecked = true };
    /// <summary>
    /// Zero until a size is drawn; together with _height it holds the size the current arrows were
    /// built for.
    /// </summary>
    private int _width;
    private int _height;

    #endregion Fields

    #region Public Methods

    public IlluminationOverlay(ImageDisplayViewModel imageDisplay, IlluminationExtensionViewModel viewModel)
    {
      _imageDisplay = imageDisplay;
      _viewModel = viewModel;
      _showMenuItem.Click += (sender, e) => _canvas.Visibility = _showMenuItem.IsChecked ? Visibility.Visible : Visibility.Collapsed;
      _imageDisplay.Updated += (sender, e) => Draw();
      // Draws at once, in case the display already has metadata.
      Draw();
    }

    #endregion Public Methods

    #region Public Overrides

    public override UIElement Visual => _canvas;

    public override IEnumerable<object> MenuItems => new object[] { _showMenuItem };

    #endregion Public Overrides

    #region Private Methods

    /// <summary>
    /// Redraws when the image size changes.
    /// </summary>
    private void Draw()
    {
      var imageSize = _imageDisplay.ImageDisplay.Metadata?.ImageSize;
      if (_viewModel == null || imageSize == null || (imageSize.Width == _width && imageSize.Height == _height))
        return;

      _width = imageSize.Width;
      _height = imageSize.Height;
      _canvas.Children.Clear();
      AddArrow(_viewModel.Illumination1Angle, "1", -1);
      AddArrow(_viewModel.Illumination2Angle, "2", 1);
    }

    /// <summary>
    /// The two arrows are shifted to opposite sides across their direction, so equal angles do not
    /// hide each other.
    /// </summary>
    private void AddArrow(double angle, string label, int side)
    {
      var size = Math.Min(_width, _height);
      var radians = angle * Math.PI / 180;
      // Screen y grows downward, so the sine is negated to make positive angles turn
      // counter-clockwise.
      var direction = new Vector(Math.Cos(radians), -Math.Sin(radians));
      var across = new Vector(-direction.Y, direction.X) * side * 0.03 * size;
      var center = new Point(_width / 2.0, _height / 2.0) + across;
      // Example: a 1000 by 800 image with angle 0 and side -1 gives size 800, direction (1, 0),
      // across (0, -24) and centre (500, 376). The tail is at x 140 and the head at x 260, so the
      // arrow sits left of centre and points right.
      var tail = center - direction * 0.45 * size;
      var head = center - direction * 0.3 * size;
      var barb = direction * 0.04 * size;

      var geometry = new PathGeometry();
      geometry.Figures.Add(new PathFigure(tail, new[] { new LineSegment(head, true) }, false));
      // Two barb strokes meet at the head, each set back by barb (32 px in the example) and spread
      // sideways by 0.6 of it, giving points (228, 395.2) and (228, 356.8).
      geometry.Figures.Add(new PathFigure(head - barb + new Vector(-barb.Y, barb.X) * 0.6, new[] { new LineSegment(head, true), new LineSegment(head - barb - new Vector(-barb.Y, barb.X) * 0.6, true) }, false));
      _canvas.Children.Add(new Path { Data = geometry, Stroke = Brushes.Yellow, StrokeThickness = Math.Max(1, size / 200.0) });

      var text = new TextBlock { Text = label, Foreground = Brushes.Yellow, FontSize = Math.Max(8, size / 25.0) };
      // The label sits one font size beyond the tail, away from the centre, and is centred
      // vertically on the arrow line; in the example a font size of 32 gives left 108 and top 360.
      Canvas.SetLeft(text, tail.X - direction.X * text.FontSize);
      Canvas.SetTop(text, tail.Y - direction.Y * text.FontSize - text.FontSize / 2);
      _canvas.Children.Add(text);
    }

    #endregion Private Methods
  }
}
