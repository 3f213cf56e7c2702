/*
 * Keeps a list of Bluetooth LE devices reported by the shared scanner while a search runs, and
 * notifies subscribers of changes at a throttled rate. StartSearch registers a private Listener
 * with BleScannerSingleton. The Listener's callbacks add devices or mark them invisible, and each
 * of these changes, like every device name change, only sets a shared change flag. A timer, every
 * 500 ms by default, resets that flag and raises ContentChanged if it was set, so a burst of
 * scanner events becomes one notification per tick. The device list is guarded by one lock, and
 * readers get copies through GetSnapshot.
 */
using Zennorio.Bluetooth.Reflection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Zennorio.Bluetooth
{
    public class BleSearchResults : DisposableBase
        , IBleSearchResults
    {
        /// <summary>
        /// One instance is kept for the object's lifetime so that AddListener and RemoveListener
        /// receive the same object.
        /// </summary>
        private readonly Listener listener;

        public BleSearchResults()
        {
            listener = new Listener(this);

            // Created stopped; it only starts ticking in StartSearch.
            contentChangedTimer = ThreadSafeTimer.CreateStopped(OnContentChangedTimerTick);
            contentChangedTimer.Interval = TimeSpan.FromMilliseconds(500.0);
        }

        protected override void OnDispose()
        {
            // Must run before the timer is disposed, because StopSearch_Core reads and stops that
            // timer and may raise SearchStopped.
            StopSearch_Core();

            contentChangedTimer.Dispose();
            ClearDevices();

            IsRelevantDevice = null;
            ContentChanged = null;
            SearchStopped = null;

            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        
        public IBleSearchResultItem[] GetSnapshot()
        {
            ThrowIfDisposed();
            return GetSnapshot_Core();
        }

        /// <summary>
        /// Each entry is copied into an immutable SearchResultItem under the lock, so callers can
        /// enumerate the result while scanner callbacks keep changing the list.
        /// </summary>
        private SearchResultItem[] GetSnapshot_Core()
        {
            lock (listAccessLock)
            {
                return list.Select(info => info.ToSearchResultItem()).ToArray();
            }
        }

        /// <summary>
        /// The action runs while the list lock is held, so it blocks Added and MarkAsRemoved on
        /// other threads until it returns.
        /// </summary>
        private void ForAllDevices(Action<DeviceInfo> action)
        {
            lock (listAccessLock)
            {
                list.ForEach(action);
            }
        }

        private void ClearDevices()
        {
            lock (listAccessLock)
            {
                list.Clear();
            }
        }

        private readonly List<DeviceInfo> list = new List<DeviceInfo>();
        private readonly object listAccessLock = new object();

        /// <summary>
        /// Devices match by Bluetooth address, ignoring case, so "AA:BB" and "aa:bb" are one entry;
        /// returns -1 when nothing matches. The caller must hold listAccessLock.
        /// </summary>
        private int IndexOf_Unlocked(IBleSearchResultItem device)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i].Device.BluetoothAddress, device.BluetoothAddress, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        private DeviceInfo Find_Unlocked(IBleSearchResultItem device)
        {
            int index_info = IndexOf_Unlocked(device);
            if (index_info >= 0)
            {
                return list[index_info];
            }

            return null;
        }

        /// <summary>
        /// A device already in the list is reused and only made visible again, so a device that
        /// disappears and returns keeps a single entry. The cast throws InvalidCastException if the
        /// scanner passes any other IBleSearchResultItem implementation.
        /// </summary>
        private void Added(IBleSearchResultItem device)
        {
            DeviceInfo info;

            lock (listAccessLock)
            {
                info = Find_Unlocked(device);
                if (info == null)
                {
                    info = new DeviceInfo(this, (ListenerKnownDevices.DeviceInfo)device);
                    list.Add(info);
                }
            }

            // Set outside the list lock; DeviceInfo guards the flag with its own lock.
            info.IsVisible = true;
            MarkContentChanged(true);
        }

        /// <summary>
        /// Removed devices stay in the list with IsVisible false, so snapshots still show them.
        /// Unknown devices are ignored and flag no change.
        /// </summary>
        private void MarkAsRemoved(IBleSearchResultItem device)
        {
            DeviceInfo info;

            lock (listAccessLock)
            {
                info = Find_Unlocked(device);
                if (info == null)
                {
                    return;
                }
            }

            info.IsVisible = false;
            MarkContentChanged(true);
        }

        /// <summary>
        /// Wraps the scanner's device object, adds a visibility flag and listens to its NameChanged
        /// while a search runs, so renames flag a content change.
        /// </summary>
        private class DeviceInfo
        {
            internal DeviceInfo(BleSearchResults _parent, ListenerKnownDevices.DeviceInfo dev)
            {
                parent = _parent ?? throw new ArgumentNullException(nameof(_parent));
                Device = dev ?? throw new ArgumentNullException(nameof(dev));

                IsVisible = true;
                // Entries created during a running search subscribe at once.
                OnSearchStart();
            }

            internal ListenerKnownDevices.DeviceInfo Device { get; }

            internal bool IsVisible
            {
                get
                {
                    lock (syncLock)
                    {
                        return _isVisible;
                    }
                }

                set
                {
                    lock (syncLock)
                    {
                        _isVisible = value;
                    }
                }
            }

            internal SearchResultItem ToSearchResultItem()
            {
                return new SearchResultItem(Device.BluetoothAddress, Device.LastNameSeen, IsVisible);
            }

            internal void OnSearchStart()
            {
                // Removed first, so a second StartSearch does not subscribe twice.
                Device.NameChanged -= Device_NameChanged;
                Device.NameChanged += Device_NameChanged;
            }

            internal void OnSearchStop()
            {
                Device.NameChanged -= Device_NameChanged;
            }

            private void Device_NameChanged(ListenerKnownDevices.DeviceInfo device)
            {
                parent.MarkContentChanged(true);
            }

            private readonly BleSearchResults parent;
            private bool _isVisible;
            private readonly object syncLock = new object();
        }

        public class SearchResultItem : IBleSearchResultItem
        {
            internal SearchResultItem(string address, string name, bool isVisible)
            {
                BluetoothAddress = address;
                LastNameSeen = name;
                IsVisible = isVisible;
            }

            public string BluetoothAddress { get; }

            public string LastNameSeen { get; }

            public bool IsVisible { get; }
        }

        /// <summary>
        /// Adapter handed to the scanner. Each callback checks parent.IsDisposed first, so calls
        /// arriving after disposal do nothing and no device counts as relevant.
        /// </summary>
        private class Listener : IBleScannerListener
        {
            internal Listener(BleSearchResults _parent)
            {
                parent = _parent ?? throw new ArgumentNullException(nameof(_parent));
            }

            public bool IsRelevantDevice(IBleSearchResultItem device)
            {
                if (parent.IsDisposed)
                {
                    return false;
                }

                // With no filter set, every device counts as relevant.
                return parent.IsRelevantDevice?.Invoke(device) ?? true;
            }

            public void OnDeviceAdded(IBleSearchResultItem device)
            {
                if (parent.IsDisposed)
                {
                    return;
                }

                parent.Added(device);
            }

            public void OnDeviceRemoved(IBleSearchResultItem device)
            {
                if (parent.IsDisposed)
                {
                    return;
                }

                parent.MarkAsRemoved(device);
            }

            public void OnBluetoothRadioChanged(bool hasRadio)
            {
                ;
            }

            private readonly BleSearchResults parent;
        }

        /// <summary>
        /// The flag is cleared first so changes from before the search raise nothing. Existing
        /// entries resubscribe to name changes before the listener is added, and the timer restarts
        /// without waiting one interval before its first tick.
        /// </summary>
        public void StartSearch()
        {
            ThrowIfDisposed();

            MarkContentChanged(false);
            ForAllDevices(info => info.OnSearchStart());
            BleScannerSingleton.Instance.AddListener(listener);

            contentChangedTimer.Restart(delayBeforeFirstTick: false);
        }

        public void StopSearch()
        {
            ThrowIfDisposed();
            StopSearch_Core();
        }

        /// <summary>
        /// SearchStopped is raised only if the timer was running, so a second StopSearch in a row
        /// raises nothing. A pending change flag is discarded.
        /// </summary>
        private void StopSearch_Core()
        {
            BleScannerSingleton.Instance.RemoveListener(listener);
            bool wasRunning = contentChangedTimer.IsRunning;
            contentChangedTimer.Stop();
            ForAllDevices(info => info.OnSearchStop());
            MarkContentChanged(false);
            if (wasRunning)
            {
                SearchStopped?.Invoke();
            }
        }

        public event Action SearchStopped;

        /// <summary>
        /// Read by Listener.IsRelevantDevice for each device the scanner reports.
        /// </summary>
        public Func<IBleSearchResultItem, bool> IsRelevantDevice
        {
            get
            {
                return BtUtils.Get(ref _isRelevantDevice);
            }

            set
            {
                BtUtils.Set(ref _isRelevantDevice, value);
            }
        }

        private Func<IBleSearchResultItem, bool> _isRelevantDevice;

        #region Content changed

        /// <summary>
        /// Returns the previous state: with the flag at 1, MarkContentChanged(false) stores 0 and
        /// returns true. The atomic exchange makes reading and resetting one step, so a change
        /// flagged between the read and the reset is not lost.
        /// </summary>
        private bool MarkContentChanged(bool newValue)
        {
            return Interlocked.Exchange(ref _hasContentChanged, newValue ? 1 : 0) != 0;
        }

        public event Action ContentChanged;

        /// <summary>
        /// Exceptions from subscribers go to BluetoothSettings.RaiseUnhandledException instead of
        /// escaping into the timer callback.
        /// </summary>
        private void RaiseContentChanged()
        {
            try
            {
                ContentChanged?.Invoke();
            }
            catch (Exception ex)
            {
                BluetoothSettings.RaiseUnhandledException(ex);
            }
        }

        public TimeSpan ContentChangedInterval
        {
            get { return contentChangedTimer.Interval; }
            set
            {
                contentChangedTimer.Interval = value;
                // A running timer is restarted so the new interval takes effect at once.
                if (contentChangedTimer.IsRunning)
                {
                    contentChangedTimer.Restart(delayBeforeFirstTick: false);
                }
            }
        }

        private int _hasContentChanged;
        private readonly ThreadSafeTimer contentChangedTimer;

        /// <summary>
        /// With a change flagged at 0.3 s and a 0.5 s interval, the tick at 0.5 s resets the flag
        /// and raises ContentChanged once; a tick with no change raises nothing.
        /// </summary>
        private void OnContentChangedTimerTick()
        {
            if (IsDisposed)
            {
                return;
            }

            bool hadChange = MarkContentChanged(false);
            if (hadChange)
            {
                RaiseContentChanged();
            }
        }

        #endregion
    }
}
