/*
 * Wraps a Windows BluetoothLEAdvertisementWatcher in active scanning mode, filters its
 * advertisements and forwards the rest to Received subscribers as Advertisement values. Starting
 * and stopping each happen at most once, guarded by flags under syncLock, and OnDispose also
 * begins a stop and drops subscribers. When the platform watcher reports Stopped, this wrapper
 * marks itself stopped, completes StoppedTask with the reported BluetoothError and raises Stopped.
 * Exceptions in either platform handler are wrapped in BluetoothException and passed to
 * BluetoothSettings.RaiseUnhandledException instead of escaping into the platform callback.
 */
using Zennorio.Bluetooth.Reflection;
using System;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;

namespace Zennorio.Bluetooth
{
    internal class ZennorioBleDeviceWatcher
        : DisposableBase
    {
        internal readonly struct Advertisement
        {
            internal Advertisement(UInt64 address64, string name, BluetoothLEAdvertisementType advertisementType, short rawRssi)
            {
                this.AddressU64 = address64;
                this.Name = name;
                this.AdvertisementType = advertisementType;
                this.RawRssi = rawRssi;
            }

            internal UInt64 AddressU64 { get; }

            internal string Name { get; }

            internal BluetoothLEAdvertisementType AdvertisementType { get; }

            internal short RawRssi { get; }
        }


        internal event Action<ZennorioBleDeviceWatcher, Advertisement> Received;

        internal event Action<ZennorioBleDeviceWatcher> Stopped;


        private readonly object syncLock;
        private readonly BluetoothLEAdvertisementWatcher watcher;
        /// <summary>
        /// Completed from the platform Stopped event with its error; TrySetResult means a second
        /// completion attempt is ignored instead of throwing.
        /// </summary>
        private readonly TaskCompletionSource<BluetoothError> tcsStopped;
        private bool isStarted;
        private bool isStopped;


        internal ZennorioBleDeviceWatcher()
        {
            this.syncLock = new object();
            this.watcher = new BluetoothLEAdvertisementWatcher();
            this.tcsStopped = new TaskCompletionSource<BluetoothError>();

            // Active scanning sends scan requests, so scan-response data such as a local name can
            // also be reported.
            this.watcher.ScanningMode = BluetoothLEScanningMode.Active;

            this.watcher.Received += this.Watcher_Received;
            this.watcher.Stopped += this.Watcher_Stopped;
        }

        protected override void OnDispose()
        {
            // Stopping comes before clearing subscribers; once disposed, Watcher_Stopped only
            // completes StoppedTask and raises no event.
            this.BeginStop_WithoutDisposeCheck();
            this.ClearEventHandlers();
        }

        /// <summary>
        /// Returns true only on the first call; isStarted is set before Start, so if Start throws,
        /// later calls return false rather than retrying.
        /// </summary>
        internal bool StartIfFirstCall()
        {
            this.ThrowIfDisposed();

            lock (this.syncLock)
            {
                if (this.isStarted) return false;
                this.isStarted = true;

                try
                {
                    BluetoothSettings.RaiseDebugLog("BluetoothLEAdvertisementWatcher.Start()");
                    this.watcher.Start();
                }
                catch (Exception ex)
                {
                    // Only this HResult is rethrown as a BluetoothException with a radio hint; any
                    // other exception is rethrown unchanged.
                    if (ex.HResult == unchecked((int)0x800710DF))
                    {
                        throw new BluetoothException(
                            "Bluetooth radio may not be turned ON!",
                            ex);
                    }

                    throw;
                }

                return true;
            }
        }

        internal void BeginStop()
        {
            this.ThrowIfDisposed();

            this.BeginStop_WithoutDisposeCheck();
        }

        private void BeginStop_WithoutDisposeCheck()
        {
            lock (this.syncLock)
            {
                // Makes stopping idempotent: BeginStop, OnDispose and the platform Stopped event
                // together call watcher.Stop at most once.
                if (this.isStopped) return;
                this.isStopped = true;

                BluetoothSettings.RaiseDebugLog("BluetoothLEAdvertisementWatcher.Stop()");
                this.watcher.Stop();
            }
        }

        internal Task StoppedTask
        {
            get
            {
                return this.tcsStopped.Task;
            }
        }

        internal bool HasStopped
        {
            get
            {
                // True only after the platform Stopped event has arrived, not merely after
                // BeginStop was called.
                return this.tcsStopped.Task.IsCompleted;
            }
        }

        private void Watcher_Received(
            BluetoothLEAdvertisementWatcher sender,
            BluetoothLEAdvertisementReceivedEventArgs args)
        {
            try
            {
                if (this.IsDisposed) return;

                var advertisementType = args.AdvertisementType;
                // Non-connectable undirected advertisements are dropped and never reach Received.
                if (args.AdvertisementType == BluetoothLEAdvertisementType.NonConnectableUndirected)
                {
                    // skip
                    return;
                }

                var rawRssi = args.RawSignalStrengthInDBm;
                // Readings at or below -127 dBm are dropped, e.g. -127 is skipped while -126 is
                // forwarded.
                if (rawRssi <= -127)
                {
                    // skip
                    return;
                }

                // Advertisements arriving after a stop has begun are ignored; the event itself is
                // raised outside the lock, so subscriber code never runs while syncLock is held.
                lock (this.syncLock)
                {
                    if (this.isStopped) return;
                }

                this.Received?.Invoke(
                    this,
                    new Advertisement(
                        args.BluetoothAddress, args.Advertisement.LocalName, advertisementType, rawRssi));
            }
            catch (Exception ex)
            {
                BluetoothSettings.RaiseUnhandledException(
                    new BluetoothException("Failed to handle BluetoothLEAdvertisementWatcher.Received", ex));
            }
        }

        private void Watcher_Stopped(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementWatcherStoppedEventArgs args)
        {
            try
            {
                // After Dispose only StoppedTask is completed, so its awaiters do not hang.
                if (this.IsDisposed)
                {
                    this.tcsStopped.TrySetResult(args.Error);
                    return;
                }

                BluetoothSettings.RaiseDebugLog(
                    string.Format(
                        "BleAdv.Stopped {0}",
                        args.Error));

                // Marks this wrapper stopped even when the platform watcher stopped on its own, so
                // later Received callbacks are dropped and BeginStop does nothing further.
                this.BeginStop_WithoutDisposeCheck();
                this.tcsStopped.TrySetResult(args.Error);
                this.Stopped?.Invoke(this);
            }
            catch (Exception ex)
            {
                BluetoothSettings.RaiseUnhandledException(
                    new BluetoothException("Failed to handle BluetoothLEAdvertisementWatcher.Stopped", ex));
            }
        }

        private void ClearEventHandlers()
        {
            // Assigning null to the field-like events removes every subscriber at once.
            this.Received = null;
            this.Stopped = null;
        }
    }
}
