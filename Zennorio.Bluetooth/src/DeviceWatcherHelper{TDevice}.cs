/*
 * Turns a Windows DeviceWatcher for association endpoints into a search that runs either one
 * enumeration pass or a continuous loop. Start sets the watching flag and starts the watcher. When
 * an enumeration completes, the watcher is stopped. The Stopped handler then either restarts it
 * (continuous mode, no sooner than one second after the previous start) or clears the flag and
 * raises SearchStop. Callbacks wrap each new DeviceInformation in a device object once, keep it in
 * an id-keyed table, and pass updates and removals on to DeviceUpdated and DeviceRemoved
 * subscribers. Creating, starting and stopping the watcher all go through BtApiSemaphore.Execute.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using Zennorio.Bluetooth.Reflection;
using Windows.Devices.Enumeration;


namespace Zennorio.Bluetooth
{
    internal class DeviceWatcherHelper<TDevice> : DisposableBase
        where TDevice : BluetoothDeviceBase
    {
        #region Private Static Fields
        /// <summary>
        /// Lower bound on the spacing between consecutive watcher starts in continuous mode;
        /// OnStopped waits out the remainder, so a pass that stops 0.3 s after starting is
        /// restarted after a further 0.7 s.
        /// </summary>
        private static readonly TimeSpan MinimumSearchDuration = TimeSpan.FromSeconds(1);
        #endregion

        #region Private Types
        /// <summary>
        /// Id-keyed table of wrapped devices shared by watcher callbacks that may run on different
        /// threads; every read and change takes a lock on the inner dictionary.
        /// </summary>
        private class ThreadSafeDeviceDictionary<T>
            where T : class
        {
            #region Private Static Fields
            /// <summary>
            /// Same comparer BluetoothDeviceBase uses for id equality, so ids it treats as equal
            /// share one entry.
            /// </summary>
            private static readonly StringComparer IdComparer = BluetoothDeviceBase.IdEqualityComparer.Comparer;
            #endregion

            #region Private Fields
            /// <summary>
            /// Key selector used by AddOrGet and TryRemove(T); it is applied to items, never to
            /// ids.
            /// </summary>
            private readonly Func<T, string> getId;
            private readonly Dictionary<string, T> dict = new Dictionary<string, T>(IdComparer);
            #endregion

            #region Internal Constructors
            internal ThreadSafeDeviceDictionary(Func<T, string> getItemId)
            {
                this.getId = getItemId ?? throw new ArgumentNullException(nameof(getItemId));
            }
            #endregion

            #region Internal Methods
            /// <summary>
            /// Returns the stored item, or null when the id is absent; a null id makes Dictionary
            /// throw ArgumentNullException.
            /// </summary>
            internal T TryFind(string id) {
                lock (dict)
                {
                    if (dict.TryGetValue(id, out var result)) {
                        return result;
                    }
                    return null;
                }
            }
            
            internal bool TryRemove(string id) {
                lock (dict)
                {
                    return dict.Remove(id);
                }
            }
            
            /// <summary>
            /// The id is computed outside the lock, then the string overload locks for the removal
            /// itself.
            /// </summary>
            internal bool TryRemove(T item) {
                return TryRemove(getId(item));
            }

            internal bool Contains(string id) {
                lock (dict)
                {
                    return dict.ContainsKey(id);
                }
            }

            /// <summary>
            /// Lookup and insert happen under one lock, so if two threads add the same id, the
            /// second gets back the first one's item and its own is not stored; callers compare
            /// references to detect this.
            /// </summary>
            internal T AddOrGet(T newItem) {
                lock (dict)
                {
                    var id = getId(newItem);
                    if (dict.TryGetValue(id, out var result)) {
                        return result;
                    }
                    dict.Add(id, newItem);
                    return newItem;
                }
            }
            #endregion
        }
        #endregion

        #region Private Fields
        private readonly DeviceWatcher watcher;
        /// <summary>
        /// Reads DeviceInfoId through the base type; a null device yields a null id.
        /// </summary>
        private readonly ThreadSafeDeviceDictionary<TDevice> devicesSeen = new ThreadSafeDeviceDictionary<TDevice>(
            device => ((BluetoothDeviceBase)device)?.DeviceInfoId);
        /// <summary>
        /// Turns a DeviceInformation into a TDevice; OnAdded calls it only for ids not yet found in
        /// devicesSeen.
        /// </summary>
        private readonly Func<DeviceInformation, TDevice> wrapDeviceInfo;
        /// <summary>
        /// Int-backed boolean flags read and written through the Get, Set and TrySet helpers, since
        /// callers and watcher callbacks touch them from different threads.
        /// </summary>
        private int _restartOnStop;
        private int _isWatching;
        /// <summary>
        /// UTC ticks of the latest watcher start, kept as a long so Interlocked can read and write
        /// all 64 bits atomically.
        /// </summary>
        private long _lastStartTimeTicks;
        #endregion

        #region Internal Constructors
        /// <summary>
        /// Builds the watcher from the AQS filter and extra property names. Inside the semaphore it
        /// sets the idle defaults (restart on, not watching) and subscribes all five handlers
        /// before the watcher is stored.
        /// </summary>
        internal DeviceWatcherHelper(
            string aqsFilter,
            string[] additionalProperties,
            Func<DeviceInformation, TDevice> wrap,
            bool isBLE)
        {
            // A null factory fails here, before any watcher is created.
            wrapDeviceInfo = wrap ?? throw new ArgumentNullException(nameof(wrap));
            watcher = BtApiSemaphore.Execute(() =>
            {
                var newWatcher = DeviceInformation.CreateWatcher(
                    aqsFilter, additionalProperties,
                    DeviceInformationKind.AssociationEndpoint);
                RestartOnStop = true;
                IsWatching = false;
                newWatcher.Added += OnAdded;
                newWatcher.Updated += OnUpdated;
                newWatcher.Removed += OnRemoved;
                newWatcher.EnumerationCompleted += OnEnumerationCompleted;
                newWatcher.Stopped += OnStopped;
                return newWatcher;
            });
            IsBLE = isBLE;
        }
        #endregion

        #region Private Properties
        private bool IsBLE { get; }
        #endregion
       
        #region Public Properties
        /// <summary>
        /// Decides what OnStopped does: true restarts the watcher, false ends the search. Start
        /// sets it from continuousSearch and Stop clears it.
        /// </summary>
        public bool RestartOnStop {
            get => _restartOnStop.Get();
            set => _restartOnStop.Set(value);
        }
        /// <summary>
        /// Gate for the Added, Updated and Removed handlers. Start sets it. Stop, OnStopped (when
        /// not restarting) and OnDispose clear it.
        /// </summary>
        public bool IsWatching {
            get => _isWatching.Get();
            private set => _isWatching.Set(value);
        }
        /// <summary>
        /// The getter always returns a Utc-kind value built from the stored ticks.
        /// </summary>
        private DateTime LastStartTime {
            get => new DateTime(
                Interlocked.Read(ref _lastStartTimeTicks), DateTimeKind.Utc);
            set {
                // Unspecified is rejected because ToUniversalTime would treat it as local time and
                // shift it; Local and Utc values are converted to UTC before storing.
                if (value.Kind == DateTimeKind.Unspecified) {
                    throw new ArgumentException(
                        "DateTimeKind.Unspecified is unsupported!");
                }
                Interlocked.Exchange(
                    ref _lastStartTimeTicks, value.ToUniversalTime().Ticks);
            }
        }
        #endregion

        /// <summary>
        /// The caller attributes fill in file, member and line automatically, so call sites pass
        /// only the message.
        /// </summary>
        void DebugLog(
            string msg,
            [CallerFilePath] string file = "",
            [CallerMemberName] string member = "",
            [CallerLineNumber] int line = 0)
        {
            BluetoothSettings.RaiseDebugLog(msg, file: file, member: member, line: line);
        }

        #region Public Methods
        /// <summary>
        /// With continuousSearch false, the search ends after the first enumeration pass, because
        /// OnEnumerationCompleted stops the watcher and OnStopped then finds RestartOnStop false.
        /// </summary>
        public bool Start(bool continuousSearch)
        {
            ThrowIfDisposed();
            try
            {
                DebugLog("{");
                // The flag change is the guard: when the flag is already true, as the log notes,
                // the call returns false and leaves the watcher alone.
                if (!_isWatching.TrySet(true, false))
                {
                    DebugLog("early return: _isWatching already true");
                    return false;
                }
                // Unlike SearchRestart and SearchStop, an exception from a SearchStart subscriber
                // is not caught and reaches the caller of Start before the watcher is started.
                SearchStart?.Invoke();

                RestartOnStop = continuousSearch;
                BtApiSemaphore.Execute(() =>
                {
                    DebugLog("WinRT_DeviceWatcher.Start()");
                    // Recorded just before Start, so OnStopped measures the pass length from this
                    // point.
                    LastStartTime = DateTime.UtcNow;
                    watcher.Start();
                });
                return true;
            }
            finally
            {
                DebugLog("}");
            }
        }
        
        /// <summary>
        /// Clears the watching flag at once, so later Added, Updated and Removed callbacks are
        /// ignored even before the watcher reports Stopped; SearchStop is raised afterwards by
        /// OnStopped.
        /// </summary>
        public bool Stop()
        {
            ThrowIfDisposed();
            try
            {
                DebugLog("{");
                if (!_isWatching.TrySet(false, true))
                {
                    DebugLog("early return: _isWatching already false");
                    return false;
                }

                // Cleared before watcher.Stop so the Stopped event that follows ends the search
                // instead of restarting it.
                RestartOnStop = false;
                BtApiSemaphore.Execute(() =>
                {
                    DebugLog("WinRT_DeviceWatcher.Stop()");
                    try
                    {
                        watcher.Stop();
                    }
                    catch (InvalidOperationException)
                    {
                        // An InvalidOperationException is tolerated when CanStop shows the watcher
                        // is already Created, Stopped or Stopping, as after OnEnumerationCompleted
                        // has stopped a single pass; in any other status it is rethrown.
                        if (!CanStop(out var canStopStatus))
                        {
                            DebugLog(
                                $"alreadyStoppedOrStopping " +
                                $"[canStopStatus=={canStopStatus}]");
                            return;
                        }
                        throw;
                    }
                });                    
                return true;
            }
            finally
            {
                DebugLog("}");
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// True for the Started, EnumerationCompleted and Aborted statuses; the status that was
        /// read is also returned for log messages.
        /// </summary>
        private bool CanStop(out DeviceWatcherStatus status) {
            return
                (status = watcher.Status) is
                not DeviceWatcherStatus.Created and
                not DeviceWatcherStatus.Stopped and
                not DeviceWatcherStatus.Stopping;
        }

        private void OnAdded(DeviceWatcher sender, DeviceInformation devInfo)
        {
            try
            {
                if (!IsWatching) {
                    return;
                }
                // Looking up first avoids calling the factory for ids already seen. AddOrGet
                // covers another callback storing the same id in between, and the losing wrapper
                // is disposed. No subscriber event is raised for additions.
                var dev = devicesSeen.TryFind(devInfo.Id);
                if (dev == null) {
                    var newItem = wrapDeviceInfo(devInfo);
                    dev = devicesSeen.AddOrGet(newItem);
                    //if newItem has been added, AddOrGet returns newItem
                    if (dev != newItem) {
                        newItem.Dispose();
                    }
                }

                DebugLog("watcher.Added " + devInfo.Id + " " + devInfo.Name +
                    "|" + dev.VerticalBarSeparatedProperties);
            }
            catch (Exception ex)
            {
                // Failures caused by disposal during a callback are only logged; anything else
                // goes to RaiseUnhandledException, so no exception escapes into the watcher's
                // callback.
                if (BluetoothSettings.IsDisposedException(ex) && IsDisposed) {
                    BluetoothSettings.RaiseDebugLog(
                        "Added event handler failed due to being disposed!");
                }
                else {
                    BluetoothSettings.RaiseUnhandledException(new BluetoothException(
                        "Failed to handle WinRT_DeviceWatcher.Added", ex));
                }
            }
        }
        
        private void OnUpdated(
            DeviceWatcher sender, DeviceInformationUpdate update)
        {
            try
            {               
                if (!IsWatching) {
                    return;
                }
                var dev = devicesSeen.TryFind(update.Id);
                // Updates for ids never recorded by OnAdded are logged and dropped.
                if (dev == null) {
                    DebugLog($"watcher.Updated unknown ID: {update.Id}!");
                    return;
                }
                // The wrapper is refreshed before subscribers are told, so handlers see the new
                // properties.
                dev.UpdateDeviceInfo(update);
                RaiseDeviceUpdated(dev);
            }
            catch (Exception ex)
            {
                if (BluetoothSettings.IsDisposedException(ex) && IsDisposed) {
                    BluetoothSettings.RaiseDebugLog(
                        "Updated event handler failed due to being disposed!");
                }
                else {
                    BluetoothSettings.RaiseUnhandledException(new BluetoothException(
                        "Failed to handle WinRT_DeviceWatcher.Updated", ex));
                }
            }
        }
        
        private void OnRemoved(DeviceWatcher sender, DeviceInformationUpdate update)
        {
            try
            {
                if (!IsWatching) {
                    return;
                }
                var dev = devicesSeen.TryFind(update.Id);
                if (dev == null) {
                    DebugLog($"watcher.Removed unknown ID: {update.Id}!");
                    return;
                }
                // The entry stays in devicesSeen after removal, so a later Added for the same id
                // reuses this wrapper.
                dev.UpdateDeviceInfo(update);
                RaiseDeviceRemoved(dev);
            }
            catch (Exception ex)
            {
                if (BluetoothSettings.IsDisposedException(ex) && IsDisposed) {
                    BluetoothSettings.RaiseDebugLog(
                        "Removed event handler failed due to being disposed!");
                }
                else {
                    BluetoothSettings.RaiseUnhandledException(new BluetoothException(
                        "Failed to handle WinRT_DeviceWatcher.Removed", ex));
                }
            }
        }
        
        /// <summary>
        /// Ends each enumeration pass by stopping the watcher, which leads to OnStopped, where
        /// continuous mode restarts. Nothing is done once disposed or when the status does not
        /// allow stopping.
        /// </summary>
        private void OnEnumerationCompleted(DeviceWatcher sender, object args)
        {
            try
            {
                DebugLog("{");
                if (IsDisposed) {
                    DebugLog("early return: IsDisposed == true");
                    return;
                }
                if (CanStop(out var canStopStatus)) {
                    BtApiSemaphore.Execute(() =>
                    {
                        DebugLog($"WinRT_DeviceWatcher.Stop() [canStopStatus=={canStopStatus}]");
                        watcher.Stop();
                    });
                }
                else {
                    DebugLog(
                        $"CanStop == false, not calling WinRT_DeviceWatcher.Stop() " +
                        $"[canStopStatus=={canStopStatus}]");
                }
            }
            catch (Exception ex)
            {
                if (BluetoothSettings.IsDisposedException(ex) && IsDisposed) {
                    BluetoothSettings.RaiseDebugLog(
                        "EnumerationCompleted event handler failed due to being disposed!");
                }
                else {
                    BluetoothSettings.RaiseUnhandledException(new BluetoothException(
                        "Failed to handle WinRT_DeviceWatcher.EnumerationCompleted", ex));
                }
            }
            finally
            {
                DebugLog("}");
            }
            
        }
        
        private async void OnStopped(DeviceWatcher sender, object args)
        {
            try
            {
                DebugLog("{");
                if (IsDisposed) {
                    DebugLog("early return: IsDisposed == true");
                    return;
                }
            
                // In continuous mode, waits until MinimumSearchDuration has passed since
                // LastStartTime; for example, started at 0 s and stopped at 0.4 s gives a 0.6 s
                // delay.
                if (RestartOnStop)
                {
                    var lastStartDelta = DateTime.UtcNow - LastStartTime;
                    if (lastStartDelta < MinimumSearchDuration) {
                        await Task.Delay(MinimumSearchDuration - lastStartDelta);
                    }
                }
            
                // Checked again after the delay, so a Stop call during the wait ends the search
                // instead of restarting it.
                if (RestartOnStop)
                {
                    DebugLog("RestartOnStop == true");
                    try {
                        // A failing SearchRestart subscriber is reported but does not prevent the
                        // restart.
                        SearchRestart?.Invoke();
                    }
                    catch (Exception ex) {
                        BluetoothSettings.RaiseUnhandledException(new BluetoothException(
                            "Failed to raise SearchRestart!", ex));
                    }
                    
                    BtApiSemaphore.Execute(() =>
                    {
                        LastStartTime = DateTime.UtcNow;
                        DebugLog("WinRT_DeviceWatcher.Start()");
                        watcher.Start();
                    });
                }
                else
                {
                    DebugLog("RestartOnStop == false");
                    // Cleared before SearchStop is raised, so a subscriber calling Start from its
                    // handler is not refused.
                    IsWatching = false;
                    try {
                        SearchStop?.Invoke();
                    }
                    catch (Exception ex) {
                        BluetoothSettings.RaiseUnhandledException(new BluetoothException(
                            "Failed to raise SearchStop!", ex));
                    }
                }
            }
            catch (Exception ex)
            {
                // Being async void, this handler has no caller to receive errors, including those
                // after the await, so all are caught here.
                if (BluetoothSettings.IsDisposedException(ex) && IsDisposed) {
                    BluetoothSettings.RaiseDebugLog(
                        "Stopped event handler failed due to being disposed!");
                }
                else {
                    BluetoothSettings.RaiseUnhandledException(new BluetoothException(
                        "Failed to handle WinRT_DeviceWatcher.Stopped", ex));
                }
            }
            finally
            {
                DebugLog("}");
            }
        }
        #endregion

        #region Internal Events
        /// <summary>
        /// SearchStart fires from Start on the caller's thread; SearchRestart and SearchStop fire
        /// from OnStopped, and the device events from watcher callbacks.
        /// </summary>
        public event Action SearchStart;
        public event Action SearchRestart;
        public event Action SearchStop;
        public event Action<TDevice> DeviceUpdated;
        public event Action<TDevice> DeviceRemoved;
        #endregion

        #region Private Methods
        /// <summary>
        /// Run on disposal, so a callback that runs afterwards finds no subscribers.
        /// </summary>
        private void ClearEventHandlers() {
            SearchStart = null;
            SearchRestart = null;
            SearchStop = null;
            DeviceUpdated = null;
            DeviceRemoved = null;
        }
        #endregion

        #region Private Methods
        private void RaiseDeviceUpdated(TDevice device)
        {
            //We are raising this on a thread that is not marshalled to Main thread
            try {
                // Subscriber exceptions are reported instead of being thrown back into the watcher
                // callback.
                DeviceUpdated?.Invoke(device);
            }
            catch (Exception ex) {
                BluetoothSettings.RaiseUnhandledException(new BluetoothException(
                    "Failed to raise DeviceUpdated event!", ex));
            }
        }

        private void RaiseDeviceRemoved(TDevice device)
        {
            //We are raising this on a thread that is not marshalled to Main thread
            try {
                DeviceRemoved?.Invoke(device);
            }
            catch (Exception ex) {
                BluetoothSettings.RaiseUnhandledException(new BluetoothException(
                    "Failed to raise DeviceRemoved event!", ex));
            }
        }
        #endregion       

        /// <summary>
        /// Stops the watcher whether or not a search is running; an InvalidOperationException from
        /// an already idle watcher is only logged.
        /// </summary>
        protected override void OnDispose()
        {
            try
            {
                DebugLog("{");
                ClearEventHandlers();
                try {
                    BtApiSemaphore.Execute(() =>
                    {
                        DebugLog("WinRT_DeviceWatcher.Stop()");
                        watcher.Stop();
                    });
                }
                catch (Exception ex)
                {
                    // The non-short-circuit & makes CanStop run every time, so canStopStatus is
                    // definitely assigned for the else message.
                    if (ex is InvalidOperationException &
                        !CanStop(out var canStopStatus))
                    {
                        DebugLog(
                            $"alreadyStoppedOrStopping " +
                            $"[canStopStatus=={canStopStatus}]");
                    }
                    else {
                        BluetoothSettings.RaiseUnhandledException(new BluetoothException(
                            "Failed to stop underlying watcher during disposal! " +
                            $"(status: {canStopStatus})", ex));
                    }
                }
                // OnStopped returns early once disposed, so the watching flag is cleared here
                // instead and no SearchStop is raised.
                IsWatching = false;
            }
            finally
            {
                DebugLog("}");
            }
        }
    }    
}
