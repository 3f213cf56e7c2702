/*
 * Runs one Bluetooth Classic device search at a time and stops as soon as a caller-supplied
 * predicate accepts a device. Start creates a device watcher, subscribes to its update and remove
 * events and begins watching. Each reported device is recorded and, on updates, tested by the
 * predicate. On a match, or when Stop is called, the watcher is stopped and disposed and every
 * recorded device other than the match is disposed. The match, or null after Stop, becomes
 * DeviceFound; all state changes happen under one lock, and SearchStatusChanged is raised after
 * each start and stop.
 */
namespace Zennorio.Bluetooth
{
    using System;
    using System.Collections.Generic;

    using Zennorio.Bluetooth.Reflection;

    public class SimpleBtClassicSearch  : ISimpleBtClassicSearch
    {
        private readonly object syncLock = new object();

        private DeviceWatcherHelper<BtClassicDevice> watcher;
        private Func<IBtClassicDevice, bool> isTargetDevice;
        /// <summary>
        /// Owned by this instance: the next Start disposes it before searching again.
        /// </summary>
        private IBtClassicDevice _deviceFound;
        /// <summary>
        /// Devices reported during the current search, kept so that every non-matching one can be
        /// disposed when the search ends.
        /// </summary>
        private readonly List<IBtClassicDevice> devicesSeen =
            new List<IBtClassicDevice>();

        /// <summary>
        /// Int flag accessed through BtUtils so the watcher callbacks can test it before taking the
        /// lock.
        /// </summary>
        private int isSearchInProgress;

        public SimpleBtClassicSearch()
        {
            BtUtils.Set(ref this.isSearchInProgress, false);
        }

        /// <summary>
        /// True from a successful start until the following stop, because the watcher is assigned
        /// on start and cleared on stop.
        /// </summary>
        public bool IsSearching
        {
            get
            {
                lock (this.syncLock)
                {
                    return this.watcher != null;
                }
            }
        }

        public IBtClassicDevice DeviceFound
        {
            get
            {
                lock (this.syncLock)
                {
                    return this._deviceFound;
                }
            }
        }

        public event Action SearchStatusChanged;

        /// <summary>
        /// The caller must hold syncLock. A null predicate throws even when a search is already
        /// running.
        /// </summary>
        private void TryStartSearch_Unlocked(Func<IBtClassicDevice, bool> isDevice)
        {
            if (isDevice == null)
            {
                throw new ArgumentNullException(nameof(isDevice));
            }

            // Proceeds only if the in-progress flag can be switched from false to true, so a Start
            // during a running search leaves that search and its predicate unchanged.
            if (!BtUtils.TrySet(ref this.isSearchInProgress, true, false))
            {
                return;
            }

            this.watcher = DeviceWatcherHelper.CreateBtClassicWatcher();
            this.watcher.DeviceUpdated += this.Watcher_DeviceUpdated;
            this.watcher.DeviceRemoved += this.Watcher_DeviceRemoved;

            this.isTargetDevice = isDevice;
            // Clears the result of any earlier search, disposing that device, before the new
            // search can report one.
            this._deviceFound?.Dispose();
            this._deviceFound = null;

            // The watcher is fully wired up and the predicate is set before it starts, so no early
            // event meets a null predicate.
            this.watcher.Start(true);
            this.RaiseStatusChanged();
        }

        /// <summary>
        /// The caller must hold syncLock. Does nothing unless a search is in progress; the null
        /// passed by Stop leaves DeviceFound null.
        /// </summary>
        private void TryStopSearch_Unlocked(IBtClassicDevice deviceFound)
        {
            if (!BtUtils.TrySet(ref this.isSearchInProgress, false, true))
            {
                return;
            }

            this._deviceFound = deviceFound;

            try
            {
                // A failure to stop is only logged, so the cleanup below still runs.
                this.watcher.Stop();
            }
            catch (Exception ex)
            {
                BluetoothSettings.RaiseDebugLog(
                    "Failed to stop DeviceWatcherHelper!", ex
                );
            }

            // Taking the match out of the list first keeps it alive while the other seen devices
            // are disposed; removing null does nothing.
            this.devicesSeen.Remove(deviceFound);
            this.devicesSeen.ForEach(d =>
            {
                /*
                 * Releases the underlying WinRT resources
                 * of every device that was not the target:
                 */
                d.Dispose();
            });
            this.devicesSeen.Clear();

            this.watcher.Dispose();
            this.watcher = null;
            this.isTargetDevice = null;
            // Raised while the lock is still held, so handlers run before any other thread can
            // start or stop a search.
            this.RaiseStatusChanged();
        }

        /// <summary>
        /// Only update events run the predicate, and a device that matches is handed to the stop
        /// path as the result.
        /// </summary>
        private void Watcher_DeviceUpdated(BtClassicDevice device)
        {
            // Checks without the lock so events that arrive after a stop return cheaply.
            if (!BtUtils.Get(ref this.isSearchInProgress)) return;

            lock (this.syncLock)
            {
                // Checked again under the lock, since Stop may have cleared the predicate since.
                if (!BtUtils.Get(ref this.isSearchInProgress)) return;

                if (!this.devicesSeen.Contains(device))
                {
                    this.devicesSeen.Add(device);
                }

                var shouldStopWatcher = this.isTargetDevice(device);
                if (shouldStopWatcher)
                {
                    this.TryStopSearch_Unlocked(device);
                }
            }
        }

        /// <summary>
        /// Removed devices are only recorded, never tested, so they are still disposed when the
        /// search ends.
        /// </summary>
        private void Watcher_DeviceRemoved(BtClassicDevice device)
        {
            if (!BtUtils.Get(ref this.isSearchInProgress)) return;

            lock (this.syncLock)
            {
                if (!BtUtils.Get(ref this.isSearchInProgress)) return;

                if (!this.devicesSeen.Contains(device))
                {
                    this.devicesSeen.Add(device);
                }
            }
        }

        private void RaiseStatusChanged()
        {
            this.SearchStatusChanged?.Invoke();
        }

        public void Start(Func<IBtClassicDevice, bool> isTargetDevice)
        {
            lock (this.syncLock)
            {
                this.TryStartSearch_Unlocked(isTargetDevice);
            }
        }

        public void Stop()
        {
            lock (this.syncLock)
            {
                this.TryStopSearch_Unlocked(null);
            }
        }
    }
}
