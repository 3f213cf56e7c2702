/*
 * Periodically power-cycles the Bluetooth radio while OnEnteringStatus reports searching or
 * reconnecting. A tick first tries the default radio; if that reports failure, it cycles the WinRT
 * radios, blocking on the async call. Any exception is logged.
 */
using System;

namespace Zennorio.Bluetooth
{
  partial class ReliableBleConnectionManager
  {
    void OnBtRadioCycleTick()
    {
      try
      {
        RaiseDebugLog("Cycling Bluetooth radios.");
        bool worked = BluetoothRadio.TryCycleDefaultRadio(BtRadioOffDuration);
        if (!worked)
        {
          WinRT_CycleBtRadiosAsync().GetAwaiter().GetResult();
        }
      }
      catch (Exception ex)
      {
        RaiseErrorLog("Bluetooth radio cycling failed!", ex);
      }
    }

    static readonly TimeSpan BtRadioCycleInterval = TimeSpan.FromMinutes(1);
    static readonly TimeSpan BtRadioOffDuration = TimeSpan.FromSeconds(1);

    void StartBtRadioCycleTimer_IfNotAlreadyRunning()
    {
      if (IsDisposed || (!config.EnableBtRadioCycling))
      {
        return;
      }

      // Restarting only when idle stops each re-entry into DeviceSearching or Reconnecting, such
      // as every retry, from resetting the one-minute schedule.
      if (!btRadioCycleTimer.IsRunning)
      {
        RaiseDebugLog("Starting Bluetooth radio cycling timer.");
        btRadioCycleTimer.Restart(delayBeforeFirstTick: false);
      }
    }

    void StopBtRadioCycleTimer()
    {
      if (IsDisposed || (!config.EnableBtRadioCycling))
      {
        return;
      }

      RaiseDebugLog("Stopping Bluetooth radio cycling timer.");
      btRadioCycleTimer.Stop();
    }
  }
}
