/*
 * Lists the six states the time-lapse controller can report.
 */
namespace TimeLapseController.Services.TimeLapseController.Models;

public enum TimeLapseControllerStatus
{
	Ready,
	Acquiring,
	Photomanipulation,
	Waiting,
	Paused,
	Error,
}
