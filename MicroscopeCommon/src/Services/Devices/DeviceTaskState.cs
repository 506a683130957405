/*
 * Holds one device task's outcome: its name, status, optional execution time and an error message.
 * The constructor requires the error message exactly when the status is Error, so a non-null Error
 * always means the task failed.
 */
using System;

namespace MicroscopeCommon.Services.Devices
{
    public class DeviceTaskState
    {
        public DeviceTaskState(DeviceTaskStatus taskStatus, string taskName, double? executionTime = null, string error = null)
        {
            if (taskName == null)
            {
                throw new ArgumentNullException(nameof(taskName));
            }

            if (taskStatus == DeviceTaskStatus.Error && error == null)
            {
                throw new ArgumentNullException(nameof(error), "Error message cannot be null if status is Error");
            }

            if (taskStatus != DeviceTaskStatus.Error && error != null)
            {
                throw new ArgumentException("Error message can only have non-null value if status is not Error", nameof(error));
            }

            this.Status = taskStatus;
            this.TaskName = taskName;
            this.Error = error;
            this.ExecutionTime = executionTime;
        }

        public string TaskName { get; }
        public DeviceTaskStatus Status { get; }
        public double? ExecutionTime { get; }
        public string Error { get; }
        /// <summary>
        /// Uses Math.Round's default round-half-to-even, so 12.5 gives "Name (12 ms)" and 13.5
        /// gives "Name (14 ms)". With no execution time the label is just the task name.
        /// </summary>
        public string Label => this.ExecutionTime.HasValue ? $"{this.TaskName} ({Math.Round(this.ExecutionTime.Value)} ms)" : this.TaskName;
    }
}
