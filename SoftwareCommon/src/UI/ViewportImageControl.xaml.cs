/*
 * Shows an image in a pan-and-zoom viewport, with a red marker (a dot or a rotated line) drawn
 * over the centre of RegionCanvas. Changes to the image or to any region property call DrawRegion,
 * which rebuilds the overlay from scratch. Wheel and drag events change the shared settings
 * object, and ApplySettings then copies its zoom and offsets into ZoomTransform and PanTransform.
 * Assigning a settings object applies it at once, and assigning null swaps in a fresh default
 * instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SoftwareCommon.UI
{
    /// <summary>
    /// An image that the mouse wheel zooms (between MinZoom and MaxZoom) and a left drag moves, with a region
    /// drawn at its centre: a point, or a line of PointsWidth micrometres turned by PointsRotation degrees
    /// (0 is vertical). PixelsPerMicron is in image pixels; the view state is kept in ViewportImageControlSettings.
    /// </summary>
    public partial class ViewportImageControl : UserControl
    {
        public static readonly DependencyProperty ImageSourceProperty =
            DependencyProperty.Register(nameof(ImageSource), typeof(ImageSource), typeof(ViewportImageControl),
                                        new PropertyMetadata(null, OnImageSourceChanged));

        /// <summary>
        /// This property has no change callback, so a new range is enforced only at the next wheel
        /// event, and an existing zoom outside it stays until then. With MinZoom and MaxZoom both
        /// at their default of 1, the wheel keeps Zoom at 1.
        /// </summary>
        public static readonly DependencyProperty MinZoomProperty =
            DependencyProperty.Register(nameof(MinZoom), typeof(double), typeof(ViewportImageControl), new PropertyMetadata(1.0));

        public static readonly DependencyProperty MaxZoomProperty =
            DependencyProperty.Register(nameof(MaxZoom), typeof(double), typeof(ViewportImageControl), new PropertyMetadata(1.0));

        public static readonly DependencyProperty PixelsPerMicronProperty =
            DependencyProperty.Register(nameof(PixelsPerMicron), typeof(double), typeof(ViewportImageControl),
                                        new PropertyMetadata(1.0, OnRegionChanged));

        public static readonly DependencyProperty PointsTypeProperty =
            DependencyProperty.Register(nameof(PointsType), typeof(string), typeof(ViewportImageControl),
                                        new PropertyMetadata(null, OnRegionChanged));

        public static readonly DependencyProperty PointsWidthProperty =
            DependencyProperty.Register(nameof(PointsWidth), typeof(double), typeof(ViewportImageControl),
                                        new PropertyMetadata(0.0, OnRegionChanged));

        public static readonly DependencyProperty PointsRotationProperty =
            DependencyProperty.Register(nameof(PointsRotation), typeof(double), typeof(ViewportImageControl),
                                        new PropertyMetadata(0.0, OnRegionChanged));

        public static readonly DependencyProperty DrawingEnabledProperty =
            DependencyProperty.Register(nameof(DrawingEnabled), typeof(bool), typeof(ViewportImageControl),
                                        new PropertyMetadata(false, OnRegionChanged));

        /// <summary>
        /// The default is null, but the constructor assigns an instance and OnSettingsChanged
        /// replaces any later null. ApplySettings and the mouse handlers can therefore read it
        /// without a check.
        /// </summary>
        public static readonly DependencyProperty ViewportImageControlSettingsProperty =
            DependencyProperty.Register(nameof(ViewportImageControlSettings), typeof(ViewportImageControlSettings),
                                        typeof(ViewportImageControl), new PropertyMetadata(null, OnSettingsChanged));

        /// <summary>
        /// Holds the pointer position, in control coordinates, at the previous drag step. It is
        /// null while no drag is in progress, which makes OnMouseMove do nothing.
        /// </summary>
        private Point? _dragStart;

        public ViewportImageControl()
        {
            InitializeComponent();
            // This must follow InitializeComponent, because the assignment raises
            // OnSettingsChanged, whose ApplySettings writes to ZoomTransform and PanTransform.
            ViewportImageControlSettings = new ViewportImageControlSettings();
            // The overlay is placed from the canvas's actual size, so it is redrawn whenever that
            // size changes, which keeps it centred.
            RegionCanvas.SizeChanged += (sender, e) => DrawRegion();
        }

        public ImageSource ImageSource
        {
            get => (ImageSource)GetValue(ImageSourceProperty);
            set => SetValue(ImageSourceProperty, value);
        }

        public double MinZoom
        {
            get => (double)GetValue(MinZoomProperty);
            set => SetValue(MinZoomProperty, value);
        }

        public double MaxZoom
        {
            get => (double)GetValue(MaxZoomProperty);
            set => SetValue(MaxZoomProperty, value);
        }

        public double PixelsPerMicron
        {
            get => (double)GetValue(PixelsPerMicronProperty);
            set => SetValue(PixelsPerMicronProperty, value);
        }

        /// <summary>
        /// "Point" or "Line"; anything else draws nothing.
        /// </summary>
        public string PointsType
        {
            get => (string)GetValue(PointsTypeProperty);
            set => SetValue(PointsTypeProperty, value);
        }

        public double PointsWidth
        {
            get => (double)GetValue(PointsWidthProperty);
            set => SetValue(PointsWidthProperty, value);
        }

        public double PointsRotation
        {
            get => (double)GetValue(PointsRotationProperty);
            set => SetValue(PointsRotationProperty, value);
        }

        public bool DrawingEnabled
        {
            get => (bool)GetValue(DrawingEnabledProperty);
            set => SetValue(DrawingEnabledProperty, value);
        }

        public ViewportImageControlSettings ViewportImageControlSettings
        {
            get => (ViewportImageControlSettings)GetValue(ViewportImageControlSettingsProperty);
            set => SetValue(ViewportImageControlSettingsProperty, value);
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            var settings = ViewportImageControlSettings;
            // Each notch multiplies or divides by 1.1, and the result is clamped to the range. At
            // Zoom 2, a forward notch gives 2.2 and a backward one about 1.818; with MaxZoom 2.1,
            // the forward notch stops at 2.1.
            settings.Zoom = Math.Max(MinZoom, Math.Min(MaxZoom, settings.Zoom * (e.Delta > 0 ? 1.1 : 1 / 1.1)));
            // Changing the settings object raises nothing, so the transforms are updated here by
            // hand.
            ApplySettings();
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            _dragStart = e.GetPosition(this);
            // Capturing keeps move and button-up events coming to this control when the pointer
            // leaves it, so the drag still ends.
            CaptureMouse();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_dragStart == null)
            {
                return;
            }

            var position = e.GetPosition(this);
            // Pans by the step since the last event, not since the press. Moving from (10,10) to
            // (15,8) adds 5 to OffsetX and -2 to OffsetY, and (15,8) then becomes the new
            // reference.
            ViewportImageControlSettings.OffsetX += position.X - _dragStart.Value.X;
            ViewportImageControlSettings.OffsetY += position.Y - _dragStart.Value.Y;
            _dragStart = position;
            ApplySettings();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            _dragStart = null;
            ReleaseMouseCapture();
        }

        private static void OnImageSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (ViewportImageControl)d;
            // Source is set here rather than bound, and the overlay is redrawn because the line
            // length depends on the image's width.
            control.ImageElement.Source = (ImageSource)e.NewValue;
            control.DrawRegion();
        }

        private static void OnRegionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ViewportImageControl)d).DrawRegion();
        }

        private static void OnSettingsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (ViewportImageControl)d;
            // Assigning a fresh instance re-enters this callback with a non-null value, which
            // applies it, so this pass returns at once.
            if (e.NewValue == null)
            {
                control.ViewportImageControlSettings = new ViewportImageControlSettings();
                return;
            }

            control.ApplySettings();
        }

        private void ApplySettings()
        {
            var settings = ViewportImageControlSettings;
            ZoomTransform.ScaleX = ZoomTransform.ScaleY = settings.Zoom;
            PanTransform.X = settings.OffsetX;
            PanTransform.Y = settings.OffsetY;
        }

        /// <summary>
        /// Draws the region at the centre of the shown image, scaled from image pixels to the shown size.
        /// </summary>
        private void DrawRegion()
        {
            // Clearing first means a disabled overlay or a missing image leaves the canvas empty.
            // The width check keeps the scale below from dividing by zero.
            RegionCanvas.Children.Clear();
            if (!DrawingEnabled || ImageSource == null || ImageSource.Width <= 0)
            {
                return;
            }

            var centre = new Point(RegionCanvas.ActualWidth / 2, RegionCanvas.ActualHeight / 2);
            var brush = Brushes.Red;
            if (PointsType == "Point")
            {
                var dot = new Ellipse { Width = 6, Height = 6, Fill = brush };
                Canvas.SetLeft(dot, centre.X - 3);
                Canvas.SetTop(dot, centre.Y - 3);
                RegionCanvas.Children.Add(dot);
            }
            else if (PointsType == "Line")
            {
                // The scale is displayed width over source width. An 800-wide image shown 400 wide
                // gives 0.5, so PointsWidth 100 at PixelsPerMicron 2 yields a half-length of 100 ×
                // 2 × 0.5 / 2 = 50.
                var scale = ImageElement.ActualWidth / ImageSource.Width;
                var half = PointsWidth * PixelsPerMicron * scale / 2;
                // The endpoints sit at ±half along (sin, cos) of the angle. At 0 the line runs
                // straight up and down through the centre; at 90 it runs left to right.
                var angle = PointsRotation * Math.PI / 180;
                RegionCanvas.Children.Add(new Line
                {
                    X1 = centre.X - half * Math.Sin(angle),
                    Y1 = centre.Y - half * Math.Cos(angle),
                    X2 = centre.X + half * Math.Sin(angle),
                    Y2 = centre.Y + half * Math.Cos(angle),
                    Stroke = brush,
                    StrokeThickness = 2
                });
            }
        }
    }
}
