// Stand-in for the WPF plot view of OxyPlot, whose package can't be had here. A plain WPF element that shows one
// OxyPlot.Core PlotModel: it attaches itself to the model as its view, updates the model when the model asks to be
// invalidated, and renders it (axes, series, text) through a small render context over the WPF DrawingContext.
// No mouse interaction, tracker or zoom: those members of the view interfaces do nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace OxyPlot.Wpf
{
    /// <summary>
    /// Shows the <see cref="PlotModel"/> set in <see cref="Model"/>.
    /// </summary>
    public class PlotView : FrameworkElement, IPlotView
    {
        /// <summary>
        /// Shows one PlotModel as a plain WPF element. Setting Model attaches this view to the
        /// model. InvalidatePlot updates the model while holding its SyncRoot and then redraws,
        /// queued on the UI thread when called from another thread. OnRender draws the model
        /// through the nested render context over the WPF DrawingContext.
        /// </summary>
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register(nameof(Model), typeof(PlotModel), typeof(PlotView),
                                        new PropertyMetadata(null, OnModelChanged));

        /// <summary>
        /// Gets or sets the model shown.
        /// </summary>
        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        public PlotModel ActualModel => Model;

        Model IView.ActualModel => Model;

        /// <summary>
        /// This stub gives null here, unlike OxyPlot's WPF view, which falls back to a default
        /// PlotController; so no mouse or keyboard commands reach the model.
        /// </summary>
        public IController ActualController => null;

        public OxyRect ClientArea => new OxyRect(0, 0, ActualWidth, ActualHeight);

        /// <summary>
        /// Updates the model (its data too if <paramref name="updateData"/>) and draws it again.
        /// </summary>
        public void InvalidatePlot(bool updateData = true)
        {
            var model = ActualModel;
            if (model != null)
            {
                lock (model.SyncRoot)
                {
                    ((IPlotModel)model).Update(updateData);
                }
            }

            if (Dispatcher.CheckAccess())
            {
                InvalidateVisual();
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(InvalidateVisual));
            }
        }

        public void HideTracker()
        {
        }

        /// <summary>
        /// This stub does nothing here, while OxyPlot's WPF view shows a tracker over the plot.
        /// </summary>
        public void ShowTracker(TrackerHitResult trackerHitResult)
        {
        }

        /// <summary>
        /// This stub does nothing here, while OxyPlot's WPF view puts the text on the clipboard.
        /// </summary>
        public void SetClipboardText(string text)
        {
        }

        public void SetCursorType(CursorType cursorType)
        {
        }

        public void HideZoomRectangle()
        {
        }

        public void ShowZoomRectangle(OxyRect rectangle)
        {
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            var model = ActualModel;
            if (model == null || ActualWidth <= 0 || ActualHeight <= 0)
            {
                return;
            }

            var renderContext = new DrawingRenderContext(drawingContext, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            lock (model.SyncRoot)
            {
                ((IPlotModel)model).Render(renderContext, new OxyRect(0, 0, ActualWidth, ActualHeight));
            }
        }

        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (PlotView)d;
            // A model can be shown by one view only, so the old one is released first.
            ((IPlotModel)e.OldValue)?.AttachPlotView(null);
            ((IPlotModel)e.NewValue)?.AttachPlotView(view);
            view.InvalidatePlot();
        }

        /// <summary>
        /// OxyPlot render context drawing on a WPF <see cref="DrawingContext"/>.
        /// </summary>
        private class DrawingRenderContext : RenderContextBase
        {
            private const string DefaultFontFamily = "Segoe UI";

            private readonly DrawingContext _dc;
            private readonly double _pixelsPerDip;
            private int _clipCount;

            public DrawingRenderContext(DrawingContext dc, double pixelsPerDip)
            {
                _dc = dc;
                _pixelsPerDip = pixelsPerDip;
                RendersToScreen = true;
            }

            public override int ClipCount => _clipCount;

            public override void DrawLine(IList<ScreenPoint> points, OxyColor stroke, double thickness,
                                          EdgeRenderingMode edgeRenderingMode, double[] dashArray, LineJoin lineJoin)
            {
                if (points.Count < 2 || !stroke.IsVisible() || thickness <= 0)
                {
                    return;
                }

                _dc.DrawGeometry(null, CreatePen(stroke, thickness, dashArray, lineJoin), CreateGeometry(points, false));
            }

            public override void DrawPolygon(IList<ScreenPoint> points, OxyColor fill, OxyColor stroke, double thickness,
                                             EdgeRenderingMode edgeRenderingMode, double[] dashArray, LineJoin lineJoin)
            {
                if (points.Count < 2)
                {
                    return;
                }

                var brush = fill.IsVisible() ? new SolidColorBrush(ToColor(fill)) : null;
                var pen = stroke.IsVisible() && thickness > 0 ? CreatePen(stroke, thickness, dashArray, lineJoin) : null;
                if (brush != null || pen != null)
                {
                    _dc.DrawGeometry(brush, pen, CreateGeometry(points, true));
                }
            }

            public override void DrawText(ScreenPoint p, string text, OxyColor fill, string fontFamily, double fontSize,
                                          double fontWeight, double rotate, HorizontalAlignment halign,
                                          VerticalAlignment valign, OxySize? maxSize)
            {
                if (string.IsNullOrEmpty(text) || !fill.IsVisible())
                {
                    return;
                }

                var formattedText = CreateText(text, fontFamily, fontSize, fontWeight, new SolidColorBrush(ToColor(fill)));
                double dx = halign == OxyPlot.HorizontalAlignment.Center ? -formattedText.Width / 2
                          : halign == OxyPlot.HorizontalAlignment.Right ? -formattedText.Width : 0;
                double dy = valign == OxyPlot.VerticalAlignment.Middle ? -formattedText.Height / 2
                          : valign == OxyPlot.VerticalAlignment.Bottom ? -formattedText.Height : 0;

                _dc.PushTransform(new TranslateTransform(p.X, p.Y));
                _dc.PushTransform(new RotateTransform(rotate));
                _dc.DrawText(formattedText, new Point(dx, dy));
                _dc.Pop();
                _dc.Pop();
            }

            public override OxySize MeasureText(string text, string fontFamily, double fontSize, double fontWeight)
            {
                if (string.IsNullOrEmpty(text))
                {
                    return OxySize.Empty;
                }

                var formattedText = CreateText(text, fontFamily, fontSize, fontWeight, Brushes.Black);
                return new OxySize(formattedText.Width, formattedText.Height);
            }

            public override void PushClip(OxyRect clippingRectangle)
            {
                _dc.PushClip(new RectangleGeometry(new Rect(clippingRectangle.Left, clippingRectangle.Top,
                                                            clippingRectangle.Width, clippingRectangle.Height)));
                _clipCount++;
            }

            public override void PopClip()
            {
                _dc.Pop();
                _clipCount--;
            }

            private FormattedText CreateText(string text, string fontFamily, double fontSize, double fontWeight, Brush brush)
            {
                var weight = FontWeight.FromOpenTypeWeight(fontWeight >= 1 && fontWeight <= 999 ? (int)fontWeight : 400);
                var typeface = new Typeface(new FontFamily(fontFamily ?? DefaultFontFamily), FontStyles.Normal, weight,
                                            FontStretches.Normal);
                return new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface,
                                         fontSize > 0 ? fontSize : 12, brush, _pixelsPerDip);
            }

            private static Pen CreatePen(OxyColor stroke, double thickness, double[] dashArray, LineJoin lineJoin)
            {
                var pen = new Pen(new SolidColorBrush(ToColor(stroke)), thickness);
                if (dashArray != null && dashArray.Length > 0)
                {
                    pen.DashStyle = new DashStyle(dashArray, 0);
                }

                pen.LineJoin = lineJoin == LineJoin.Round ? PenLineJoin.Round
                             : lineJoin == LineJoin.Bevel ? PenLineJoin.Bevel : PenLineJoin.Miter;
                return pen;
            }

            private static StreamGeometry CreateGeometry(IList<ScreenPoint> points, bool closed)
            {
                var geometry = new StreamGeometry();
                using (var context = geometry.Open())
                {
                    context.BeginFigure(new Point(points[0].X, points[0].Y), closed, closed);
                    for (int i = 1; i < points.Count; i++)
                    {
                        context.LineTo(new Point(points[i].X, points[i].Y), true, false);
                    }
                }

                geometry.Freeze();
                return geometry;
            }

            private static Color ToColor(OxyColor color)
            {
                return Color.FromArgb(color.A, color.R, color.G, color.B);
            }
        }
    }
}
