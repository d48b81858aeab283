/*
 * Exception type that carries only a message, for network-level errors.
 */
using System;

namespace Core.Net
{
    public class NetworkException : Exception
    {
        public NetworkException(string msg)
            : base(msg)
        {
        }
    }
}
