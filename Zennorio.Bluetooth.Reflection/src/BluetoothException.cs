/*
 * Defines an exception type for failed Bluetooth operations, optionally wrapping the underlying
 * cause as its inner exception.
 */
using System;

namespace Zennorio.Bluetooth.Reflection
{
    /// <summary>A Bluetooth operation failed.</summary>
    public class BluetoothException : Exception
    {
        public BluetoothException(string message) : base(message)
        {
        }

        public BluetoothException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
