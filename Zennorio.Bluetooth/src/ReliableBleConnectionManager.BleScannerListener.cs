/*
 * Filters scanner results for the manager and forwards them. Depending on the connect option, a
 * device is relevant when its address matches the configured one (ignoring case) or when the
 * configured search delegate accepts it. Rejected devices are logged once per search. Matches
 * reach the manager's OnDeviceAdded. Losing the radio while searching sends the manager back to
 * polling for one.
 */
using System;
using Zennorio.Bluetooth.Reflection;

namespace Zennorio.Bluetooth
{
  partial class ReliableBleConnectionManager
  {
    class BleScannerListener : IBleScannerListener
    {
      readonly ReliableBleConnectionManager parent;
      internal BleScannerListener(ReliableBleConnectionManager _parent)
      {
        parent = _parent ?? throw new ArgumentNullException(nameof(_parent));
      }

      public bool IsRelevantDevice(IBleSearchResultItem device)
      {
        if (parent.config.DeviceConnectOption == BleConnectionConfig.ConnectOption.DeviceAddress)
        {
          if (string.Equals(parent.config.DeviceAddress, device.BluetoothAddress, StringComparison.OrdinalIgnoreCase))
          {
            return true;
          }
          else
          {
            // IsSeenForTheFirstTimeDuringCurrentSearch returns true only on the first sighting of
            // an address since the search started, so a device that keeps advertising is logged
            // only once.
            if (parent.IsSeenForTheFirstTimeDuringCurrentSearch(device))
            {
              parent.RaiseDebugLog($"device ignored: " + device.LastNameSeen + " (" + device.BluetoothAddress + ") due to address != " + parent.config.DeviceAddress + ".");
            }
            return false;
          }
        }
        else if (parent.config.DeviceConnectOption == BleConnectionConfig.ConnectOption.Delegate)
        {
          if (parent.config.DeviceSearchMatch(device))
          {
            return true;
          }
          else
          {
            if (parent.IsSeenForTheFirstTimeDuringCurrentSearch(device))
            {
              parent.RaiseDebugLog($"device ignored: " + device.LastNameSeen + " (" + device.BluetoothAddress + ") due to search delegate.");
            }
            return false;
          }
        }
        else
        {
          // Any other connect option accepts no device.
          return false;
        }
      }

      public void OnDeviceAdded(IBleSearchResultItem device)
      {
        parent.OnDeviceAdded(device);
      }

      public void OnDeviceRemoved(IBleSearchResultItem device)
      {
        /* IGNORED */
      }

      public void OnBluetoothRadioChanged(bool hasRadio)
      {
        if (hasRadio)
        {
          return;
        }

        // The expected status limits this to DeviceSearching; a lost radio in any other status is
        // not acted on here. Entering TryingToStart stops the search and starts the radio poll.
        parent.ChangeStatusTo(BtManagerStatus.TryingToStart, expectedOldStatus: BtManagerStatus.DeviceSearching);
      }
    }
  }
}
