/*
 * Cycles the WinRT Bluetooth radios one after another. A radio that is on is turned off, kept off
 * for BtRadioOffDuration, and turned back on. Radios reporting false or null for IsOn are logged
 * and skipped.
 */
using System.Threading.Tasks;

namespace Zennorio.Bluetooth
{
  public partial class ReliableBleConnectionManager
  {
    async Task WinRT_CycleBtRadiosAsync()
    {
      var radios = await WinRtBtRadio.GetBluetoothRadios();
      foreach (var radio in radios)
      {
        if (radio.IsOn == false)
        {
          RaiseDebugLog($"Bluetooth radio \"{radio.Name}\" was already off: ignoring.");
        }
        else if (radio.IsOn == null)
        {
          RaiseDebugLog($"Bluetooth radio \"{radio.Name}\" is disabled either from firmware or hardware: ignoring.");
        }
        else
        {
          await radio.SetIsOnAsync(false);
          await Task.Delay(BtRadioOffDuration);
          await radio.SetIsOnAsync(true);
        }
      }
    }
  }
}
