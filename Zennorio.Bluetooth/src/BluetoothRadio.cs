using System;
using System.Linq;
using System.Threading;
using Windows.Devices.Radios;
using Zennorio.Bluetooth.Reflection;

namespace Zennorio.Bluetooth
{
    /// <summary>
    /// The machine's default Bluetooth radio, through the Windows Runtime radio API.
    /// </summary>
    internal static class BluetoothRadio
    {
        private static Radio TryGetDefaultRadio()
        {
            try
            {
                return Radio.GetRadiosAsync().AsTask().Result.FirstOrDefault(radio => radio.Kind == RadioKind.Bluetooth);
            }
            catch (Exception ex)
            {
                BluetoothSettings.RaiseDebugLog("Failed to get Bluetooth radio!", ex);
                return null;
            }
        }

        /// <summary>Whether there is a Bluetooth radio and it is on.</summary>
        public static bool HasDefaultRadio() => TryGetDefaultRadio()?.State == RadioState.On;

        /// <summary>Turns the default radio off and, after offDuration, on again; false when that failed.</summary>
        public static bool TryCycleDefaultRadio(TimeSpan offDuration)
        {
            try
            {
                Radio radio = TryGetDefaultRadio();
                if (radio == null || radio.SetStateAsync(RadioState.Off).AsTask().Result != RadioAccessStatus.Allowed)
                    return false;
                Thread.Sleep(offDuration);
                return radio.SetStateAsync(RadioState.On).AsTask().Result == RadioAccessStatus.Allowed;
            }
            catch (Exception ex)
            {
                BluetoothSettings.RaiseDebugLog("Failed to cycle Bluetooth radio!", ex);
                return false;
            }
        }
    }
}
