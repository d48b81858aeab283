/*
 * Implements IMulticastService with empty Acquire, Release and Dispose methods.
 */
using System;
using Core.Services;

namespace Core.Windows;

public class MulticastServiceNoOp : IMulticastService, IDisposable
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
