/*
 * Adapts a typed initialization action to an untyped Invoke. A null action is rejected at
 * construction, and an object that isn't a T, null included, throws InvalidCastException.
 */
using System;

namespace Core.Misc
{
	public class Initializer<T> : IInitializer where T : class
	{
		readonly Action<T> _Init;

		public Initializer(Action<T> action)
		{
			_Init = action ?? throw new ArgumentNullException(nameof(action));
		}

		public void Invoke(object obj)
		{
			if(obj is T typedObj)
			{
				_Init.Invoke(typedObj);
			}
			else
			{
				throw new InvalidCastException($"Expected object of type {typeof(T).Name}.");
			}
		}
	}
}
