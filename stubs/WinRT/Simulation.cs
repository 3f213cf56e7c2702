// Stand-in only (no such API on Windows): the simulated Bluetooth radio and devices that a test or
// the example puts in range, so that Zennorio.Bluetooth runs on machines without Bluetooth.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;

namespace Windows.Devices.Bluetooth.Simulation
{
    public static class SimulatedBluetooth
    {
        internal static readonly object Sync = new object();
        internal static readonly List<SimulatedPeripheral> Peripherals = new List<SimulatedPeripheral>();
        internal static readonly List<SimulatedClassicDevice> ClassicDevices = new List<SimulatedClassicDevice>();
        internal static readonly List<BluetoothLEAdvertisementWatcher> RunningWatchers = new List<BluetoothLEAdvertisementWatcher>();
        internal static readonly List<DeviceWatcher> RunningDeviceWatchers = new List<DeviceWatcher>();
        private static bool isRadioOn = true;

        /// <summary>Whether the machine has a Bluetooth radio at all.</summary>
        public static bool HasRadio { get; set; } = true;

        /// <summary>The radio's state; turning it off stops the advertisement watchers with an error and drops every connection.</summary>
        public static bool IsRadioOn
        {
            get => HasRadio && isRadioOn;
            set
            {
                BluetoothLEAdvertisementWatcher[] watchers;
                lock (Sync)
                {
                    isRadioOn = value;
                    watchers = value ? new BluetoothLEAdvertisementWatcher[0] : RunningWatchers.ToArray();
                }
                if (value)
                    return;
                foreach (BluetoothLEAdvertisementWatcher watcher in watchers)
                    watcher.StopWith(BluetoothError.RadioNotAvailable);
                foreach (SimulatedPeripheral peripheral in Snapshot(Peripherals))
                    peripheral.DropConnections();
            }
        }

        public static SimulatedPeripheral AddPeripheral(ulong address, string name)
        {
            var peripheral = new SimulatedPeripheral(address, name);
            lock (Sync)
                Peripherals.Add(peripheral);
            return peripheral;
        }

        public static SimulatedClassicDevice AddClassicDevice(ulong address, string name, DevicePairingKinds pairingKind, string pin = null)
        {
            var device = new SimulatedClassicDevice(address, name, pairingKind, pin);
            lock (Sync)
                ClassicDevices.Add(device);
            return device;
        }

        /// <summary>Takes every simulated device away and turns the radio on.</summary>
        public static void Reset()
        {
            foreach (SimulatedPeripheral peripheral in Snapshot(Peripherals))
                peripheral.IsInRange = false;
            lock (Sync)
            {
                Peripherals.Clear();
                ClassicDevices.Clear();
            }
            HasRadio = true;
            IsRadioOn = true;
        }

        internal static T[] Snapshot<T>(List<T> list)
        {
            lock (Sync)
                return list.ToArray();
        }

        internal static SimulatedPeripheral FindReachablePeripheral(ulong address) =>
            IsRadioOn ? Snapshot(Peripherals).FirstOrDefault(p => p.Address == address && p.IsInRange) : null;

        /// <summary>Raises an event on a thread-pool thread, never inside the caller's call.</summary>
        internal static void Raise(Action raise) => ThreadPool.QueueUserWorkItem(_ => raise());

        internal static string AddressToString(ulong address) =>
            string.Join(":", Enumerable.Range(0, 6).Reverse().Select(i => ((address >> (8 * i)) & 0xFF).ToString("x2")));
    }

    /// <summary>A low-energy peripheral: it advertises while in range and serves its GATT services to connections.</summary>
    public class SimulatedPeripheral
    {
        private bool isInRange = true;
        private string name;
        internal readonly List<SimulatedService> Services = new List<SimulatedService>();
        internal readonly List<BluetoothLEDevice> Connections = new List<BluetoothLEDevice>();

        internal SimulatedPeripheral(ulong address, string name)
        {
            Address = address;
            Name = name;
        }

        public ulong Address { get; }

        /// <summary>Its name; a new one reaches its connections.</summary>
        public string Name
        {
            get => name;
            set
            {
                name = value;
                foreach (BluetoothLEDevice device in SimulatedBluetooth.Snapshot(Connections))
                    device.OnNameChanged();
            }
        }

        public TimeSpan AdvertisingInterval { get; set; } = TimeSpan.FromMilliseconds(100);

        public short SignalStrengthInDBm { get; set; } = -60;

        /// <summary>Whether it advertises and can be connected to; going out of range drops its connections.</summary>
        public bool IsInRange
        {
            get => isInRange;
            set
            {
                isInRange = value;
                if (!value)
                    DropConnections();
            }
        }

        public SimulatedService AddService(Guid uuid)
        {
            var service = new SimulatedService(uuid);
            lock (SimulatedBluetooth.Sync)
                Services.Add(service);
            return service;
        }

        internal void DropConnections()
        {
            foreach (BluetoothLEDevice device in SimulatedBluetooth.Snapshot(Connections))
                device.Drop();
        }
    }

    public class SimulatedService
    {
        internal readonly List<SimulatedCharacteristic> Characteristics = new List<SimulatedCharacteristic>();

        internal SimulatedService(Guid uuid) => Uuid = uuid;

        public Guid Uuid { get; }

        public SimulatedCharacteristic AddCharacteristic(Guid uuid, GattCharacteristicProperties properties, byte[] value = null)
        {
            var characteristic = new SimulatedCharacteristic(uuid, properties) { Value = value ?? new byte[0] };
            lock (SimulatedBluetooth.Sync)
                Characteristics.Add(characteristic);
            return characteristic;
        }
    }

    public class SimulatedCharacteristic
    {
        internal readonly List<GattCharacteristic> Subscribers = new List<GattCharacteristic>();

        internal SimulatedCharacteristic(Guid uuid, GattCharacteristicProperties properties)
        {
            Uuid = uuid;
            Properties = properties;
        }

        public Guid Uuid { get; }

        public GattCharacteristicProperties Properties { get; }

        /// <summary>The value that reads return and writes change.</summary>
        public byte[] Value { get; set; }

        /// <summary>When set, reads fail with this ATT protocol error.</summary>
        public byte? ReadProtocolError { get; set; }

        /// <summary>The peripheral produces a new value: every connection subscribed to notifications gets it.</summary>
        public void Notify(byte[] value)
        {
            Value = value;
            foreach (GattCharacteristic subscriber in SimulatedBluetooth.Snapshot(Subscribers))
                subscriber.OnNotify(value);
        }
    }

    /// <summary>A classic device that pairs with confirmation only, or with a PIN that must match.</summary>
    public class SimulatedClassicDevice
    {
        private bool isInRange = true;

        internal SimulatedClassicDevice(ulong address, string name, DevicePairingKinds pairingKind, string pin)
        {
            Address = address;
            Name = name;
            PairingKind = pairingKind;
            Pin = pin;
        }

        public ulong Address { get; }

        public string Name { get; }

        public DevicePairingKinds PairingKind { get; }

        public string Pin { get; }

        public bool IsPaired { get; internal set; }

        /// <summary>Whether the device watchers find it; going out of range removes it from the running ones.</summary>
        public bool IsInRange
        {
            get => isInRange;
            set
            {
                isInRange = value;
                if (!value)
                    foreach (DeviceWatcher watcher in SimulatedBluetooth.Snapshot(SimulatedBluetooth.RunningDeviceWatchers))
                        watcher.OnRemoved(this);
            }
        }

        internal string Id => "Bluetooth#Bluetooth" + SimulatedBluetooth.AddressToString(Address);
    }
}
