/*
 * Shows an image canvas whose render transform mirrors the zoom and offsets held by the bound
 * display's ViewTransform, and turns mouse input into panning, zooming, view switching and pixel
 * readouts. ImageDisplay and Extensions may each be set once, and whichever arrives second loads
 * the extensions. Their overlays add visuals to the canvas and items to the context menu, and they
 * receive mouse events. Transform changes come back through the ViewTransform's PropertyChanged
 * event into UpdateCanvasTransform. Drag state lives in the start fields and in mouse capture on
 * the canvas.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ImageViewer.UI.Extensions;

namespace ImageViewer.UI {
    public partial class ImageCanvasControl : UserControl {
        public static readonly DependencyProperty ImageDisplayProperty = DependencyProperty.Register(
            nameof(ImageDisplay), typeof(ImageDisplayViewModel), typeof(ImageCanvasControl), 
            new PropertyMetadata(null, OnImageDisplayChanged));

        public static readonly DependencyProperty ExtensionsProperty = DependencyProperty.Register(
            nameof(Extensions), typeof(IEnumerable<BaseImageViewerExtension>), typeof(ImageCanvasControl), 
            new PropertyMetadata(ExtensionsPropertyChangedCallback));

        /// <summary>
        /// Overlays generated by loaded extensions, in load order; mouse-move, mouse-leave and
        /// context-menu events are forwarded to each one.
        /// </summary>
        public ObservableCollection<BaseImageOverlay> Overlays { get; } = new ObservableCollection<BaseImageOverlay>();
        
        /// <summary>
        /// Each wheel step multiplies or divides the zoom by this factor, within the limits 0.1 and
        /// 10.
        /// </summary>
        private const double MouseWheelZoomFactor = 1.1;

        private Point _dragStartOffset;
        private Point _dragStartPosition;
        private bool _hasDragged;
        /// <summary>
        /// _contextMenuOpened tracks the menu between its Opened and Closed events;
        /// _contextMenuWasOpened snapshots it at mouse press, so the release handler can tell
        /// whether the click met an open menu.
        /// </summary>
        private bool _contextMenuOpened;
        private bool _contextMenuWasOpened;


        public ImageCanvasControl() {
            InitializeComponent();
        }

        public ImageDisplayViewModel ImageDisplay {
            get { return (ImageDisplayViewModel) GetValue(ImageDisplayProperty); }
            set { SetValue(ImageDisplayProperty, value); }
        }

        public IEnumerable<BaseImageViewerExtension> Extensions {
            get { return (IEnumerable<BaseImageViewerExtension>) GetValue(ExtensionsProperty); }
            set { SetValue(ExtensionsProperty, value); }
        }

        /// <summary>
        /// A drag is represented by mouse capture on the canvas; releasing capture ends it.
        /// </summary>
        private bool IsDraggingImage {
            get { return ImageCanvas.IsMouseCaptured; }
        }

        /// <summary>
        /// Overlays of configured extensions load at once. Others get a one-shot handler that
        /// unsubscribes itself before loading, so each such overlay is added once even if
        /// OverlayConfigured fires again.
        /// </summary>
        private void LoadExtensions() {
            foreach (var extension in Extensions) {
                if (extension.IsOverlayConfigured) {
                    LoadOverlay(extension);
                } else {
                    EventHandler onOverlayConfigured = null;
                    onOverlayConfigured = (sender, eventArgs) => {
                        extension.OverlayConfigured -= onOverlayConfigured;
                        LoadOverlay(extension);
                    };
                    extension.OverlayConfigured += onOverlayConfigured;
                }
            }
        }

        private void LoadOverlay(BaseImageViewerExtension extension) {
            var overlay = extension.GenerateOverlay(ImageDisplay);
            // An extension may produce no overlay, and then nothing is added.
            if (overlay == null) {
                return;
            }
            Overlays.Add(overlay);
            ImageCanvas.Children.Add(overlay.Visual);
            foreach (var menuItem in overlay.MenuItems) {
                ImageContextMenu.Items.Add(menuItem);
            }
        }

        private void InformAboutCanvasSize() {
            // Container sizes are truncated to whole pixels before being reported.
            ImageDisplay?.ViewTransform.UpdateCanvasSize((int) ImageContainer.ActualWidth,
                (int) ImageContainer.ActualHeight);
        }

        private void UpdateCanvasTransform() {
            if (ImageDisplay?.ViewTransform == null) {
                return;
            }
            ImageCanvas.RenderTransform = new MatrixTransform(ImageDisplay.ViewTransform.Transform);
        }

        /// <summary>
        /// Records the screen position and offsets at drag start; each move adds the total mouse
        /// delta to these saved offsets instead of summing per-move steps.
        /// </summary>
        private void StartImageDrag(Point mousePosition) {
            _dragStartPosition = mousePosition;
            _dragStartOffset.X = ImageDisplay.ViewTransform.OffsetX;
            _dragStartOffset.Y = ImageDisplay.ViewTransform.OffsetY;
            ImageCanvas.CaptureMouse();
        }

        /// <summary>
        /// Canvas coordinates pass through the render transform and are therefore image
        /// coordinates. Container coordinates stay fixed while the canvas moves, which is why
        /// dragging uses them.
        /// </summary>
        private Point GetMouseImagePosition(MouseEventArgs e) {
            return e.GetPosition(ImageCanvas);
        }
        
        private Point GetMouseScreenPosition(MouseEventArgs e) {
            return e.GetPosition(ImageContainer);
        }

        private static void OnImageDisplayChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (!(d is ImageCanvasControl imageCanvasControl)) {
                return;
            }
            if (e.OldValue != null) {
                // Each property may be set only once; a second assignment throws.
                throw new InvalidOperationException("ImageDisplay property cannot be changed after the control is created.");
            }

            if (!(e.NewValue is ImageDisplayViewModel imageDisplay)) {
                return;
            }

            // Subscribes before the initial size report and transform are applied, so later
            // transform changes reach the canvas; extensions load here only if they were set
            // first.
            imageDisplay.ViewTransform.PropertyChanged += imageCanvasControl.ViewTransform_PropertyChanged;
            imageCanvasControl.InformAboutCanvasSize();
            imageCanvasControl.UpdateCanvasTransform();
            if (imageCanvasControl.Extensions != null) {
                imageCanvasControl.LoadExtensions();
            }
        }

        private static void ExtensionsPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (!(d is ImageCanvasControl imageCanvasControl)) {
                return;
            }
            if (e.OldValue != null) {
                throw new InvalidOperationException("Extensions property cannot be changed after the control is created.");
            }

            if (!(e.NewValue is IEnumerable<BaseImageViewerExtension>)) {
                return;
            }

            // Loads extensions only if the display is already set; otherwise OnImageDisplayChanged
            // loads them.
            if (imageCanvasControl.ImageDisplay != null) {
                imageCanvasControl.LoadExtensions();
            }
        }


        private void ViewTransform_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            // Only a change to Transform updates the canvas matrix; other ViewTransform changes
            // are ignored here.
            if (e.PropertyName == "Transform") {
                UpdateCanvasTransform();
            }
        }

        private void ImageContainer_SizeChanged(object sender, SizeChangedEventArgs e) {
            InformAboutCanvasSize();
        }

        private void ImageContainer_MouseWheel(object sender, MouseWheelEventArgs e) {
            var mousePosition = GetMouseImagePosition(e);
            double newZoom;
            if (e.Delta > 0) {
                newZoom = Math.Min(ImageDisplay.ViewTransform.Zoom * MouseWheelZoomFactor, 10);
            } else {
                newZoom = Math.Max(ImageDisplay.ViewTransform.Zoom / MouseWheelZoomFactor, 0.1);
            }
            // The offsets shift so the image point under the cursor stays under it. Example: going
            // from zoom 1 to 1.1 with the cursor at image X 100 moves OffsetX by −(110 − 100) =
            // −10.
            var newOffsetX = ImageDisplay.ViewTransform.OffsetX - (mousePosition.X * newZoom - mousePosition.X * ImageDisplay.ViewTransform.Zoom);
            var newOffsetY = ImageDisplay.ViewTransform.OffsetY - (mousePosition.Y * newZoom - mousePosition.Y * ImageDisplay.ViewTransform.Zoom);
            ImageDisplay.ViewTransform.SetTransform(newZoom, newOffsetX, newOffsetY);
            // Restarting the drag rebases it on the new offsets; otherwise the next move would add
            // the mouse delta to the pre-zoom offsets and undo the zoom's shift.
            if (IsDraggingImage) {
                StartImageDrag(GetMouseScreenPosition(e));
            }
        }

        private void ImageCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // The menu state is snapshotted before anything else, so a press that dismisses an
            // open menu is remembered on release.
            _contextMenuWasOpened = _contextMenuOpened;
            if (IsDraggingImage) {
                return;
            }
            StartImageDrag(GetMouseScreenPosition(e));
        }

        private void ImageCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            ImageCanvas.ReleaseMouseCapture();
            // A press and release with no movement, while no context menu was open at press time,
            // counts as a click and switches the view; the pixel readout is then refreshed at the
            // release point.
            if (!_hasDragged && !_contextMenuWasOpened) {
                ImageDisplay.SwitchView();
            }
            _hasDragged = false;
            var mousePosition = GetMouseImagePosition(e);
            ImageDisplay?.ShowPixelInfo(mousePosition.X, mousePosition.Y);
        }

        private void ImageCanvas_MouseMove(object sender, MouseEventArgs e) {
            if (IsDraggingImage) {
                var mousePosition = GetMouseScreenPosition(e);
                // Movement counts as a drag only once the position differs from the start, so a
                // click without movement still reaches SwitchView on release.
                if (mousePosition.X != _dragStartPosition.X || mousePosition.Y != _dragStartPosition.Y) {
                    var offsetX = _dragStartOffset.X + (mousePosition.X - _dragStartPosition.X);
                    var offsetY = _dragStartOffset.Y + (mousePosition.Y - _dragStartPosition.Y);
                    ImageDisplay.ViewTransform.SetTransform(ImageDisplay.ViewTransform.Zoom, offsetX, offsetY);
                    _hasDragged = true;
                }
            } else {
                // Without a drag, the pixel readout follows the cursor in image coordinates, and
                // each overlay gets the same position.
                var mousePosition = GetMouseImagePosition(e);
                ImageDisplay?.ShowPixelInfo(mousePosition.X, mousePosition.Y);
                foreach (var overlay in Overlays) {
                    overlay.OnMouseMove(mousePosition);
                }
            }
        }

        private void ImageCanvas_MouseLeave(object sender, MouseEventArgs e) {
            ImageDisplay?.HidePixelInfo();
            foreach (var overlay in Overlays) {
                overlay.OnMouseLeaveImage();
            }
        }

        private void ImageContextMenu_OnContextMenuOpening(object sender, ContextMenuEventArgs e) {
            foreach (var overlay in Overlays) {
                overlay.OnContextMenuOpening();
            }
        }

        private void ImageContextMenu_Opened(object sender, RoutedEventArgs e) {
            _contextMenuOpened = true;
        }

        private void ImageContextMenu_Closed(object sender, RoutedEventArgs e) {
            _contextMenuOpened = false;
        }

        private void HistogramLogScaleMenuItem_Checked(object sender, RoutedEventArgs e) {
            // Makes the histogram visible on the display when the item is checked; without a bound
            // display it does nothing.
            if (ImageDisplay == null) {
                return;
            }
            ImageDisplay.IsHistogramVisible = true;
        }
    }
}
