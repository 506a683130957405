/*
 * Runs a device's driver work on one dedicated background thread and tracks the connection status
 * and the latest task state. Callers queue one task at a time through InvokeTask or
 * BeginInvokeTask. A task slot guarded by ObjectLock, together with two events, hands each task to
 * Run; Run checks the allowed statuses, times the task, refreshes the status from the driver and
 * signals completion. Between tasks, the thread polls the driver through Update about every half
 * second while the device is Ready. Initialize must come before StartDeviceThread, and Dispose
 * disconnects before stopping the thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MicroscopeCommon.Models.Commands.Executors;
using MicroscopeCommon.Models.Settings;
using MicroscopeCommon.Services.Devices.Commands;
using MicroscopeCommon.Services.Drivers;
using NLog;
using SoftwareCommon.Models.Core;

namespace MicroscopeCommon.Services.Devices {
	public enum DeviceStatus {
		Disconnected,
		Ready,
		Busy
	}

	public enum DeviceTaskStatus {
		Running,
		Success,
		Error
	}
	
	public abstract class BaseDevice<D> : ModifiableObject, IDevice where D : IDeviceDriver  {
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		private const int ThreadTerminationTimeoutMS = 1000;
		private const int ThreadSleepTimeMS = 100;
		
		/// <summary>
		/// Seconds between driver updates, compared in Run with elapsed Stopwatch time.
		/// </summary>
		private const double UpdateInterval = 0.5;

		private readonly ManualResetEventSlim _stopEvent = new ManualResetEventSlim(false);

		/// <summary>
		/// Set while no task is in flight, and set at start so the first caller can claim the slot.
		/// Invoke resets it when claiming, and Run sets it only after the task's callback has run.
		/// </summary>
		private readonly ManualResetEventSlim _taskCompletedEvent = new ManualResetEventSlim(true);
		/// <summary>
		/// Set by Invoke when a task sits in the slot; it wakes Run's WaitAny and is reset once Run
		/// takes the task.
		/// </summary>
		private readonly ManualResetEventSlim _taskPendingEvent = new ManualResetEventSlim(false);
		private bool _isDisposed;

		private Thread _deviceThread;

		/// <summary>
		/// Starts as Disconnected, the enum's default value.
		/// </summary>
		private DeviceStatus _deviceStatus;
		/// <summary>
		/// Starts as a successful "Load" state, so DeviceTaskState is never null.
		/// </summary>
		private DeviceTaskState _deviceTaskState = new DeviceTaskState(DeviceTaskStatus.Success, "Load", null, null);

		/// <summary>
		/// The single task slot: Invoke writes these four fields together and Run clears them
		/// together, both under ObjectLock.
		/// </summary>
		private Func<string> _pendingTask;
		private ReadOnlyCollection<DeviceStatus> _pendingTaskSupportedStatus;
		private string _pendingTaskName;
		private Action<DeviceTaskState> _pendingTaskCallback;


		public string Name { get; private set; }
		protected MicroscopeAppServices Services { get; private set; }
		protected D Driver { get; private set; }

		public DeviceStatus DeviceStatus {
			get => GetProperty(ref _deviceStatus);
			private set => SetProperty(ref _deviceStatus, value);
		}

		public DeviceTaskState DeviceTaskState {
			get => GetProperty(ref _deviceTaskState);
			private set => SetProperty(ref _deviceTaskState, value);
		}

		protected abstract ReadOnlyCollection<Type> DriversType { get; }

		public abstract bool HasPendingChanges { get; }

		public abstract string SaveUserSettings(string directory);
		public abstract void FreezeUserSettings();
		public abstract void UnfreezeUserSettings();

		/// <summary>
		/// PingCommand here resolves to the device command from the imported Devices.Commands
		/// namespace.
		/// </summary>
		public virtual ReadOnlyCollection<Type> CommandsType =>
			new List<Type> {
				typeof(ConnectCommand),
				typeof(DisconnectCommand),
				typeof(PingCommand),
				typeof(WaitReadyCommand)
			}.AsReadOnly();


		/// <summary>
		/// Reads this device's driver type name from settings and picks the class in DriversType
		/// whose name, minus "Driver", matches; for example, "Stage" matches StageDriver.
		/// </summary>
		public virtual string Initialize(string name, MicroscopeAppServices services) {
			Name = name;
			Services = services;

			var error = services.SettingsManager.GetDriverType(name, out var driverTypeName);
			if (error != null) {
				return "Could not get driver type for component " + name + ". " + error;
			}

			var driverType = DriversType.FirstOrDefault(t => DriverUtils.GetDriverTypeName(t) == driverTypeName);
			if (driverType == null) {
				return "Unknown driver type '" + driverTypeName + "'.";
			}

			// The driver class needs a public parameterless constructor.
			Driver = (D) Activator.CreateInstance(driverType);
			string message = Driver.Initialize(name, services);
			if (message != null) {
				return "Could not initialize driver for component " + name + ". " + message;
			}

			return null;
		}

		/// <summary>
		/// Does nothing after Dispose, and throws if the thread was already started.
		/// </summary>
		public void StartDeviceThread() {
			lock (ObjectLock) {
				if (_isDisposed) {
					return;
				}
			}
			
			if (_deviceThread != null) {
				throw new InvalidOperationException("Device thread is already started.");
			}

			// As a background thread, it does not keep the process alive.
			_deviceThread = new Thread(Run) {
				Priority = ThreadPriority.AboveNormal,
				IsBackground = true
			};
			_deviceThread.Start();
		}


		/// <summary>
		/// Runs Disconnect through the device thread first, so the driver is released before the
		/// thread stops. A background thread that does not exit within the timeout is left to the
		/// end of the process.
		/// </summary>
		public virtual void Dispose() {
			lock (ObjectLock) {
				_isDisposed = true;
			}
			
			// Make sure to finalize the disconnect command before stopping the thread
			if (_deviceThread == null) {
				// With no thread, a synchronous Disconnect would wait forever for a completion
				// that no one would signal.
				return;
			}
			
			// Disconnect waits with a zero timeout, so if a task is still in flight it returns the
			// busy result at once and the thread is stopped without disconnecting.
			Disconnect();
			
			_stopEvent.Set();

			// Waits at most ThreadTerminationTimeoutMS, which is 1000 ms.
			_deviceThread?.Join(ThreadTerminationTimeoutMS);
		}

		
		/// <summary>
		/// Runs on the device thread during periodic polling and returns an error text or null.
		/// </summary>
		protected virtual string Update() {
			return Driver.Update();
		}
		
		/// <summary>
		/// Runs the task on the device thread and blocks until it finishes. taskName defaults to
		/// the calling member's name and supportedStatus to Ready only. timeout is how long to wait
		/// for a busy device, where 0 means fail at once.
		/// </summary>
		protected DeviceTaskResult InvokeTask(Func<string> task, [System.Runtime.CompilerServices.CallerMemberName] string taskName = null, ReadOnlyCollection<DeviceStatus> supportedStatus = null, int timeout = 0) {
			if (supportedStatus == null) {
				supportedStatus = new List<DeviceStatus> {DeviceStatus.Ready}.AsReadOnly();
			}

			return Invoke(task, taskName, supportedStatus, timeout: timeout, synchronous: true);
		}

		/// <summary>
		/// Queues the task and returns at once; a result with no error only means the task was
		/// queued.
		/// </summary>
		protected DeviceTaskResult BeginInvokeTask(Func<string> task, [System.Runtime.CompilerServices.CallerMemberName] string taskName = null, ReadOnlyCollection<DeviceStatus> supportedStatus = null, int timeout = 0) {
			if (supportedStatus == null) {
				supportedStatus = new List<DeviceStatus> {DeviceStatus.Ready}.AsReadOnly();
			}

			return Invoke(task, taskName, supportedStatus, timeout: timeout, synchronous: false);
		}
		
		
		private DeviceTaskResult Invoke(Func<string> task, string taskName, ReadOnlyCollection<DeviceStatus> supportedStatus, int timeout, bool synchronous) {
			if (task == null) {
				throw new ArgumentNullException(nameof(task));
			}

			if (taskName == null) {
				throw new ArgumentNullException(nameof(taskName));
			}

			if (supportedStatus == null) {
				throw new ArgumentNullException(nameof(supportedStatus));
			}

			// Filled by the callback that Run invokes on the device thread before it sets the
			// completed event.
			DeviceTaskState ownState = null;
			while (true) {
				lock (ObjectLock) {
					// Claiming the slot under the lock ensures at most one caller wins when the
					// completed event is set.
					if (_taskCompletedEvent.IsSet) {
						_pendingTask = task;
						_pendingTaskName = taskName;
						_pendingTaskSupportedStatus = supportedStatus;
						_pendingTaskCallback = state => ownState = state;
						_taskCompletedEvent.Reset();
						_taskPendingEvent.Set();
						break;
					}
				}

				// Waits up to timeout ms for the running task, then loops to try the claim again,
				// since another caller may take the slot first; Wait(0) fails at once and Wait(-1)
				// waits forever.
				if (_taskCompletedEvent.Wait(timeout)) {
					continue;
				}

				return new DeviceTaskResult("The device is busy executing another task.");
			}


			// Reads the state the device thread handed to this task before it set the completed event.
			if (synchronous) {
				_taskCompletedEvent.Wait();
				// ExecutionTime is null when the task was refused because of the device's status.
				return new DeviceTaskResult(ownState.Error, ownState.ExecutionTime);
			}

			// Both Error and ExecutionTime are null: the task is queued but not finished.
			return new DeviceTaskResult();
		}
		
		
		/// <summary>
		/// Device thread loop: it wakes on stop, on a pending task, or every ThreadSleepTimeMS (100
		/// ms) to poll the driver.
		/// </summary>
		private void Run() {
			var lastUpdateTime = Stopwatch.GetTimestamp();
			var handles = new[] { _stopEvent.WaitHandle, _taskPendingEvent.WaitHandle };
			while (true) {
				WaitHandle.WaitAny(handles, ThreadSleepTimeMS);

				// Stop takes priority over a pending task, which then never runs.
				if (_stopEvent.IsSet) {
					return;
				}
				
				// Pending task first
				if (_taskPendingEvent.IsSet) {
					Func<string> task;
					string taskName;
					ReadOnlyCollection<DeviceStatus> supportedStatus;
					Action<DeviceTaskState> callback;

					// Copies and clears the slot under the lock, then runs the task outside the
					// lock so callers are not held during it.
					lock (ObjectLock) {
						task = _pendingTask;
						taskName = _pendingTaskName;
						supportedStatus = _pendingTaskSupportedStatus;
						_pendingTask = null;
						_pendingTaskName = null;
						_pendingTaskSupportedStatus = null;
						callback = _pendingTaskCallback;
						_pendingTaskCallback = null;
						_taskPendingEvent.Reset();
					}

					// A refused task changes only the task state and not the device status; for
					// example, Ping while Disconnected records an Error state named "Ping".
					if (!supportedStatus.Contains(DeviceStatus)) {
						var errorStr = DeviceStatus == DeviceStatus.Disconnected
							? "The device is disconnected."
							: "The device is in a state that does not supports execution of this task.";
						DeviceTaskState = new DeviceTaskState(DeviceTaskStatus.Error, taskName, null, errorStr);
					}
					else {
						// Busy lasts only for the task; UpdateStatusFromDriver below sets Ready or
						// Disconnected.
						DeviceStatus = DeviceStatus.Busy;
						DeviceTaskState = new DeviceTaskState(DeviceTaskStatus.Running, taskName, null, null);

						var taskStart = Stopwatch.GetTimestamp();
						var error = task();
						// Converts the tick difference to milliseconds; for example, 2,500 ticks
						// at a frequency of 10,000,000 give 0.25 ms.
						var executionTime = (double) (Stopwatch.GetTimestamp() - taskStart) / Stopwatch.Frequency * 1000;

						// Signal the status and the task state
						UpdateStatusFromDriver();

						DeviceTaskState = new DeviceTaskState(error == null ? DeviceTaskStatus.Success : DeviceTaskStatus.Error, taskName, executionTime, error);
					}

					// Signal that the task has been processed
					callback?.Invoke(DeviceTaskState);
					// Set only after the callback, so a synchronous caller can read its state;
					// this also frees the slot for the next task.
					_taskCompletedEvent.Set();
				}

				// If we are currently ready then update
				if (DeviceStatus == DeviceStatus.Ready && (double) (Stopwatch.GetTimestamp() - lastUpdateTime) / Stopwatch.Frequency > UpdateInterval) {
					lastUpdateTime = Stopwatch.GetTimestamp();

					var error = Update();

					// Signal the status and the task state
					UpdateStatusFromDriver();
					// An update error marks the task state only when the driver has lost its
					// connection; either way it is logged as a warning.
					if (error != null) {
						if (!Driver.IsConnected) {
							DeviceTaskState = new DeviceTaskState(DeviceTaskStatus.Error, "Update", null, error);
						}
					}

					if (error != null) {
						Log.Warn("Error occurred while updating. " + error);
					}
				}
			}
		}

		/// <summary>
		/// Ready whenever the driver reports a connection; when the connection is lost from a
		/// non-disconnected status, the driver's disconnect runs here on the device thread before
		/// the status becomes Disconnected.
		/// </summary>
		private void UpdateStatusFromDriver() {
			if (Driver.IsConnected) {
				DeviceStatus = DeviceStatus.Ready;
			}
			else {
				if (DeviceStatus != DeviceStatus.Disconnected) {
					DisconnectTask();
				}

				DeviceStatus = DeviceStatus.Disconnected;
			}
		}

		
		#region ICommandExecutor

		/// <summary>
		/// Allowed from Disconnected or Ready, so connecting an already connected device is
		/// accepted; Disconnect allows the same statuses.
		/// </summary>
		public DeviceTaskResult Connect() {
			return InvokeTask(ConnectTask, "Connect", new List<DeviceStatus> {DeviceStatus.Disconnected, DeviceStatus.Ready}.AsReadOnly());
		}
		
		public DeviceTaskResult BeginConnect() {
			return BeginInvokeTask(ConnectTask, "Connect", new List<DeviceStatus> {DeviceStatus.Disconnected, DeviceStatus.Ready}.AsReadOnly());
		}
		
		protected virtual string ConnectTask() {
			return Driver.Connect();
		}


		public DeviceTaskResult Disconnect() {
			return InvokeTask(DisconnectTask, "Disconnect", new List<DeviceStatus> {DeviceStatus.Disconnected, DeviceStatus.Ready}.AsReadOnly());
		}
		
		public DeviceTaskResult BeginDisconnect() {
			return BeginInvokeTask(DisconnectTask, "Disconnect", new List<DeviceStatus> {DeviceStatus.Disconnected, DeviceStatus.Ready}.AsReadOnly());
		}
		
		protected virtual string DisconnectTask() {
			return Driver.Disconnect();
		}


		/// <summary>
		/// Uses the default allowed status, Ready only.
		/// </summary>
		public DeviceTaskResult Ping() {
			return InvokeTask(PingTask, "Ping");
		}
		
		private string PingTask() {
			return Driver.Ping();
		}


		/// <summary>
		/// Waits until no task is in flight (a timeout of -1 waits forever), then maps the status
		/// and last task state to a result: Ready with a successful last task succeeds, while
		/// Disconnected or a failed last task returns an error.
		/// </summary>
		public DeviceTaskResult WaitReady(int timeout = -1) {
			if (!_taskCompletedEvent.Wait(timeout)) {
				return new DeviceTaskResult("Device was not ready within the specified timeout.");
			}

			var deviceStatus = DeviceStatus;
			var taskState = DeviceTaskState;

			if (deviceStatus == DeviceStatus.Ready && taskState.Status == DeviceTaskStatus.Success) {
				return new DeviceTaskResult();
			}

			if (deviceStatus == DeviceStatus.Disconnected) {
				return new DeviceTaskResult("Device is disconnected.");
			}

			if (taskState.Status == DeviceTaskStatus.Error) {
				return new DeviceTaskResult(taskState.Error);
			}

			throw new Exception("Device is busy even if device ready was signaled.");
		}


		/// <summary>
		/// Runs the command on the calling thread; device commands then go through the task methods
		/// above.
		/// </summary>
		public MicroscopeCommon.Models.Commands.IResponse Execute(MicroscopeCommon.Models.Commands.ICommand command, CancellationToken ct = default) {
			return command.Apply(this, ct);
		}


		public void ResetExecutor() { }

		#endregion
	}


	/// <summary>
	/// Error is null on success; ExecutionTime, in milliseconds, is set only for a task that ran
	/// through the synchronous path.
	/// </summary>
	public class DeviceTaskResult {
		public string Error { get; }
		public double? ExecutionTime { get; }

		public DeviceTaskResult(string error = null, double? executionTime = null) {
			Error = error;
			ExecutionTime = executionTime;
		}
	}
}
