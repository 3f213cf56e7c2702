// Stand-in for Windows.Devices.Radios: the one simulated Bluetooth radio.
using System.Collections.Generic;
using Windows.Devices.Bluetooth.Simulation;
using Windows.Foundation;

namespace Windows.Devices.Radios
{
    public enum RadioAccessStatus
    {
        Unspecified,
        Allowed,
        DeniedByUser,
        DeniedBySystem,
    }

    public enum RadioKind
    {
        Other,
        WiFi,
        MobileBroadband,
        Bluetooth,
        FM,
    }

    public enum RadioState
    {
        Unknown,
        On,
        Off,
        Disabled,
    }

    public sealed class Radio
    {
        private Radio()
        {
        }

        public static IAsyncOperation<RadioAccessStatus> RequestAccessAsync() => AsyncOperation<RadioAccessStatus>.Run(() => RadioAccessStatus.Allowed);

        public static IAsyncOperation<IReadOnlyList<Radio>> GetRadiosAsync() =>
            AsyncOperation<IReadOnlyList<Radio>>.Run(() => SimulatedBluetooth.HasRadio ? new[] { new Radio() } : new Radio[0]);

        public RadioKind Kind => RadioKind.Bluetooth;

        public string Name => "Bluetooth";

        public RadioState State => SimulatedBluetooth.IsRadioOn ? RadioState.On : RadioState.Off;

        /// <summary>
        /// Always reports Allowed and treats every state but On as off, whereas Windows can deny
        /// the change.
        /// </summary>
        public IAsyncOperation<RadioAccessStatus> SetStateAsync(RadioState value) =>
            AsyncOperation<RadioAccessStatus>.Run(() =>
            {
                SimulatedBluetooth.IsRadioOn = value == RadioState.On;
                return RadioAccessStatus.Allowed;
            });
    }
}
