/*
 * Process-wide service locator backed by one static ObjectRegistry; services are registered as
 * instances, and RegisterSingleton builds one with the type's parameterless constructor before
 * registering it.
 */
using System;
using Core.Misc;

namespace Core.Services;

public static class CService
{
	private static ObjectRegistry<object> ServiceRegistry = new ObjectRegistry<object>();

	public static void Register(object service)
	{
		ServiceRegistry.Register(service);
	}

	public static void Register<T>(T service)
	{
		ServiceRegistry.Register(service);
	}

	public static void RegisterSingleton<T>()
	{
		Register(Activator.CreateInstance<T>());
	}

	public static T Get<T>() where T : class
	{
		return ServiceRegistry.Get<T>();
	}

	public static object Get(Type t)
	{
		return ServiceRegistry.Get(t);
	}
}
