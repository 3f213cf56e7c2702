using System;
using System.Globalization;
using System.Linq;

namespace Zennorio.Bluetooth
{
    /// <summary>
    /// A Bluetooth address as text: six lower-case hex bytes joined by colons, most significant
    /// first ("00:1a:7d:da:71:13"), as System.Devices.Aep.DeviceAddress gives it.
    /// </summary>
    public static class BluetoothAddress
    {
        public static string ToString(ulong address) =>
            string.Join(":", Enumerable.Range(0, 6).Reverse().Select(i => ((address >> (8 * i)) & 0xFF).ToString("x2", CultureInfo.InvariantCulture)));

        /// <exception cref="FormatException">Not an address.</exception>
        public static ulong ToUInt64(string address)
        {
            string[] bytes = address?.Split(':', '-');
            if (bytes == null || bytes.Length != 6 || bytes.Any(b => b.Length != 2))
                throw new FormatException($"Invalid Bluetooth address: \"{address}\"!");
            return ulong.Parse(string.Concat(bytes), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
        }
    }
}
