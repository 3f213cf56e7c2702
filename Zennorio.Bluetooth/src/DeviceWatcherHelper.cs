using Zennorio.Bluetooth.Reflection;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Enumeration;
using Windows.UI.Core;

namespace Zennorio.Bluetooth
{
    internal static class DeviceWatcherHelper
    {
        /// <summary>
        /// Classic devices are matched by protocol id, with the low-energy protocol excluded so
        /// dual-mode entries are not listed here too.
        /// </summary>
        private static readonly string BtClassicAqs_AllDevices =
            AqsFilter.And(
                AqsFilter.Protocol("e0cbf06c-cd8b-4647-bb8a-263b43f0f974"),
                AqsFilter.Not(AqsFilter.Protocol("bb7bb05e-5972-42b5-94fc-76eaa7084d49"))
            );

        private static readonly string BleAqs_AllDevices =
            AqsFilter.Protocol("bb7bb05e-5972-42b5-94fc-76eaa7084d49");

        /// <summary>
        /// Each match is wrapped in a new BtClassicDevice that is not yet connected.
        /// </summary>
        public static DeviceWatcherHelper<BtClassicDevice> CreateBtClassicWatcher()
            => new DeviceWatcherHelper<BtClassicDevice>(BtClassicAqs_AllDevices, RequestedProperties.Classic_All,
                (devInfo) => new BtClassicDevice(devInfo), false);
    }
}
