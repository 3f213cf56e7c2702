/*
 * Lists the device-property keys requested when enumerating Bluetooth devices, with one set for
 * Low Energy devices and one for Classic devices.
 */
namespace Zennorio.Bluetooth
{
    using System.Linq;

    internal class RequestedProperties
    {
        internal const string DeviceAddress = "System.Devices.Aep.DeviceAddress";
        internal const string IsConnected = "System.Devices.Aep.IsConnected";
        internal const string BleIsConnectable = "System.Devices.Aep.Bluetooth.Le.IsConnectable";
        internal const string SignalStrength = "System.Devices.Aep.SignalStrength";

        /// <summary>
        /// The Low Energy set, which contains each of the four constants above.
        /// </summary>
        internal static readonly string[] LE_All =
        {
            "System.Devices.Aep.Category",

            "System.Devices.Aep.ContainerId",

            DeviceAddress,

            IsConnected,

            "System.Devices.Aep.IsPaired",

            "System.Devices.Aep.IsPresent",

            "System.Devices.Aep.ProtocolId",

            BleIsConnectable,

            SignalStrength,
        };

        /// <summary>
        /// The Classic set is the Low Energy list in the same order, minus the LE-only connectable
        /// key, with the display name and model name appended. That gives 9 - 1 + 2 = 10 keys.
        /// </summary>
        internal static readonly string[] Classic_All = LE_All
                                                        .Where(str => !string.Equals(str, BleIsConnectable, System.StringComparison.Ordinal))
                        .Concat(new [] {
                            "System.ItemNameDisplay",
                            "System.Devices.Aep.ModelName",
                        })
                        .ToArray();
    }
}
