// Stand-in for Windows.Devices.Bluetooth: devices are the simulated ones of SimulatedBluetooth.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Simulation;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode
    {
        Cached,
        Uncached,
    }

    public enum BluetoothConnectionStatus
    {
        Disconnected,
        Connected,
    }

    public enum BluetoothError
    {
        Success,
        RadioNotAvailable,
        ResourceInUse,
        DeviceNotConnected,
        OtherError,
        DisabledByPolicy,
        NotSupported,
        DisabledByUser,
        ConsentRequired,
        TransportNotSupported,
    }

    /// <summary>A connection to a simulated low-energy peripheral.</summary>
    public sealed class BluetoothLEDevice : IDisposable
    {
        private const string IdPrefix = "BluetoothLE#BluetoothLE";
        /// <summary>How long a connection takes to come up, as a real link does.</summary>
        private static readonly TimeSpan ConnectionTime = TimeSpan.FromMilliseconds(200);
        private readonly SimulatedPeripheral peripheral;

        private BluetoothLEDevice(SimulatedPeripheral peripheral)
        {
            this.peripheral = peripheral;
            string address = SimulatedBluetooth.AddressToString(peripheral.Address);
            DeviceInformation = new DeviceInformation(IdPrefix + address, peripheral.Name, new Dictionary<string, object>
            {
                ["System.Devices.Aep.DeviceAddress"] = address,
                ["System.Devices.Aep.IsPaired"] = false,
            }, null);
            lock (SimulatedBluetooth.Sync)
                peripheral.Connections.Add(this);
        }

        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress) =>
            Connect(() => SimulatedBluetooth.FindReachablePeripheral(bluetoothAddress));

        public static IAsyncOperation<BluetoothLEDevice> FromIdAsync(string deviceId) =>
            Connect(() => SimulatedBluetooth.Snapshot(SimulatedBluetooth.Peripherals)
                .FirstOrDefault(p => deviceId == IdPrefix + SimulatedBluetooth.AddressToString(p.Address) && p.IsInRange && SimulatedBluetooth.IsRadioOn));

        private static IAsyncOperation<BluetoothLEDevice> Connect(Func<SimulatedPeripheral> findPeripheral) =>
            AsyncOperation<BluetoothLEDevice>.Run(() =>
            {
                Thread.Sleep(ConnectionTime);
                SimulatedPeripheral peripheral = findPeripheral();
                return peripheral == null ? null : new BluetoothLEDevice(peripheral);
            });

        /// <summary>
        /// Connected as soon as the object exists in this stub; on Windows, creating the object
        /// does not by itself connect, and the status follows the actual link.
        /// </summary>
        public BluetoothConnectionStatus ConnectionStatus { get; private set; } = BluetoothConnectionStatus.Connected;

        public string Name => peripheral.Name;

        public ulong BluetoothAddress => peripheral.Address;

        public DeviceInformation DeviceInformation { get; }

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        public event TypedEventHandler<BluetoothLEDevice, object> NameChanged;

        /// <summary>
        /// cacheMode is ignored in this stub, which always reads from the simulated peripheral; on
        /// Windows, Cached may answer from the system's cache.
        /// </summary>
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode) =>
            GetServices(service => true);

        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode) =>
            GetServices(service => service.Uuid == serviceUuid);

        private IAsyncOperation<GattDeviceServicesResult> GetServices(Func<SimulatedService, bool> filter) =>
            AsyncOperation<GattDeviceServicesResult>.Run(() => IsConnected
                ? new GattDeviceServicesResult(GattCommunicationStatus.Success, SimulatedBluetooth.Snapshot(peripheral.Services).Where(filter).Select(s => new GattDeviceService(this, s)).ToArray())
                : new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, new GattDeviceService[0]));

        internal bool IsConnected => ConnectionStatus == BluetoothConnectionStatus.Connected;

        internal void OnNameChanged() => SimulatedBluetooth.Raise(() => NameChanged?.Invoke(this, null));

        internal void Drop()
        {
            lock (SimulatedBluetooth.Sync)
                peripheral.Connections.Remove(this);
            ConnectionStatus = BluetoothConnectionStatus.Disconnected;
            SimulatedBluetooth.Raise(() => ConnectionStatusChanged?.Invoke(this, null));
        }

        public void Dispose()
        {
            lock (SimulatedBluetooth.Sync)
                peripheral.Connections.Remove(this);
            ConnectionStatus = BluetoothConnectionStatus.Disconnected;
        }
    }

    /// <summary>A simulated classic device.</summary>
    public sealed class BluetoothDevice : IDisposable
    {
        private BluetoothDevice(SimulatedClassicDevice device, DeviceInformation information)
        {
            BluetoothAddress = device.Address;
            DeviceInformation = information;
        }

        public static IAsyncOperation<BluetoothDevice> FromIdAsync(string deviceId) =>
            AsyncOperation<BluetoothDevice>.Run(() =>
            {
                SimulatedClassicDevice device = SimulatedBluetooth.Snapshot(SimulatedBluetooth.ClassicDevices).FirstOrDefault(d => d.Id == deviceId);
                return device == null || !SimulatedBluetooth.IsRadioOn ? null : new BluetoothDevice(device, DeviceInformation.From(device));
            });

        public ulong BluetoothAddress { get; }

        public DeviceInformation DeviceInformation { get; }

        /// <summary>
        /// Always Allowed in this stub; on Windows the user or the system can deny access.
        /// </summary>
        public IAsyncOperation<DeviceAccessStatus> RequestAccessAsync() => AsyncOperation<DeviceAccessStatus>.Run(() => DeviceAccessStatus.Allowed);

        public void Dispose()
        {
        }
    }
}
