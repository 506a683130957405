/*
 * Base view model that mirrors a device's status and task state for binding. It copies both values
 * at construction and refreshes them only when Update is called, so the view changes only as often
 * as Update runs. Subclasses get the shared services and can override Update and
 * SelectStartupSettings.
 */
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Devices;
using SoftwareCommon.UI.Core;

namespace MicroscopeCommon.UI.Core
{
    public class DeviceViewModel : BaseViewModel
    {
        private readonly IDevice _device;
        private DeviceStatus _deviceStatus;
        private DeviceTaskState _deviceTaskState;

        public DeviceViewModel(IDevice device, MicroscopeAppServices services)
        {
            _device = device;

            _deviceStatus = device.DeviceStatus;
            _deviceTaskState = device.DeviceTaskState;
            Services = services;
        }

        protected MicroscopeAppServices Services { get; }

        public DeviceStatus DeviceStatus
        {
            get { return _deviceStatus; }
            // The equality check skips SetProperty when nothing changed, so repeated Update calls
            // do not raise change notifications for unchanged values.
            set { if (value == _deviceStatus) { return; }
                SetProperty(nameof(DeviceStatus), ref _deviceStatus, value);
            }
        }

        public DeviceTaskState DeviceTaskState
        {
            get { return _deviceTaskState; }
            set
            {
                if (value == _deviceTaskState) { return; }

                SetProperty(nameof(DeviceTaskState), ref _deviceTaskState, value);
            }
        }

        /// <summary>
        /// Polls the device and pushes its current values through the setters, which notify only on
        /// real changes.
        /// </summary>
        public virtual void Update()
        {
            DeviceStatus = _device.DeviceStatus;
            DeviceTaskState = _device.DeviceTaskState;
        }

        /// <summary>
        /// Empty by default; subclasses override it to apply their own startup choices.
        /// </summary>
        public virtual void SelectStartupSettings()
        { }
    }
}
