/*
 * Defines the Ready, TimeLapse and Busy commands for the time-lapse controller.
 */
namespace TimeLapseController.Services.TimeLapseController.Models;

public enum TimeLapseControllerCommand
{
	Ready,
	TimeLapse,
	Busy
}
