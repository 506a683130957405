/*
 * Reads the two illumination angles from component settings once, at construction, and exposes
 * them read-only for the illumination overlay to use.
 */
namespace ImageViewer.UI.IlluminationExtension
{
  #region Using Directives

  using ImageViewer.Models.Settings;
  using SoftwareCommon.UI.Core;
  using System.Windows;
  using System.Windows.Threading;

  #endregion Using Directives

  public class IlluminationExtensionViewModel : BaseViewModel
  {
    #region Public Constructors

    public IlluminationExtensionViewModel(ImageViewerComponentSettings settings)
    {
      Illumination1Angle = settings.Illumination1Angle;
      Illumination2Angle = settings.Illumination2Angle;
    }

    #endregion Public Constructors

    #region Public Properties
    /// <summary>
    /// Get-only doubles copied in the constructor, so later changes to the settings object are not
    /// seen here.
    /// </summary>
    public double Illumination1Angle { get; }
    public double Illumination2Angle { get; }

    #endregion Public Properties
  }
}
