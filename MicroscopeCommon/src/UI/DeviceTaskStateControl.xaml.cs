/*
 * WPF control that shows a DeviceTaskState value through a bindable dependency property, pairing
 * with DeviceViewModel.DeviceTaskState. InitializeComponent loads the control's XAML, which
 * decides how each state looks.
 */
using MicroscopeCommon.Services.Devices;
using System.Windows;
using System.Windows.Controls;

namespace MicroscopeCommon.UI
{
    public partial class DeviceTaskStateControl : Control
    {
        public DeviceTaskStateControl()
        {
            InitializeComponent();
        }

        public DeviceTaskState DeviceTaskState
        {
            get { return (DeviceTaskState)GetValue(DeviceTaskStateProperty); }
            set { SetValue(DeviceTaskStateProperty, value); }
        }

        /// <summary>
        /// No metadata is passed, so the property starts at the type's default value and any
        /// reaction to changes has to come from the XAML.
        /// </summary>
        public static readonly DependencyProperty DeviceTaskStateProperty =
                                                                      DependencyProperty.Register
                                                                      (nameof(DeviceTaskState),
                                                                       typeof(DeviceTaskState),
                                                                       typeof(DeviceTaskStateControl));
    }
}
