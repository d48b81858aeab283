/*
 * Exception subclass carrying a message and an optional inner exception, with no behavior beyond
 * Exception.
 */
using System;

namespace Core.Misc
{
	public class FatalException : Exception
	{
		public FatalException(string message) : base(message)
		{
		}

		public FatalException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
