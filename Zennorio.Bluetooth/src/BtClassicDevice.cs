/*
 * Wraps one Bluetooth Classic device found by enumeration: the base class holds its
 * DeviceInformation, and InitializeAsync resolves it into a WinRT BluetoothDevice, which is stored
 * through BtUtils atomic accessors, and then marks the object connected. PairAsync_Auto and
 * PairAsync_WithPin both feed a shared PairAsync that checks access, attaches a PairingRequested
 * handler for a single pairing attempt and maps the result status. UnpairAsync maps the unpair
 * status in the same way. Pairing and unpairing require InitializeAsync to have completed first,
 * and OnDispose releases the device and clears the connected flag. Failures from WinRT calls
 * surface as BluetoothException, with the original exception as the inner exception.
 */
using Zennorio.Bluetooth.Reflection;
using System;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Zennorio.Bluetooth
{
    public class BtClassicDevice : BluetoothDeviceBase, IBtClassicDevice
    {
        /// <summary>
        /// Null until InitializeAsync succeeds, and null again after OnDispose; it is read and
        /// written only through BtDevice.
        /// </summary>
        private BluetoothDevice _btDevice;

        internal BtClassicDevice(DeviceInformation deviceInformation)
            : base(deviceInformation)
        {
        }

        /// <summary>
        /// Every access goes through Interlocked via BtUtils, so a read sees the latest stored
        /// reference and a write replaces it atomically.
        /// </summary>
        private BluetoothDevice BtDevice
        {
            get => BtUtils.Get(ref _btDevice);
            set => BtUtils.Set(ref _btDevice, value);
        }

        public string AltName => BtDevice?.DeviceInformation?.Name;
        /// <summary>
        /// This and AltName both return null while BtDevice is null, which is before initialization
        /// or after disposal.
        /// </summary>
        public override ulong? GetRawBluetoothAddress_UInt64() => BtDevice?.BluetoothAddress;

        public async Task InitializeAsync()
        {
            ThrowIfDisposed();

            // A second call on an initialized device does nothing, so the handle is not fetched
            // again.
            if (IsConnected) return;

            BluetoothDevice result;
            try {
                BluetoothSettings.RaiseDebugLog("BluetoothDevice.FromIdAsync");

                result = await BluetoothSettings.InvokeOnUIAsync(
                    () => BluetoothDevice.FromIdAsync(DeviceInfoId).AsTask()
                );

            } catch (Exception ex) {
                throw new BluetoothException("Failed to connect to device!", ex);
            }

            // A null result is reported separately from exceptions, and the device stays
            // unconnected.
            if (result == null) {
                throw new BluetoothException("Failed to connect to device! (null result)");
            }
            BtDevice = result;

            // This is set last, after BtDevice holds the result, and the IsConnected checks in
            // PairAsync and UnpairAsync rely on that order.
            IsConnected = true;
        }


        protected override void OnDispose()
        {
            base.OnDispose();

            try {
                BtDevice?.Dispose();
            } catch (Exception ex) {
                throw new BluetoothException("Failed to dispose bt. classic device!", ex);
            } finally {
                BtDevice = null;
                IsConnected = false;
            }
        }

        private async Task<DeviceAccessStatus> EnsureAccessAsync()
        {
            return await BtDevice.RequestAccessAsync().AsTask();
        }

        private void OnPairingRequested_ConfirmOnly(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs e)
        {
            try {
                BluetoothSettings.RaiseDebugLog($"Pairing requested ({e.PairingKind})");

                e.Accept();

            } catch (Exception ex) {
                throw new BluetoothException("Pairing request failed!", ex);
            }
        }

        private void OnPairingRequested_ProvidePin(string pinProvided, DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs e)
        {
            try {
                BluetoothSettings.RaiseDebugLog($"Pairing requested ({e.PairingKind})");

                e.Accept(pinProvided);

            } catch (Exception ex) {
                throw new BluetoothException("Pairing request failed!", ex);
            }
        }

        public async Task PairAsync_Auto()
        {
            await PairAsync(
                DevicePairingKinds.ConfirmOnly,
                OnPairingRequested_ConfirmOnly
            );
        }

        public async Task PairAsync_WithPin(string pin)
        {
            // The lambda captures pin and is created once, so PairAsync adds and removes the same
            // delegate instance.
            await PairAsync(
                DevicePairingKinds.ProvidePin,
                (s, e) => OnPairingRequested_ProvidePin(pin, s, e)
            );
        }

        private async Task PairAsync(
            DevicePairingKinds pairingKindsSupported,
            TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> onPairingRequested)
        {
            // This check sits outside the try, so callers get the InvalidOperationException itself
            // rather than a wrapped BluetoothException.
            if (!IsConnected) {
                throw new InvalidOperationException(
                    $"{nameof(BtClassicDevice)} must be connected to device to call {nameof(PairAsync)}!");
            }

            try {
                var reqAccess = await EnsureAccessAsync();

                if (reqAccess != DeviceAccessStatus.Allowed) {
                    throw new BluetoothException($"Insuficient permissions (Allowed: {reqAccess})!");
                }

                BluetoothSettings.RaiseDebugLog("DeviceInformation.Pairing.PairAsync");

                // The value is kept in a local so the handler is attached to and detached from the
                // same object.
                var btDeviceInfo = DeviceInfo;

                // Configure and run
                {
                    btDeviceInfo.Pairing.Custom.PairingRequested += onPairingRequested;
                    DevicePairingResult pairRes;
                    try {
                        pairRes = await btDeviceInfo.Pairing.Custom
                            .PairAsync(pairingKindsSupported)
                            .AsTask();
                    } finally {
                        // Detached after each attempt, also when PairAsync throws, so repeated
                        // calls do not stack handlers.
                        btDeviceInfo.Pairing.Custom.PairingRequested -= onPairingRequested;
                    }

                    // AlreadyPaired counts as success, so pairing a device that is already paired
                    // completes without error.
                    switch (pairRes.Status) {
                        case DevicePairingResultStatus.Paired:
                        case DevicePairingResultStatus.AlreadyPaired:
                            break;
                        default:
                            throw new BluetoothException($"Pairing was not successful! (Status: {pairRes.Status})");
                    }
                }

            } catch (Exception ex) {
                // This also wraps the permission and status errors thrown above, so those reach
                // callers as the inner exception of this one.
                throw new BluetoothException("Failed to perform pairing", ex);
            }
        }

        public async Task UnpairAsync()
        {
            if (!IsConnected) {
                throw new InvalidOperationException(
                    $"{nameof(BtClassicDevice)} must be connected to device to call {nameof(UnpairAsync)}!");
            }

            try {
                var unpairResult = await DeviceInfo.Pairing.UnpairAsync();

                // A null result gives a null status, which matches no case and throws; an
                // operation already in progress is treated as success.
                switch (unpairResult?.Status) {
                    case DeviceUnpairingResultStatus.Unpaired:
                    case DeviceUnpairingResultStatus.AlreadyUnpaired:
                    case DeviceUnpairingResultStatus.OperationAlreadyInProgress:
                        break;
                    default:
                        throw new BluetoothException($"Failed to unpair device! (status: {unpairResult?.Status})");
                }

            } catch (Exception ex) {
                throw new BluetoothException("Failed to unpair device!", ex);
            }
        }
    }
}
