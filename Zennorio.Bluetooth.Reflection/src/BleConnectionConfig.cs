using System;

namespace Zennorio.Bluetooth.Reflection
{
    /// <summary>
    /// What a connection manager connects to (a device address, or the first device that
    /// DeviceSearchMatch accepts) and which characteristic's notifications it receives.
    /// </summary>
    public class BleConnectionConfig
    {
        public enum ConnectOption
        {
            DeviceAddress,
            Delegate,
        }

        public ConnectOption DeviceConnectOption { get; set; }

        /// <summary>The address to connect to, as BluetoothAddress.ToString gives it, with DeviceAddress.</summary>
        public string DeviceAddress { get; set; }

        /// <summary>Picks the device to connect to, with Delegate.</summary>
        public Func<IBleSearchResultItem, bool> DeviceSearchMatch { get; set; }

        /// <summary>Starts every log line, to tell managers apart.</summary>
        public string LogPrefix { get; set; }

        /// <summary>With no notification for this long, the device is searched for again; zero for never.</summary>
        public TimeSpan NoDataTimeout { get; set; }

        public Guid NotifyCharacteristicService { get; set; }

        public Guid NotifyCharacteristic { get; set; }

        /// <summary>Whether the Bluetooth radio may be turned off and on again when the device can't be reached.</summary>
        public bool EnableBtRadioCycling { get; set; }
    }
}
