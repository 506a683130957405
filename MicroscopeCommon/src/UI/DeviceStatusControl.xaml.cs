/*
 * WPF control that shows a DeviceStatus value, exposed as a dependency property so it can be
 * bound, for example to DeviceViewModel.DeviceStatus. InitializeComponent loads the control's
 * XAML, which defines how each status is drawn.
 */
using MicroscopeCommon.Services.Devices;
using System.Windows;
using System.Windows.Controls;

namespace MicroscopeCommon.UI
{
    public partial class DeviceStatusControl : Control
    {
        public DeviceStatusControl()
        {
            InitializeComponent();
        }

        public DeviceStatus DeviceStatus
        {
            get { return (DeviceStatus)GetValue(DeviceStatusProperty); }
            set { SetValue(DeviceStatusProperty, value); }
        }

        /// <summary>
        /// Registered without metadata, so the default is the type's default value and no change
        /// callback runs; the visuals must react through XAML bindings or triggers.
        /// </summary>
        public static readonly DependencyProperty DeviceStatusProperty =
                                                                     DependencyProperty.Register
                                                                     (nameof(DeviceStatus),
                                                                      typeof(DeviceStatus),
                                                                      typeof(DeviceStatusControl));
    }
}
