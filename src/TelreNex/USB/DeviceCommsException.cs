/*
 * A custom exception type that carries a message and, optionally, the exception that caused it.
 */
using System;

namespace TelreNex.USB
{
    public class DeviceCommsException : Exception
    {
        public DeviceCommsException(string message) : base(message) { }
        public DeviceCommsException(string message, Exception innerException) : base(message, innerException) { }
    }
}
