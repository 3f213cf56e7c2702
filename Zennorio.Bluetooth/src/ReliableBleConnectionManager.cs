/*
 * Keeps one BLE notification connection alive through a status value that only ChangeStatusTo
 * changes, running leave and enter hooks around each change. Without a radio the manager polls in
 * TryingToStart. With a known address it enters Reconnecting; otherwise DeviceSearching, where the
 * scanner listener supplies the first matching address. ConnectToDevice finds the configured
 * service and characteristic, stores the device and enters Connected. A lost connection or a
 * silent watchdog tears it down and recomputes the start status. Timers, scanner callbacks and
 * device events all drive this, so shared fields go through Interlocked or locks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Diagnostics;
using System.Linq;
using Zennorio.Bluetooth.Reflection;
using Zennorio.Utils;

namespace Zennorio.Bluetooth
{
  /// <summary>
  /// A class that manages keeping a BLE connection (to one specific device, of your choice)
  /// enabled at all times, by periodically checking for the Bluetooth radio, and reconnecting
  /// to the device if it disconnects for any reason.
  /// </summary>
  public partial class ReliableBleConnectionManager : IReliableBleConnectionManager
  {
    /// <summary>
    /// Its DeviceConnectOption decides throughout whether the target comes from a fixed address or
    /// from the search delegate.
    /// </summary>
    readonly BleConnectionConfig config;

    /// <summary>
    /// Nonzero once Dispose has run; an int so that Interlocked can set it once and read it from
    /// any thread.
    /// </summary>
    int _isDisposed = 0;
    /// <summary>
    /// Holds a BtManagerStatus as an int so that it can be exchanged and compared atomically; it
    /// starts at None.
    /// </summary>
    int _currentStatus = (int)BtManagerStatus.None;

    /// <summary>
    /// Poll period of the radio check, which only acts while the status is TryingToStart.
    /// </summary>
    static readonly TimeSpan BtRadioCheckInterval = TimeSpan.FromMilliseconds(500);

    readonly ThreadSafeTimer btRadioCheckTimer;
    readonly ThreadSafeTimer btRadioCycleTimer;
    readonly IBleScannerListener bleScannerListener;

    /// <summary>
    /// Address that the next connection attempt uses. The first address set wins, and every
    /// teardown clears it.
    /// </summary>
    string? _addressToConnectTo;
    /// <summary>
    /// Device the manager holds while connected; replacing it disposes the previous one.
    /// </summary>
    BleDevice? _deviceCurrentlyConnectedTo;
    /// <summary>
    /// Addresses already logged as ignored in the current search. Compared ignoring case, locked on
    /// itself, and emptied whenever a search starts.
    /// </summary>
    HashSet<string> bleAddressesIgnoredDuringCurrentSearch = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// No-data watchdog source; replacing it disposes the previous one.
    /// </summary>
    CancellationTokenSource? _noDataTimeout;
    /// <summary>
    /// Numbers each connection attempt in the log lines.
    /// </summary>
    int currentConnectToDeviceCount = 0;

    /// <summary>
    /// Serializes Start and Stop against each other.
    /// </summary>
    readonly object startStopLock = new object();

    /// <summary>
    /// Creates a new instance of <see cref="ReliableBleConnectionManager"/>.
    /// </summary>
    /// <param name="connectionConfig">A <see cref="BleConnectionConfig"/> with instructions on how to find the device that this class gets notifications from.</param>
    /// <exception cref="ArgumentNullException">If <paramref name="connectionConfig"/> is null.</exception>
    ReliableBleConnectionManager(BleConnectionConfig connectionConfig)
    {
      bleScannerListener = new BleScannerListener(this);
      SetDeviceCurrentlyConnectedTo(null);
      config = connectionConfig ?? throw new ArgumentNullException(nameof(connectionConfig));
      ClearAddressToConnectTo();
      // In fixed-address mode the target is known from the start; in delegate mode it stays null
      // until the scanner finds a match.
      if (config.DeviceConnectOption == BleConnectionConfig.ConnectOption.DeviceAddress)
      {
        SetAddressToConnectTo_IfCurrentlyUnset(config.DeviceAddress);
      }

      // Both timers start stopped; the status hooks start and stop them.
      btRadioCheckTimer = ThreadSafeTimer.CreateStopped(OnBluetoothRadioCheck);
      btRadioCheckTimer.Interval = BtRadioCheckInterval;
      btRadioCycleTimer = ThreadSafeTimer.CreateStopped(OnBtRadioCycleTick);
      btRadioCycleTimer.Interval = BtRadioCycleInterval;
    }

    /// <summary>
    /// Creates a new instance of <see cref="ReliableBleConnectionManager"/>.
    /// </summary>
    /// <param name="config">A <see cref="BleConnectionConfig"/> with instructions on how to find the device that this class gets notifications from.</param>
    /// <returns>A new instance of <see cref="ReliableBleConnectionManager"/>.</returns>
    /// <exception cref="ArgumentNullException">If <paramref name="config"/> is null.</exception>
    public static ReliableBleConnectionManager From(BleConnectionConfig config)
    {
      return new ReliableBleConnectionManager(config);
    }

    /// <summary>
    /// Gets a value that indicates whether this instance as been disposed. A disposed
    /// instance cannot be started and you cannot access its members. If it has been
    /// disposed, it cannot be brought back in a working state. In that case, create
    /// a new instance of this class instead, and use that one exclusively.
    /// </summary>
    public bool IsDisposed
    {
      // CompareExchange with equal values is an atomic read that never writes.
      get { return Interlocked.CompareExchange(ref _isDisposed, 0, 0) != 0; }
    }

    void ThrowIfDisposed()
    {
      if (IsDisposed)
      {
        throw new ObjectDisposedException(config.LogPrefix + " Cannot access a disposed ReliableBleConnectionManager.");
      }
    }

    /// <inheritdoc />
    public void Dispose()
    {
      // Exchange lets only the first caller proceed; any later call sees 1 and returns.
      int oldValue = Interlocked.Exchange(ref _isDisposed, 1);
      if (oldValue != 0)
      {
        return;
      }

      // Because the flag is already 1, the timer stops inside StopAllWork return early; the timers
      // are disposed directly below instead.
      StopAllWork();
      btRadioCheckTimer.Dispose();
      btRadioCycleTimer.Dispose();

      ClearMemberEvents();
      // Written directly because ChangeStatusTo does nothing once disposed, so no hooks or
      // StatusChanged event run for this final None.
      Interlocked.Exchange(ref _currentStatus, (int)BtManagerStatus.None);
    }

    /// <summary>
    /// Gets the current status of this instance.
    /// </summary>
    public BtManagerStatus Status
    {
      get
      {
        // Throws once disposed, so IsReachable throws too; internal callbacks test IsDisposed
        // before reading it.
        ThrowIfDisposed();
        return (BtManagerStatus)Interlocked.CompareExchange(ref _currentStatus, 0, 0);
      }
    }

    /// <summary>
    /// Gets a value that indicates whether the device is currently connected.
    /// </summary>
    public bool IsReachable
    {
      get { return Status == BtManagerStatus.Connected; }
    }

    /// <summary>
    /// Without expectedOldStatus the status is swapped unconditionally; with it, the swap happens
    /// only if the current status matches, and false comes back otherwise. The hooks and event run
    /// only on a real change or when force is set. Force lets a status be re-entered, so
    /// Reconnecting to Reconnecting runs ConnectToDevice again. The caller info only feeds the
    /// debug log. Returns true exactly when the hooks ran.
    /// </summary>
    bool ChangeStatusTo(BtManagerStatus newStatus, BtManagerStatus? expectedOldStatus = null, bool force = false,
      [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
    {
      if (IsDisposed)
      {
        return false;
      }

      BtManagerStatus oldStatus;
      if (expectedOldStatus == null)
      {
        oldStatus = (BtManagerStatus)Interlocked.Exchange(ref _currentStatus, (int)newStatus);
      }
      else
      {
        // Example: with expected TryingToStart and a current Connected, CompareExchange leaves
        // Connected in place and returns it, so the mismatch returns false.
        oldStatus = (BtManagerStatus)Interlocked.CompareExchange(ref _currentStatus, (int)newStatus, (int)(expectedOldStatus.Value));
        if (oldStatus != expectedOldStatus.Value)
        {
          return false;
        }
      }

      // The new status is already stored when the hooks run, so any Status read inside them sees
      // newStatus.
      if (oldStatus != newStatus || force)
      {
        RaiseDebugLog($"{oldStatus} --> {newStatus}", file: file, member: member, line: line);
        OnLeavingStatus(oldStatus, newStatus);
        OnEnteringStatus(newStatus);
        RaiseStatusChanged(newStatus);
        return true;
      }

      return false;
    }

    void OnLeavingStatus(BtManagerStatus oldStatus, BtManagerStatus newStatus)
    {
      // Moving to Reconnecting or Connected keeps the device and address. OnDeviceAdded sets the
      // address just before entering Reconnecting, and ConnectToDevice stores the device just
      // before entering Connected; disconnecting here would clear both.
      if (newStatus != BtManagerStatus.Reconnecting && newStatus != BtManagerStatus.Connected)
      {
        StopUsingConnection();
        DisconnectFromDevice();
      }

      // Search and radio polling stop on every change; OnEnteringStatus restarts whichever one the
      // new status needs.
      StopDeviceSearch();
      StopBtRadioCheck();

      if (oldStatus == BtManagerStatus.None)
      {
        // We just started.
        SetLastDeviceInfo_OnStarting();
      }
    }

    /// <summary>
    /// Each status starts its own work. An unknown value throws after the status has already been
    /// stored.
    /// </summary>
    void OnEnteringStatus(BtManagerStatus newStatus)
    {
      if (newStatus == BtManagerStatus.None)
      {
        ClearLastDeviceInfo();
      }
      else if (newStatus == BtManagerStatus.TryingToStart)
      {
        StartBtRadioCheck();
      }
      else if (newStatus == BtManagerStatus.DeviceSearching)
      {
        StartDeviceSearch();
      }
      else if (newStatus == BtManagerStatus.Reconnecting)
      {
        ConnectToDevice();
      }
      else if (newStatus == BtManagerStatus.Connected)
      {
        StartUsingConnection();
      }
      else
      {
        throw new ArgumentException($"{config.LogPrefix} Unknown status: {newStatus}!");
      }

      // Radio cycling runs only while looking for or connecting to the device; every other status
      // stops it.
      if (newStatus == BtManagerStatus.DeviceSearching || newStatus == BtManagerStatus.Reconnecting)
      {
        StartBtRadioCycleTimer_IfNotAlreadyRunning();
      }
      else
      {
        StopBtRadioCycleTimer();
      }
    }

    /// <summary>
    /// Stops everything regardless of status; Stop and Dispose use it.
    /// </summary>
    void StopAllWork()
    {
      StopUsingConnection();
      DisconnectFromDevice();
      StopDeviceSearch();
      StopBtRadioCheck();
      StopBtRadioCycleTimer();
    }

    /// <summary>
    /// Starts the connection manager. If the connection manager was brought
    /// down earlier to the <see cref="BtManagerStatus.None"/> status, bringing it
    /// back up again will clear the device cache and connect to a *NEW* device,
    /// even if the last one it connected to had the right name/manufacturer.
    /// </summary>
    public void Start()
    {
      // The start status is computed before the check for None. Calling Start on a running manager
      // changes no status, but GetReconnectInitialStatus still clears and refills the target
      // address.
      lock (startStopLock)
      {
        ThrowIfDisposed();
        var newStatus = GetReconnectInitialStatus();
        ChangeStatusTo(newStatus, BtManagerStatus.None);
      }
    }

    /// <summary>
    /// Stops the connection manager.
    /// </summary>
    public void Stop()
    {
      lock (startStopLock)
      {
        ThrowIfDisposed();
        // Entering None tears down the connection and clears LastDeviceInfo through the hooks.
        // StopAllWork runs only when the status actually changed, so Stop on a stopped manager
        // does nothing.
        bool didChangeStatus = ChangeStatusTo(BtManagerStatus.None);
        if (didChangeStatus)
        {
          StopAllWork();
        }
      }
    }

    /// <summary>
    /// For handlers that must not throw: a disposed manager is ignored, and other failures are
    /// logged.
    /// </summary>
    void TryStop()
    {
      try
      {
        Stop();
      }
      catch (ObjectDisposedException)
      {
      }
      catch (Exception ex)
      {
        RaiseErrorLog("Failed to stop BLE connection manager!", ex);
      }
    }

    /// <summary>
    /// Does nothing once disposed, because Dispose disposes this timer right after setting the
    /// flag.
    /// </summary>
    void StartBtRadioCheck()
    {
      if (IsDisposed)
      {
        return;
      }

      btRadioCheckTimer.Restart(delayBeforeFirstTick: false);
    }

    void StopBtRadioCheck()
    {
      if (IsDisposed)
      {
        return;
      }

      btRadioCheckTimer.Stop();
    }

    /// <summary>
    /// Timer callback that acts only in TryingToStart. When a radio appears it moves to
    /// Reconnecting in fixed-address mode and to DeviceSearching otherwise. The expected status
    /// means a concurrent Stop wins. Exceptions are logged rather than thrown from the timer
    /// callback.
    /// </summary>
    void OnBluetoothRadioCheck()
    {
      try
      {
        if (IsDisposed)
        {
          return;
        }
        else if (Status != BtManagerStatus.TryingToStart)
        {
          return;
        }

        if (BluetoothRadio.HasDefaultRadio())
        {
          RaiseDebugLog("Bluetooth radio found!");
          bool haveAddress = config.DeviceConnectOption == BleConnectionConfig.ConnectOption.DeviceAddress;
          if (haveAddress)
          {
            // Refills the address, since a teardown may have cleared it.
            SetAddressToConnectTo_IfCurrentlyUnset(config.DeviceAddress);
          }
          var newStatus = haveAddress ? BtManagerStatus.Reconnecting : BtManagerStatus.DeviceSearching;
          ChangeStatusTo(newStatus, expectedOldStatus: BtManagerStatus.TryingToStart);
        }
      }
      catch (Exception ex)
      {
        RaiseErrorLog("Periodic Bt. radio check failed!", ex);
      }
    }

    /// <summary>
    /// Picks the status to start or restart from. No radio, or a radio query that throws, gives
    /// TryingToStart and leaves the address untouched. Otherwise the address is cleared and
    /// refilled only from config. In fixed-address mode that gives Reconnecting. In delegate mode
    /// any previously found address is dropped and the result is DeviceSearching, so a new device
    /// is picked.
    /// </summary>
    BtManagerStatus GetReconnectInitialStatus(bool useInitialDeviceAddress = true)
    {
      try
      {
        bool haveRadio;
        try
        {
          haveRadio = BluetoothRadio.HasDefaultRadio();
          if (!haveRadio)
          {
            return BtManagerStatus.TryingToStart;
          }
        }
        catch
        {
          return BtManagerStatus.TryingToStart;
        }

        ClearAddressToConnectTo();
        if (config.DeviceConnectOption == BleConnectionConfig.ConnectOption.DeviceAddress)
        {
          SetAddressToConnectTo_IfCurrentlyUnset(config.DeviceAddress);
        }
        bool haveDeviceAddress = !string.IsNullOrEmpty(AddressToConnectTo);
        if (haveDeviceAddress)
        {
          return BtManagerStatus.Reconnecting;
        }
        else
        {
          return BtManagerStatus.DeviceSearching;
        }

      }
      catch (Exception ex)
      {
        RaiseErrorLog("Failed to determine Bt. radio status!", ex);
        return BtManagerStatus.TryingToStart;
      }
    }

    /// <summary>
    /// Returns true only the first time an address is seen since the last StartDeviceSearch,
    /// because HashSet.Add reports whether it added. A null or empty address returns false, so such
    /// devices are never logged.
    /// </summary>
    bool IsSeenForTheFirstTimeDuringCurrentSearch(IBleSearchResultItem? device)
    {
      string? address = device?.BluetoothAddress;
      if (string.IsNullOrEmpty(address))
      {
        return false;
      }
      else
      {
        lock (bleAddressesIgnoredDuringCurrentSearch)
        {
          return bleAddressesIgnoredDuringCurrentSearch.Add(address);
        }
      }
    }

    /// <summary>
    /// Runs on entering DeviceSearching. Emptying the ignored set makes each new search log
    /// rejected devices afresh.
    /// </summary>
    void StartDeviceSearch()
    {
      try
      {
        StopUsingConnection();
        lock (bleAddressesIgnoredDuringCurrentSearch)
        {
          bleAddressesIgnoredDuringCurrentSearch.Clear();
        }
        // Registering with the shared scanner starts the calls into BleScannerListener;
        // StopDeviceSearch removes the listener again.
        BleScannerSingleton.Instance.AddListener(bleScannerListener);
      }
      catch (Exception ex)
      {
        RaiseErrorLog("Failed to start device search!", ex);
        StopDeviceSearch();
        // On failure the listener is removed, and after one second AfterSearchStartFailed retries;
        // the continuation is not awaited, so this returns at once.
        var _ = Task.Delay(1000).ContinueWith(t => { AfterSearchStartFailed(); });
      }
    }

    /// <summary>
    /// Retries only if the status is still DeviceSearching. Example: in delegate mode the
    /// recomputed status is DeviceSearching again, and force re-enters it so that StartDeviceSearch
    /// runs once more.
    /// </summary>
    void AfterSearchStartFailed()
    {
      try
      {
        if (IsDisposed)
        {
          return;
        }

        if (Status != BtManagerStatus.DeviceSearching)
        {
          return;
        }

        var newStatus = GetReconnectInitialStatus();
        ChangeStatusTo(newStatus, force: true);
      }
      catch (Exception ex)
      {
        RaiseErrorLog("AfterSearchStartFailed failed!", ex);
      }
    }

    void StopDeviceSearch()
    {
      try
      {
        BleScannerSingleton.Instance.RemoveListener(bleScannerListener);
      }
      catch (Exception ex)
      {
        RaiseErrorLog("Failed to stop device search!", ex);
      }
    }

    /// <summary>
    /// Only the first match of a search wins. SetAddressToConnectTo_IfCurrentlyUnset succeeds once,
    /// so later matches are logged and ignored until a teardown clears the address.
    /// </summary>
    void OnDeviceAdded(IBleSearchResultItem device)
    {
      try
      {
        if (IsDisposed)
        {
          RaiseDebugLog($"early return (IsDisposed): " + device.LastNameSeen + " (" + device.BluetoothAddress + ")");
          return;
        }

        var currentStatus = Status;
        if (currentStatus != BtManagerStatus.DeviceSearching)
        {
          RaiseDebugLog($"early return (Status=={currentStatus}): {device.LastNameSeen} ({device.BluetoothAddress})");
          return;
        }

        if (SetAddressToConnectTo_IfCurrentlyUnset(device.BluetoothAddress))
        {
          RaiseDebugLog($"Device found: " + device.LastNameSeen + " (" + device.BluetoothAddress + ")");
          // Entering Reconnecting keeps the address just set and starts ConnectToDevice.
          ChangeStatusTo(BtManagerStatus.Reconnecting);
        }
        else
        {
          RaiseDebugLog($"device ignored: " + device.LastNameSeen + " (" + device.BluetoothAddress + ") due to connection already being in progress.");
        }
      }
      catch (Exception ex)
      {
        RaiseErrorLog("Failed to handle IBleScannerListener.OnDeviceAdded!", ex);
      }
    }

    string? AddressToConnectTo
    {
      get { return BtUtils.Get(ref _addressToConnectTo); }
    }

    void ClearAddressToConnectTo()
    {
      BtUtils.Set(ref _addressToConnectTo, null);
    }

    /// <summary>
    /// Lets the first address found win; an empty address is passed on as null rather than stored
    /// as empty.
    /// </summary>
    bool SetAddressToConnectTo_IfCurrentlyUnset(string? address)
    {
      return BtUtils.TrySetIfNull(ref _addressToConnectTo, string.IsNullOrEmpty(address) ? null : address);
    }

    BleDevice? DeviceCurrentlyConnectedTo
    {
      get { return BtUtils.Get(ref _deviceCurrentlyConnectedTo); }
    }

    /// <summary>
    /// Swaps in the new device and disposes the one Set returns, so a replaced device is not left
    /// open; disposal errors are only logged.
    /// </summary>
    void SetDeviceCurrentlyConnectedTo(BleDevice? newDevice)
    {
      try
      {
        var oldDevice = BtUtils.Set(ref _deviceCurrentlyConnectedTo, newDevice);
        oldDevice?.Dispose();
      }
      catch (Exception ex)
      {
        RaiseErrorLog("Failed to dispose of ble device!", ex);
      }
    }

    bool SetDeviceCurrentlyConnectedTo_IfCurrentlyNull(BleDevice? newDevice)
    {
      return BtUtils.TrySetIfNull(ref _deviceCurrentlyConnectedTo, newDevice);
    }

    /// <summary>
    /// Atomic read; CompareExchange with null and null never changes the field.
    /// </summary>
    CancellationTokenSource? CurrentNoDataTimeout
    {
      get { return Interlocked.CompareExchange(ref _noDataTimeout, null, null); }
    }

    /// <summary>
    /// Same ownership rule as the device: the replaced source is disposed.
    /// </summary>
    void SetNoDataTimeout(CancellationTokenSource? newCts)
    {
      try
      {
        var oldCts = Interlocked.Exchange(ref _noDataTimeout, newCts);
        oldCts?.Dispose();
      }
      catch (Exception ex)
      {
        RaiseErrorLog("Failed to dispose of no data timeout!", ex);
      }
    }
    
    /// <summary>
    /// Moves the watchdog's cancel time to now plus config.NoDataTimeout, replacing any earlier
    /// schedule. A zero timeout never schedules, so the watchdog never fires. Example: with a 10 s
    /// timeout and notifications at 0 s and 4 s, cancellation is due at 14 s.
    /// ObjectDisposedException is swallowed because SetNoDataTimeout can dispose the source between
    /// the read and the call.
    /// </summary>
    void ResetNoDataTimeout()
    {
      if (config.NoDataTimeout != TimeSpan.Zero)
      {
        try
        {
          CurrentNoDataTimeout?.CancelAfter(config.NoDataTimeout);
        }
        catch (ObjectDisposedException)
        {
        }
      }
    }

    /// <summary>
    /// The method is async void, so errors must be caught inside. After an awaited step the status
    /// may have changed; a failure logs, waits 2 s and tries again (or searches again) while the
    /// status is still Reconnecting; a success enters Connected.
    /// </summary>
    async void ConnectToDevice()
    {
      try
      {
        if (IsDisposed)
        {
          return;
        }
        else if (Status != BtManagerStatus.Reconnecting)
        {
          return;
        }

        // The attempt number and the address are captured once, so the log lines and the connect
        // call of this attempt agree.
        currentConnectToDeviceCount++;
        int thisOperationIndex = currentConnectToDeviceCount;

        string? thisAddress = AddressToConnectTo;
        RaiseDebugLog($"Connecting to address:  [{thisOperationIndex}]  {thisAddress}");
        BleDevice? newDevice = null;

        // Leaves newDevice either connected or null. Any failure disposes a partial device and
        // waits the 2 s failure delay before returning.
        async Task createBleDevice()
        {
          try
          {
            newDevice = await BleDevice.ConnectAsync(BluetoothAddress.ToUInt64(thisAddress!), config.LogPrefix);
            // Throws unless a device came back connected. Null device: IsConnected is null, !null
            // is null, null != false is true, so it throws. IsConnected false: !false is true, so
            // it throws. IsConnected true: !true is false, and false != false is false, so it does
            // not throw.
            if (!newDevice?.IsConnected != false)
            {
              throw new InvalidOperationException("Device.IsConnected is false for some reason.");
            }
          }
          catch (Exception ex)
          {
            try
            {
              newDevice?.Dispose();
            }
            catch
            {
            }
            newDevice = null;
            RaiseDebugLog("BleDevice.ConnectAsync() failed: " + ex.Message);
            await ConnectingFailedDelayAsync();
          }
        }

        await createBleDevice();

        // Returns the device once its service and characteristic are found, notification is
        // subscribed and the device is stored. Each failure path disposes the device, sets
        // newDevice to null, waits the failure delay and returns null.
        async Task<BleDevice?> getService()
        {
          try
          {
            RaiseDebugLog($"Reading {nameof(BleDevice)}.{nameof(BleDevice.Services)} ...");
            // Only the configured service is requested before Services is read; an empty list
            // counts as failure.
            await newDevice!.GetSingleServiceOnlyAsync(config.NotifyCharacteristicService);
            var svcs = newDevice.Services;
            RaiseDebugLog($"Read {nameof(BleDevice)}.{nameof(BleDevice.Services)}.");

            foreach (var svc in svcs)
            {
              RaiseDebugLog($"{nameof(BleDevice)}.{nameof(BleDevice.Services)} element: {svc}");
            }
            if (svcs.Count == 0)
            {
              RaiseDebugLog($"{nameof(BleDevice)}.{nameof(BleDevice.Services)} (1): dispose ...");
              newDevice?.Dispose();
              RaiseDebugLog($"{nameof(BleDevice)}.{nameof(BleDevice.Services)} (1): dispose success.");
              newDevice = null;

              await ConnectingFailedDelayAsync();
              return null;
            }

            // On any exception this disposes the device itself, so the caller gets null with
            // newDevice already null.
            async Task<IBleCharacteristic?> getCharacteristic(IBleService? service)
            {
              try
              {
                await service!.GetSingleCharacteristicOnlyAsync(config.NotifyCharacteristic);
                var characteristics = service.Characteristics;
                RaiseDebugLog(
                    $"{nameof(service)}.{nameof(IBleService.Characteristics)} returns: " +
                    (characteristics == null ? "<null>" : characteristics.Count.ToString())
                    );

                // Returns the first characteristic whose UUID equals config.NotifyCharacteristic,
                // or null.
                return characteristics?.FirstOrDefault(IsSameCharacteristicGuid);
              }
              catch (Exception ex)
              {
                try
                {
                  RaiseDebugLog($"{nameof(BleDevice)}.{nameof(BleDevice.Services)} (2): exception " + ex.Message);
                  newDevice?.Dispose();
                  RaiseDebugLog($"{nameof(BleDevice)}.{nameof(BleDevice.Services)} (2): dispose success.");
                }
                catch
                {
                }
                newDevice = null;
                await ConnectingFailedDelayAsync();
              }

              return null;
            }

            // theService is null when no listed service matches
            // config.NotifyCharacteristicService; getCharacteristic then fails inside its try and
            // cleans up.
            IBleService? theService = svcs.FirstOrDefault(IsSameServiceGuid);
            IBleCharacteristic? theCharacteristic = await getCharacteristic(theService);

            // Null covers both no matching characteristic and the exception path. In the exception
            // path newDevice is already null, so the ?. skips the second dispose.
            if (theCharacteristic == null)
            {
              RaiseDebugLog($"{nameof(BleDevice)}.{nameof(BleDevice.Services)} (3): dispose ...");
              newDevice?.Dispose();
              RaiseDebugLog($"{nameof(BleDevice)}.{nameof(BleDevice.Services)} (3): dispose success.");
              newDevice = null;

              await ConnectingFailedDelayAsync();
              return null;
            }

            // The handler is attached before subscribing. A subscribe failure is only logged, and
            // the attempt still goes on to store the device.
            theCharacteristic.Notify += OnCharacteristicNotify;
            try
            {
              await theCharacteristic.SubscribeToNotifyAsync();
            }
            catch (Exception ex)
            {
              RaiseDebugLog("characteristic.SetNotify failed", ex);
            }

            // Stores the device only while the manager still reconnects and the slot is empty, so a
            // Stop or Dispose during the attempt, or a concurrent attempt, cannot leak or replace
            // a device.
            if (!IsDisposed && Status == BtManagerStatus.Reconnecting && SetDeviceCurrentlyConnectedTo_IfCurrentlyNull(newDevice))
            {
              return newDevice;
            }
            else
            {
              RaiseDebugLog($"{config.LogPrefix} The current {nameof(DeviceCurrentlyConnectedTo)} was unexpectedly not null ...");
              newDevice?.Dispose();
              RaiseDebugLog($"{config.LogPrefix} The current {nameof(DeviceCurrentlyConnectedTo)} was unexpectedly not null, disposed.");
              newDevice = null;

              return null;
            }
          }
          catch (Exception ex)
          {
            try
            {
              newDevice?.Dispose();
            }
            catch
            {
            }
            newDevice = null;
            RaiseDebugLog(ex.Message);
            await ConnectingFailedDelayAsync();
          }

          return null;
        }

        // The service lookup runs only for a device that connected.
        BleDevice? connectedDevice = newDevice?.IsConnected == true ? await getService() : null;
        // On failure, fixed-address mode recomputes Reconnecting, the same status, so force is
        // what runs ConnectToDevice again; delegate mode gets DeviceSearching instead.
        if (connectedDevice != null)
        {
          // The no-data watchdog: each notification pushes its cancel time forward.
          var noDataTimeout = new CancellationTokenSource();
          // Cancellation runs registered callbacks on the cancelling thread, which for CancelAfter
          // is a timer thread; Task.Run moves OnNoDataTimeout onto the thread pool.
          noDataTimeout.Token.Register(() => Task.Run(OnNoDataTimeout));
          // Stored before the first reset so that ResetNoDataTimeout schedules this source, and
          // before Connected so that any teardown disposes it.
          SetNoDataTimeout(noDataTimeout);
          ResetNoDataTimeout();
          ChangeStatusTo(BtManagerStatus.Connected, expectedOldStatus: BtManagerStatus.Reconnecting);
        }
        else if (!IsDisposed && Status == BtManagerStatus.Reconnecting)
        {
          // A failed attempt (already followed by its delay) tries again, or searches again.
          ChangeStatusTo(GetReconnectInitialStatus(), expectedOldStatus: BtManagerStatus.Reconnecting, force: true);
        }
      }
      catch (Exception ex)
      {
        // An unexpected error ends this attempt without a status change from here; the default
        // radio is cycled, and an attached debugger breaks.
        RaiseErrorLog("Failed to connect to device!", ex);
        BluetoothRadio.TryCycleDefaultRadio(BtRadioOffDuration);
        if (Debugger.IsAttached)
          Debugger.Break();
      }
    }

    /// <summary>
    /// Shared 2 s pause after each failed step; it paces how often attempts repeat.
    /// </summary>
    async Task ConnectingFailedDelayAsync()
    {
      RaiseDebugLog("Connecting failed: delay start");
      await Task.Delay(TimeSpan.FromSeconds(2));
      RaiseDebugLog("Connecting failed: delay stop");
    }

    /// <summary>
    /// Disposes the watchdog and the device and clears the address. Afterwards
    /// GetReconnectInitialStatus decides whether the address comes back from config.
    /// </summary>
    void DisconnectFromDevice()
    {
      SetNoDataTimeout(null);
      SetDeviceCurrentlyConnectedTo(null);
      ClearAddressToConnectTo();

      GC.Collect();
      GC.WaitForPendingFinalizers();
    }

    /// <summary>
    /// Runs on entering Connected. With no stored device the status is recomputed at once.
    /// Otherwise the manager watches the device's property changes and records its address and
    /// name.
    /// </summary>
    void StartUsingConnection()
    {
      var device = DeviceCurrentlyConnectedTo;
      if (device == null)
      {
        try
        {
          var newStatus = GetReconnectInitialStatus(useInitialDeviceAddress: false);
          ChangeStatusTo(newStatus);
        }
        catch (Exception ex)
        {
          RaiseErrorLog("Failed to begin searching for the device! (StartUsingConnection)", ex);
          TryStop();
        }
        return;
      }

      // StopUsingConnection removes this handler, and it runs on every teardown.
      device.PropertyChanged += CurrentDevice_PropertyChanged;
      SetLastDeviceInfo(device.BluetoothAddressString, device.DeviceName);
    }

    /// <summary>
    /// Detaches from the device before DisconnectFromDevice disposes it; a detach failure is logged
    /// and the teardown still happens.
    /// </summary>
    void StopUsingConnection()
    {
      try
      {
        var device = DeviceCurrentlyConnectedTo;
        if (device != null)
        {
          device.PropertyChanged -= CurrentDevice_PropertyChanged;
        }
      }
      catch (Exception ex)
      {
        RaiseErrorLog("Failed to stop notify timeout timer!", ex);
      }

      DisconnectFromDevice();
    }

    /// <summary>
    /// Acts only while Connected. IsConnected turning false tears the connection down and restarts
    /// from GetReconnectInitialStatus. A DeviceName change updates LastDeviceInfo. Any failure
    /// stops the manager.
    /// </summary>
    void CurrentDevice_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      try
      {
        if (IsDisposed)
        {
          return;
        }
        else if (Status != BtManagerStatus.Connected)
        {
          return;
        }

        // The stored device is read instead of sender, and the property name alone does not
        // trigger a teardown: the device must also report false.
        if (((string.Equals(e.PropertyName, nameof(BleDevice.IsConnected), StringComparison.Ordinal)
        && DeviceCurrentlyConnectedTo?.IsConnected == false)))
        {
          RaiseErrorLog("Connection lost!");
          StopUsingConnection();
          var newStatus = GetReconnectInitialStatus(useInitialDeviceAddress: false);
          ChangeStatusTo(newStatus);
        }
        else if (string.Equals(e.PropertyName, nameof(BleDevice.DeviceName), StringComparison.Ordinal))
        {
          var device = DeviceCurrentlyConnectedTo;
          if (device != null && !device.IsDisposed)
          {
            SetLastDeviceInfo(device.BluetoothAddressString, device.DeviceName);
          }
        }
      }
      catch (Exception ex)
      {
        RaiseErrorLog("Failed to handle BleDevice.PropertyChanged!", ex);
        TryStop();
      }
    }

    /// <summary>
    /// Watchdog target. The Connected check drops a firing that arrives after the status has moved
    /// on.
    /// </summary>
    void OnNoDataTimeout()
    {
      try
      {
        if (IsDisposed)
        {
          return;
        }
        else if (Status != BtManagerStatus.Connected)
        {
          return;
        }

        // Time for a new BLE search.
        RaiseErrorLog("No data timeout!");
        // StopUsingConnection clears the address, so in delegate mode the next status is
        // DeviceSearching and a new device is picked.
        StopUsingConnection();
        var newStatus = GetReconnectInitialStatus(useInitialDeviceAddress: false);
        ChangeStatusTo(newStatus);
      }
      catch (Exception ex)
      {
        RaiseErrorLog("Failed to handle OnNoDataTimeout!", ex);
        TryStop();
      }
    }

    /// <summary>
    /// Each notification rearms the watchdog before handing the value to subscribers.
    /// </summary>
    void OnCharacteristicNotify(IBleCharacteristic characteristic, DateTimeOffset timestamp, IBleValue? value)
    {
      ResetNoDataTimeout();
      RaiseNotify(timestamp, value);
    }

    /// <inheritdoc />
    public event Action<string, Exception?, string, string, int>? DebugLog;

    /// <inheritdoc />
    public event Action<string, Exception?, string, string, int>? ErrorLog;

    /// <inheritdoc />
    public event Action<BtManagerStatus>? StatusChanged;

    /// <inheritdoc />
    public event Action<DateTimeOffset, IBleValue>? Notify;

    /// <inheritdoc />
    public event Action? LastDeviceInfoChanged;

    void ClearMemberEvents()
    {
      DebugLog = null;
      ErrorLog = null;
      StatusChanged = null;
      Notify = null;
    }

    /// <summary>
    /// Prefixes the message with config.LogPrefix and passes the caller info through; an empty
    /// message with no exception is dropped. A throwing handler is reported through the silent
    /// error log instead of reaching the caller, so logging cannot abort a status change.
    /// </summary>
    void RaiseDebugLog(string message, Exception? exception = null,
      [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
    {
      try
      {
        if (string.IsNullOrEmpty(message) && exception == null)
        {
          return;
        }

        // logSync is static, so log events of all instances are raised one at a time.
        lock (logSync)
        {
          DebugLog?.Invoke(config.LogPrefix + " " + message, exception, file, member, line);
        }
      }
      catch (Exception ex)
      {
        ZennorioUtils.RaiseSilentErrorLog(config.LogPrefix + " Failed to raise DebugLog event!", ex);
      }
    }

    /// <summary>
    /// Follows the same rules as RaiseDebugLog, for ErrorLog.
    /// </summary>
    void RaiseErrorLog(string message, Exception? exception = null,
      [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
    {
      try
      {
        if (string.IsNullOrEmpty(message) && exception == null)
        {
          return;
        }

        lock (logSync)
        {
          ErrorLog?.Invoke(config.LogPrefix + " " + message, exception, file, member, line);
        }
      }
      catch (Exception ex)
      {
        ZennorioUtils.RaiseSilentErrorLog(config.LogPrefix + " Failed to raise ErrorLog event!", ex);
      }
    }

    /// <summary>
    /// Handler exceptions go to the silent error log instead of propagating out of ChangeStatusTo.
    /// </summary>
    void RaiseStatusChanged(BtManagerStatus newStatus)
    {
      try
      {
        StatusChanged?.Invoke(newStatus);
      }
      catch (Exception ex)
      {
        ZennorioUtils.RaiseSilentErrorLog(config.LogPrefix + " Failed to raise StatusChanged event!", ex);
      }
    }

    /// <summary>
    /// A null value is dropped, so Notify subscribers receive only actual values.
    /// </summary>
    void RaiseNotify(DateTimeOffset timestamp, IBleValue? value)
    {
      if (value == null)
      {
        return;
      }

      try
      {
        Notify?.Invoke(timestamp, value);
      }
      catch (Exception ex)
      {
        ZennorioUtils.RaiseSilentErrorLog(config.LogPrefix + " Failed to raise Notify event!", ex);
      }
    }

    void RaiseLastDeviceInfoChanged()
    {
      try
      {
        LastDeviceInfoChanged?.Invoke();
      }
      catch (Exception ex)
      {
        ZennorioUtils.RaiseSilentErrorLog(config.LogPrefix + " Failed to raise LastDeviceInfoChanged event!", ex);
      }
    }

    static readonly object logSync = new object();

    /// <summary>
    /// Gives a value-tuple view of the stored Tuple; a null tuple reads as (null, null).
    /// </summary>
    static (string? address, string? name) Convert(Tuple<string?, string?>? tuple)
    {
      return (tuple?.Item1, tuple?.Item2);
    }

    /// <summary>
    /// Stores nothing when both parts are empty. Example: ("", null) gives null, which reads back
    /// as (null, null).
    /// </summary>
    static Tuple<string?, string?>? Convert((string? address, string? name) t)
    {
      if (!string.IsNullOrEmpty(t.address) || !string.IsNullOrEmpty(t.name))
      {
        return new Tuple<string?, string?>(t.address, t.name);
      }
      else
      {
        return null;
      }
    }

    /// <summary>
    /// The address compares ignoring case and the name compares exactly. Example: ("ab", "X")
    /// equals ("AB", "X") but not ("ab", "x").
    /// </summary>
    static bool AreEqual((string? address, string? name) t1, (string? address, string? name) t2)
    {
      return string.Equals(t1.address, t2.address, StringComparison.OrdinalIgnoreCase)
        && string.Equals(t1.name, t2.name, StringComparison.Ordinal);
    }

    /// <summary>
    /// Guards _lastDeviceInfo; change events are raised only after the lock is released.
    /// </summary>
    readonly object lastDeviceInfoLock = new object();
    Tuple<string?, string?>? _lastDeviceInfo;

    /// <inheritdoc />
    public (string? DeviceId, string? DeviceName) LastDeviceInfo
    {
      get
      {
        lock (lastDeviceInfoLock)
        {
          return Convert(_lastDeviceInfo);
        }
      }
    }

    /// <summary>
    /// Runs on entering None; it raises the event only if something was stored.
    /// </summary>
    void ClearLastDeviceInfo()
    {
      try
      {
        bool changed;
        lock (lastDeviceInfoLock)
        {
          var oldValue = Convert(_lastDeviceInfo);
          changed = !AreEqual(oldValue, (null, null));
          _lastDeviceInfo = null;
        }
        if (changed)
        {
          RaiseLastDeviceInfoChanged();
        }
      }
      catch (Exception ex)
      {
        RaiseErrorLog("Failed to clear LastDeviceInfo!", ex);
      }
    }

    /// <summary>
    /// Runs when leaving None. It seeds the info with the configured address in fixed-address mode
    /// and no name; in delegate mode there is no address yet, so null is stored.
    /// </summary>
    void SetLastDeviceInfo_OnStarting()
    {
      try
      {
        bool changed;
        var newAddress = (config.DeviceConnectOption == BleConnectionConfig.ConnectOption.DeviceAddress ? config.DeviceAddress : null); // Null name is deliberate.
        lock (lastDeviceInfoLock)
        {
          var newValue = (string.IsNullOrEmpty(newAddress) ? null : newAddress, (string?)null);
          var oldValue = Convert(_lastDeviceInfo);
          changed = !AreEqual(oldValue, newValue);
          if (changed)
          {
            _lastDeviceInfo = Convert(newValue);
          }
        }
        if (changed)
        {
          RaiseLastDeviceInfoChanged();
        }
      }
      catch (Exception ex)
      {
        RaiseErrorLog("Failed to set LastDeviceInfo! (starting)", ex);
      }
    }

    /// <summary>
    /// An empty new name keeps the stored name, while the address is always replaced. Example: with
    /// ("A", "Sensor") stored, an update of ("A", null) equals the old value and raises nothing; an
    /// update of ("B", null) gives ("B", "Sensor") and raises the event.
    /// </summary>
    void SetLastDeviceInfo(string? newAddress, string? newName)
    {
      try
      {
        bool changed;
        lock (lastDeviceInfoLock)
        {
          var oldValue = Convert(_lastDeviceInfo);
          var newValue = (newAddress, string.IsNullOrEmpty(newName) ? oldValue.name : newName);
          changed = !AreEqual(oldValue, newValue);
          if (changed)
          {
            _lastDeviceInfo = Convert(newValue);
          }
        }
        if (changed)
        {
          RaiseLastDeviceInfoChanged();
        }
      }
      catch (Exception ex)
      {
        RaiseErrorLog("Failed to set LastDeviceInfo!", ex);
      }
    }
  }
}
