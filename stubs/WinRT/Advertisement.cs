// Stand-in for Windows.Devices.Bluetooth.Advertisement: the watcher hears the simulated peripherals
// that are in range, each at its advertising interval.
using System;
using System.Collections.Generic;
using System.Threading;
using Windows.Devices.Bluetooth.Simulation;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Passive,
        Active,
        None,
    }

    public enum BluetoothLEAdvertisementType
    {
        ConnectableUndirected,
        ConnectableDirected,
        ScannableUndirected,
        NonConnectableUndirected,
        ScanResponse,
    }

    public sealed class BluetoothLEAdvertisement
    {
        internal BluetoothLEAdvertisement(string localName) => LocalName = localName;

        public string LocalName { get; }
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        internal BluetoothLEAdvertisementReceivedEventArgs(SimulatedPeripheral peripheral)
        {
            BluetoothAddress = peripheral.Address;
            RawSignalStrengthInDBm = peripheral.SignalStrengthInDBm;
            // The advertisement carries only the local name in this stub; on Windows it also holds
            // service UUIDs, flags and manufacturer data.
            Advertisement = new BluetoothLEAdvertisement(peripheral.Name);
        }

        /// <summary>
        /// This is always ConnectableUndirected in this stub; on Windows it is the type of the
        /// advertisement actually heard.
        /// </summary>
        public BluetoothLEAdvertisementType AdvertisementType => BluetoothLEAdvertisementType.ConnectableUndirected;
        public short RawSignalStrengthInDBm { get; }
        public ulong BluetoothAddress { get; }
        public BluetoothLEAdvertisement Advertisement { get; }
    }

    public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs
    {
        internal BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError error) => Error = error;

        public BluetoothError Error { get; }
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(20);
        private readonly Dictionary<SimulatedPeripheral, DateTime> lastAdvertised = new Dictionary<SimulatedPeripheral, DateTime>();
        private Timer timer;

        /// <summary>
        /// Ignored by this stub, which reports the same events in every mode; on Windows, active
        /// mode also asks devices for scan responses.
        /// </summary>
        public BluetoothLEScanningMode ScanningMode { get; set; }

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs> Stopped;

        public void Start()
        {
            if (!SimulatedBluetooth.IsRadioOn)
            {
                SimulatedBluetooth.Raise(() => Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError.RadioNotAvailable)));
                return;
            }
            lock (SimulatedBluetooth.Sync)
            {
                SimulatedBluetooth.RunningWatchers.Add(this);
                timer = new Timer(_ => Tick(), null, TickInterval, TickInterval);
            }
        }

        public void Stop() => StopWith(BluetoothError.Success);

        internal void StopWith(BluetoothError error)
        {
            lock (SimulatedBluetooth.Sync)
            {
                if (!SimulatedBluetooth.RunningWatchers.Remove(this))
                    return;
                timer.Dispose();
            }
            SimulatedBluetooth.Raise(() => Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs(error)));
        }

        private void Tick()
        {
            // A tick that is still raising events makes the next one skip, so events don't overlap.
            if (!Monitor.TryEnter(lastAdvertised))
                return;
            try
            {
                foreach (SimulatedPeripheral peripheral in SimulatedBluetooth.Snapshot(SimulatedBluetooth.Peripherals))
                {
                    DateTime now = DateTime.UtcNow;
                    if (!peripheral.IsInRange || (lastAdvertised.TryGetValue(peripheral, out DateTime last) && now - last < peripheral.AdvertisingInterval))
                        continue;
                    lastAdvertised[peripheral] = now;
                    lock (SimulatedBluetooth.Sync)
                    {
                        if (!SimulatedBluetooth.RunningWatchers.Contains(this))
                            return;
                    }
                    Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(peripheral));
                }
            }
            finally
            {
                Monitor.Exit(lastAdvertised);
            }
        }
    }
}
