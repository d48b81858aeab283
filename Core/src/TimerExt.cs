/*
 * Restarts a System.Timers.Timer so its interval counts again from now.
 */
using System.Timers;

namespace Core;

public static class TimerExt
{
	public static void Reset(this System.Timers.Timer timer)
	{
		timer.Stop();
		timer.Start();
	}
}
