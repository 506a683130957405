using System.Windows.Controls;

namespace TimeLapseController.UI;

/// <summary>
/// The time-lapse section of the main window: run buttons and state, and the acquisition and
/// photomanipulation settings tabs.
/// </summary>
public partial class TimeLapseControllerPanel : UserControl
{
    public TimeLapseControllerPanel(TimeLapseControllerViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
