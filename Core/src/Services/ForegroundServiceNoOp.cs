/*
 * Implements IForegroundService with empty Acquire, Release and Dispose methods.
 */
using System;

namespace Core.Services;

public class ForegroundServiceNoOp : IForegroundService, IDisposable
{
	public void Acquire()
	{
	}

	public void Release()
	{
	}

	public void Dispose()
	{
	}
}
