/*
 * Shares one BLE advertisement watcher among any number of registered listeners and keeps it
 * running while the Bluetooth radio comes and goes. Adding the first listener reads the radio
 * state, starts the restart timer and starts the watcher; removing the last one stops both. Every
 * 0.5 seconds the restart timer checks the radio, tells listeners when its presence changes, drops
 * the watcher while the radio is absent and starts a new one when none is running. A second timer,
 * running only while a watcher is started, asks each listener's wrapper once a second to expire
 * devices unseen for 30 seconds. Advertisements and stop events go to a snapshot of the listener
 * list.
 */
using System;
using System.Collections.Generic;
using Zennorio.Bluetooth.Reflection;

namespace Zennorio.Bluetooth
{
    using static BtUtils;

    public class BleScannerSingleton : IBleScannerSingleton
    {
        /// <summary>
        /// Passed on every removal tick to each listener wrapper as the age after which a device
        /// counts as gone.
        /// </summary>
        private static readonly TimeSpan DeviceRemovalTimeout = TimeSpan.FromSeconds(30.0);
        private static readonly TimeSpan DeviceRemovalCheckInterval = TimeSpan.FromSeconds(1.0);

        // Declared after the intervals, since static fields are initialized in order.
        public static readonly BleScannerSingleton Instance = new BleScannerSingleton();
        
        /// <summary>
        /// Guards the listener list and every start or stop sequence of the watcher and timers.
        /// </summary>
        private readonly object syncLock = new object();
        /// <summary>
        /// Listeners are matched by reference, so each listener object appears at most once.
        /// </summary>
        private readonly List<ListenerKnownDevices> listeners = new List<ListenerKnownDevices>();
        private readonly ThreadSafeTimer deviceRemovedTimer;

        private ZennorioBleDeviceWatcher _currentWatcher;
        private readonly ThreadSafeTimer restartTimer;

        /// <summary>
        /// Static and shared by all users; written only through SetLastHasBluetoothRadio so a
        /// change can be detected.
        /// </summary>
        private static int _lastHasBluetoothRadio;

        private BleScannerSingleton()
        {
            this.restartTimer = ThreadSafeTimer.CreateStopped(this.OnRestartTimerTick);
            this.restartTimer.Interval = TimeSpan.FromSeconds(0.5);

            this.deviceRemovedTimer = ThreadSafeTimer.CreateStopped(OnRemovedTimerTick);
            this.deviceRemovedTimer.Interval = DeviceRemovalCheckInterval;
        }

        /// <summary>
        /// Runs on the timer; any exception is wrapped and raised through BluetoothSettings rather
        /// than leaving the callback.
        /// </summary>
        private void OnRemovedTimerTick()
        {
            try
            {
                lock (this.syncLock)
                {
                    if (!this.HasWatcher)
                        return;

                    foreach (var listener in this.listeners)
                    {
                        listener.OnRemovedTimerTick(DeviceRemovalTimeout);
                    }
                }
            }
            catch (Exception ex)
            {
                BluetoothSettings.RaiseUnhandledException(new BluetoothException("BLE device removal check failed!", ex));
            }
        }

        /// <summary>
        /// Linear search by reference, returning -1 when absent; its callers hold syncLock.
        /// </summary>
        private int IndexOfListener_Unlocked(IBleScannerListener listener)
        {
            for (var i = 0; i < this.listeners.Count; i++)
            {
                if (ReferenceEquals(this.listeners[i].Listener, listener))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// The handlers are attached before StartWatcher calls StartIfFirstCall on the new watcher.
        /// </summary>
        private ZennorioBleDeviceWatcher CreateWatcher()
        {
            var newWatcher = new ZennorioBleDeviceWatcher();
            newWatcher.Received += Watcher_Received;
            newWatcher.Stopped += Watcher_Stopped;

            return newWatcher;
        }

        private void ReleaseWatcher(ZennorioBleDeviceWatcher watcher)
        {
            watcher?.Dispose();
        }

        private void StartWatcher()
        {
            var newWatcher = this.CreateWatcher();
            
            // The new watcher becomes current first and the one it replaced is disposed
            // afterwards.
            var oldWatcher = Set(ref this._currentWatcher, newWatcher);
            this.ReleaseWatcher(oldWatcher);

            // The removal timer restarts only when StartIfFirstCall reports that this call started
            // the watch.
            bool started = newWatcher.StartIfFirstCall();
            if (started)
            {
                // Restart the removal timer when starting the watch.
                this.deviceRemovedTimer.Restart();
            }
        }

        private void StopWatcher(bool stopRestartTimer = true)
        {
            // When there was no current watcher the removal timer is left as it is and
            // ReleaseWatcher receives null.
            ZennorioBleDeviceWatcher oldWatcher = Set(ref this._currentWatcher, null);
            if (oldWatcher != null)
            {
                // Stop the removal timer after stoping the watch.
                this.deviceRemovedTimer.Stop();
            }

            this.ReleaseWatcher(oldWatcher);
        }

        private bool HasWatcher => BtUtils.Get(ref this._currentWatcher) != null;

        private void OnFirstListenerAdded()
        {
            bool hasRadio = BluetoothRadio.HasDefaultRadio();
            // Stores the radio state so AddListener can report it to the new listener once the
            // lock is released.
            SetLastHasBluetoothRadio(hasRadio, out _);

            // The restart timer runs for as long as there are listeners, whether the watcher
            // starts fine or throws below. It is what notices the radio going away and coming
            // back, and it starts the watcher again.
            this.restartTimer.Restart();

            // If the start throws while a radio is present, the exception leaves AddListener, but
            // the listener stays registered and the restart timer keeps retrying.
            try
            {
                this.StartWatcher();
            }
            catch
            {
                // If BT is off, watcher throws "device not found" error.
                // Suppress this error and retry it in the restart timer (restartTimer).
                if (BluetoothRadio.HasDefaultRadio())
                    throw;
                
                BluetoothSettings.RaiseDebugLog("Failed to start watcher because Bt. radio is off.");
            }
        }

        /// <summary>
        /// Called from RemoveListener and from the restart tick when no listeners remain.
        /// </summary>
        private void OnLastListenerRemoved()
        {
            this.StopWatcher();
            this.restartTimer.Stop();
        }

        private void Watcher_Received(ZennorioBleDeviceWatcher sender, ZennorioBleDeviceWatcher.Advertisement advertisement)
        {
            ListenerKnownDevices[] listenersTmp;
            lock (this.syncLock)
            {
                // Copying under the lock lets the callbacks below run without syncLock, and a
                // callback that adds or removes a listener does not alter the array being walked.
                listenersTmp = this.listeners.ToArray();
            }

            foreach (var listener in listenersTmp)
            {
                listener.OnReceived(in advertisement);
            }
        }

        private void Watcher_Stopped(ZennorioBleDeviceWatcher sender)
        {
            BluetoothSettings.RaiseDebugLog("BleScanner.Stopped");
            ListenerKnownDevices[] listenersTmp;
            lock (this.syncLock)
            {
                listenersTmp = this.listeners.ToArray();
            }

            foreach (var listener in listenersTmp)
            {
                listener.OnWatcherStopped();
            }
        }

        private static bool LastHasBluetoothRadio => BtUtils.Get(ref _lastHasBluetoothRadio);

        /// <summary>
        /// For example, a stored false followed by true gives valueChanged true; true followed by
        /// true gives false.
        /// </summary>
        private static void SetLastHasBluetoothRadio(bool newValue, out bool valueChanged)
        {
            var oldValue = BtUtils.Set(ref _lastHasBluetoothRadio, newValue);
            valueChanged = oldValue != newValue;
        }

        /// <summary>
        /// Called from the restart tick, which already holds syncLock; the lock is reentrant, so
        /// the radio callbacks run while the tick still holds it.
        /// </summary>
        private void NotifyAllListeners_BtRadioChanged_Locked(bool hasRadio)
        {
            BluetoothSettings.RaiseDebugLog($"BleScanner.BtRadioChanged {hasRadio}");

            ListenerKnownDevices[] listenersTmp;
            lock (this.syncLock)
            {
                listenersTmp = this.listeners.ToArray();
            }

            foreach (var listener in listenersTmp)
            {
                listener.Listener.OnBluetoothRadioChanged(hasRadio);
            }
        }

        /// <summary>
        /// Example: the radio is switched off, so one tick reports false to listeners and drops the
        /// watcher; later ticks see no change and find nothing to stop; when the radio returns,
        /// listeners get true and, with no current watcher, a new one is started.
        /// </summary>
        private void OnRestartTimerTick()
        {
            try
            {
                // The tick holds the lock, like AddListener and RemoveListener, so a listener added
                // or removed during the tick cannot have its watcher stopped or started behind it.
                lock (this.syncLock)
                {
                    if (!this.IsScanning)
                    {
                        // Because there are no listeners, release the watcher and emit nothing.
                        this.OnLastListenerRemoved();
                        return;
                    }

                    bool hasRadio = BluetoothRadio.HasDefaultRadio();
                    SetLastHasBluetoothRadio(hasRadio, out var valueChanged);

                    if (valueChanged)
                    {
                        this.NotifyAllListeners_BtRadioChanged_Locked(hasRadio);
                    }

                    // With no radio the watcher is dropped every tick, which does nothing once it
                    // is already null.
                    if (!hasRadio)
                    {
                        this.StopWatcher();
                        return;
                    }

                    var currentWatcher = BtUtils.Get(ref this._currentWatcher);
                    // A current watcher that has not reported a stop is left running.
                    if (currentWatcher != null && !currentWatcher.HasStopped)
                    {
                        // There shouldn't be a problem, so quit.
                        return;
                    }

                    try
                    {
                        BluetoothSettings.RaiseDebugLog("Restarting watcher because Bt. radio is on and there are listeners.");
                        this.StartWatcher();
                    }
                    catch (Exception ex)
                    {
                        // If BT is off, watcher throws "device not found" error here.
                        BluetoothSettings.RaiseDebugLog("Failed to start watcher!", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                BluetoothSettings.RaiseUnhandledException(ex);
            }
        }

        /// <summary>
        /// Throws on null; a listener already added is ignored and gets no radio callback, because
        /// the return leaves the method.
        /// </summary>
        public void AddListener(IBleScannerListener listener)
        {
            if (listener == null)
                throw new ArgumentNullException(nameof(listener));

            lock (this.syncLock)
            {
                if (this.IndexOfListener_Unlocked(listener) != -1)
                {
                    BluetoothSettings.RaiseDebugLog("Adding listener: already added.");
                    return;
                }

                BluetoothSettings.RaiseDebugLog("Adding listener: success.");

                this.listeners.Add(new ListenerKnownDevices(listener));
                // Only the transition from zero to one listener starts scanning.
                if (this.listeners.Count == 1)
                {
                    this.OnFirstListenerAdded();
                }
            }
            
            // Runs outside the lock with the value stored at the first add or by the most recent
            // restart tick.
            listener.OnBluetoothRadioChanged(BleScannerSingleton.LastHasBluetoothRadio);
        }

        /// <summary>
        /// Throws on null; removing an unknown listener only logs.
        /// </summary>
        public void RemoveListener(IBleScannerListener listener)
        {
            if (listener == null)
                throw new ArgumentNullException(nameof(listener));

            lock (this.syncLock)
            {
                var index = this.IndexOfListener_Unlocked(listener);

                if (index == -1)
                {
                    BluetoothSettings.RaiseDebugLog("Removing listener: nothing to remove.");
                    return;
                }

                BluetoothSettings.RaiseDebugLog("Removing listener: success.");

                this.listeners.RemoveAt(index);
                // Only the transition to zero listeners stops the watcher and the restart timer.
                if (this.listeners.Count == 0)
                {
                    this.OnLastListenerRemoved();
                }
            }
        }

        /// <summary>
        /// True while any listener is registered, whether or not a watcher is actually running.
        /// </summary>
        public bool IsScanning
        {
            get
            {
                lock (this.syncLock)
                {
                    return this.listeners.Count > 0;
                }
            }
        }
    }
}
