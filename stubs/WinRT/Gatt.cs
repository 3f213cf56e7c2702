// Stand-in for Windows.Devices.Bluetooth.GenericAttributeProfile, served by the simulated peripherals.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.Simulation;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success,
        Unreachable,
        ProtocolError,
        AccessDenied,
    }

    [Flags]
    public enum GattCharacteristicProperties : uint
    {
        None = 0,
        Broadcast = 1,
        Read = 2,
        WriteWithoutResponse = 4,
        Write = 8,
        Notify = 16,
        Indicate = 32,
        AuthenticatedSignedWrites = 64,
        ExtendedProperties = 128,
        ReliableWrites = 256,
        WritableAuxiliaries = 512,
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None = 0,
        Notify = 1,
        Indicate = 2,
    }

    public enum GattWriteOption
    {
        WriteWithResponse,
        WriteWithoutResponse,
    }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }

        public GattCommunicationStatus Status { get; }
        /// <summary>
        /// Always null in this stub, even when Status reports a failure; on Windows it carries the
        /// ATT error when Status is ProtocolError.
        /// </summary>
        public byte? ProtocolError => null;
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }

        public GattCommunicationStatus Status { get; }
        /// <summary>
        /// Always null here as well, unlike Windows.
        /// </summary>
        public byte? ProtocolError => null;
        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattReadResult
    {
        internal GattReadResult(GattCommunicationStatus status, byte? protocolError, IBuffer value)
        {
            Status = status;
            ProtocolError = protocolError;
            Value = value;
        }

        public GattCommunicationStatus Status { get; }
        public byte? ProtocolError { get; }
        public IBuffer Value { get; }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer value)
        {
            CharacteristicValue = value;
            Timestamp = DateTimeOffset.Now;
        }

        public IBuffer CharacteristicValue { get; }
        public DateTimeOffset Timestamp { get; }
    }

    public sealed class GattDeviceService : IDisposable
    {
        private readonly BluetoothLEDevice device;
        private readonly SimulatedService service;

        internal GattDeviceService(BluetoothLEDevice device, SimulatedService service)
        {
            this.device = device;
            this.service = service;
        }

        public Guid Uuid => service.Uuid;

        /// <summary>
        /// Always Allowed in this stub; on Windows access can be denied.
        /// </summary>
        public IAsyncOperation<DeviceAccessStatus> RequestAccessAsync() => AsyncOperation<DeviceAccessStatus>.Run(() => DeviceAccessStatus.Allowed);

        /// <summary>
        /// The cache mode is ignored: characteristics always come from the simulated peripheral,
        /// whereas Windows can answer Cached requests from its cache.
        /// </summary>
        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode) => GetCharacteristics(c => true);

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode) =>
            GetCharacteristics(c => c.Uuid == characteristicUuid);

        private IAsyncOperation<GattCharacteristicsResult> GetCharacteristics(Func<SimulatedCharacteristic, bool> filter) =>
            AsyncOperation<GattCharacteristicsResult>.Run(() => device.IsConnected
                ? new GattCharacteristicsResult(GattCommunicationStatus.Success, SimulatedBluetooth.Snapshot(service.Characteristics).Where(filter).Select(c => new GattCharacteristic(device, c)).ToArray())
                : new GattCharacteristicsResult(GattCommunicationStatus.Unreachable, new GattCharacteristic[0]));

        /// <summary>
        /// Does nothing in this stub; on Windows disposing closes the service.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class GattCharacteristic
    {
        /// <summary>ATT error: the attribute can't be read.</summary>
        private const byte ReadNotPermitted = 0x02;
        private readonly BluetoothLEDevice device;
        private readonly SimulatedCharacteristic characteristic;
        /// <summary>The notifications not yet delivered, one after another in their order.</summary>
        private Task notifications = Task.CompletedTask;

        internal GattCharacteristic(BluetoothLEDevice device, SimulatedCharacteristic characteristic)
        {
            this.device = device;
            this.characteristic = characteristic;
        }

        public Guid Uuid => characteristic.Uuid;

        public GattCharacteristicProperties CharacteristicProperties => characteristic.Properties;

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue value) =>
            AsyncOperation<GattCommunicationStatus>.Run(() =>
            {
                if (!device.IsConnected)
                    return GattCommunicationStatus.Unreachable;
                if (value != GattClientCharacteristicConfigurationDescriptorValue.None && !characteristic.Properties.HasFlag(GattCharacteristicProperties.Notify))
                    return GattCommunicationStatus.ProtocolError;
                lock (SimulatedBluetooth.Sync)
                {
                    characteristic.Subscribers.Remove(this);
                    if (value != GattClientCharacteristicConfigurationDescriptorValue.None)
                        characteristic.Subscribers.Add(this);
                }
                return GattCommunicationStatus.Success;
            });

        /// <summary>
        /// The cache mode is ignored here too, so every read returns the current simulated value.
        /// </summary>
        public IAsyncOperation<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode) =>
            AsyncOperation<GattReadResult>.Run(() =>
            {
                if (!device.IsConnected)
                    return new GattReadResult(GattCommunicationStatus.Unreachable, null, null);
                byte? error = characteristic.Properties.HasFlag(GattCharacteristicProperties.Read) ? characteristic.ReadProtocolError : ReadNotPermitted;
                return error.HasValue
                    ? new GattReadResult(GattCommunicationStatus.ProtocolError, error, null)
                    : new GattReadResult(GattCommunicationStatus.Success, null, new Storage.Streams.Buffer(characteristic.Value.ToArray()));
            });

        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption) =>
            AsyncOperation<GattCommunicationStatus>.Run(() =>
            {
                if (!device.IsConnected)
                    return GattCommunicationStatus.Unreachable;
                var needed = writeOption == GattWriteOption.WriteWithResponse ? GattCharacteristicProperties.Write : GattCharacteristicProperties.WriteWithoutResponse;
                if (!characteristic.Properties.HasFlag(needed))
                    return GattCommunicationStatus.ProtocolError;
                // Only this stub's own Buffer is accepted; any other IBuffer fails the cast, while
                // Windows takes any buffer.
                characteristic.Value = ((Storage.Streams.Buffer)value).Bytes.ToArray();
                return GattCommunicationStatus.Success;
            });

        internal void OnNotify(byte[] value)
        {
            if (!device.IsConnected)
                return;
            var args = new GattValueChangedEventArgs(new Storage.Streams.Buffer(value.ToArray()));
            lock (SimulatedBluetooth.Sync)
                notifications = notifications.ContinueWith(_ => ValueChanged?.Invoke(this, args));
        }
    }
}
