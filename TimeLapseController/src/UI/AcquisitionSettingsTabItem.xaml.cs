/*
 * Code-behind for a tab item that holds its AcquisitionSettingsViewModel in the ViewModel
 * dependency property, so that XAML bindings can reach it.
 */
using System.Windows;
using System.Windows.Controls;

namespace TimeLapseController.UI;

public partial class AcquisitionSettingsTabItem : TabItem
{
    #region Dependency properties

    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        "ViewModel", typeof(AcquisitionSettingsViewModel), typeof(AcquisitionSettingsTabItem));

    #endregion

    public AcquisitionSettingsTabItem()
    {
        InitializeComponent();
    }

    public AcquisitionSettingsViewModel ViewModel
    {
        get => (AcquisitionSettingsViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }
}
