/*
 * Holds an illumination view model as a WPF dependency property and turns each image display into
 * an illumination overlay built from that model. Assigning a non-null view model sets the base
 * class's IsOverlayConfigured flag through the property-changed callback.
 */
namespace ImageViewer.UI.IlluminationExtension
{
  #region Using Directives

  using ImageViewer.UI.Extensions;
  using System.Windows;

  #endregion Using Directives

  public class IlluminationExtension : BaseImageViewerExtension
  {
    #region Public Properties

    #region ViewModel

    /// <summary>
    /// The callback registered here runs on every change of ViewModel, including changes made
    /// through bindings and styles, not only through the CLR setter.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty =
      DependencyProperty.Register("ViewModel", typeof(IlluminationExtensionViewModel), typeof(IlluminationExtension),
      new PropertyMetadata(new PropertyChangedCallback(ViewModelPropertyChangedCallback)));

    public IlluminationExtensionViewModel ViewModel
    {
      get { return (IlluminationExtensionViewModel)GetValue(ViewModelProperty); }
      set { SetValue(ViewModelProperty, value); }
    }

    #endregion ViewModel

    #endregion Public Properties

    #region Public Methods

    public IlluminationExtension()
    {
    }

    #endregion Public Methods

    #region Public Overrides

    public override BaseImageOverlay GenerateOverlay(ImageDisplayViewModel imageDisplay)
    {
      // Passes whatever ViewModel holds at call time, which is null if it was never assigned.
      return new IlluminationOverlay(imageDisplay, ViewModel);
    }

    #endregion Public Overrides

    #region Private Methods

    private static void ViewModelPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      if (d is IlluminationExtension imageExtension)
      {
        // Clearing ViewModel to null does not reset IsOverlayConfigured, so the flag stays true
        // once set.
        if (e.NewValue != null)
        {
          imageExtension.IsOverlayConfigured = true;
        }
      }
    }

    #endregion Private Methods
  }
}
