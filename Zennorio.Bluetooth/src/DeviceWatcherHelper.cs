
/*
 * Builds device watchers preconfigured with AQS filters and a factory that wraps each
 * DeviceInformation into a device object.
 */
namespace Zennorio.Bluetooth
{
    internal static class DeviceWatcherHelper
    {
        /// <summary>
        /// Devices that also report the BLE protocol are excluded, which leaves Classic-only
        /// devices.
        /// </summary>
        private static readonly string BtClassicAqs_AllDevices =
            AqsFilter.And(
                AqsFilter.Protocol(AqsFilter.ProtocolId.BluetoothClassic),
                AqsFilter.Not(AqsFilter.Protocol(AqsFilter.ProtocolId.BLE))
            );

        private static readonly string BleAqs_AllDevices =
            AqsFilter.Protocol(AqsFilter.ProtocolId.BLE);

        public static DeviceWatcherHelper<BtClassicDevice> CreateBtClassicWatcher()
            => new DeviceWatcherHelper<BtClassicDevice>(BtClassicAqs_AllDevices, RequestedProperties.Classic_All,
                (devInfo) => new BtClassicDevice(devInfo), false);
    }
}
