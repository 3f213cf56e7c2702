/*
 * Wraps one GATT service of a connected BleDevice and keeps a replaceable, read-only list of
 * BleCharacteristic wrappers for it. GetAllCharacteristicsAsync and
 * GetSingleCharacteristicOnlyAsync follow the same path: disposal check, connection check, access
 * request, then an uncached query run through BtApiSemaphore. The result goes to
 * HandleCharacteristicsResult, which turns failures into BluetoothException and swaps in the new
 * list. Release tears the service down, releasing characteristics first and disposing the
 * underlying GattDeviceService afterwards.
 */
using Zennorio.Bluetooth.Reflection;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;

namespace Zennorio.Bluetooth
{
    /// <summary>
    /// Characteristics for a particular service won't be enumerated until the first time
    /// <see cref="GetAllCharacteristicsAsync"/> is invoked.
    /// </summary>
    public class BleService : IBleService
    {
        /// <summary>
        /// Categories handed to SigAssignedNumbers.FindName so that ToString can show a registered
        /// service name instead of the raw Uuid.
        /// </summary>
        private static readonly string[] SigCategories =
        {
            "GATT Service",
            "SDO GATT Service"
        };

        private readonly GattDeviceService service;
        private readonly string sigName;
        /// <summary>
        /// Backing field for Characteristics; ClearAndReleaseCharacteristics also replaces it
        /// directly through BtUtils.Set.
        /// </summary>
        private ReadOnlyCollection<IBleCharacteristic> _characteristics;

        internal BleService(BleDevice parentDevice, GattDeviceService gattService)
        {
            Device = parentDevice ?? throw new ArgumentNullException(nameof(parentDevice));
            service = gattService ?? throw new ArgumentNullException(nameof(gattService));
            sigName = SigAssignedNumbers.FindName(SigCategories, service.Uuid);
            // Starts as an empty collection so Characteristics has a value before any query has
            // run; the setter rejects null.
            Characteristics = new ReadOnlyCollection<IBleCharacteristic>(Array.Empty<IBleCharacteristic>());
        }

        internal string LogPrefix => Device.LogPrefix;
        IBleDevice IBleService.Device => Device;
        private BleDevice Device { get; }
        public Guid Uuid => service.Uuid;

        public ReadOnlyCollection<IBleCharacteristic> Characteristics
        {
            get => BtUtils.Get(ref _characteristics);
            private set => BtUtils.Set(ref _characteristics, value ?? throw new ArgumentNullException(nameof(value)));
        }

        /// <summary>
        /// Disposal is tracked by the parent device, so every service of a device counts as
        /// disposed once that device is.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (!Device.IsDisposed)
            {
                return;
            }

            throw new ObjectDisposedException($"{LogPrefix} Cannot access a disposed {nameof(BleService)}.", innerException: null);
        }

        /// <summary>
        /// This method always issues an "uncached" Bluetooth interrogation to get a list of
        /// available Bluetooth characteristics for a device.
        /// </summary>
        /// <exception cref="BluetoothException"><see cref="GetAllCharacteristicsAsync"/></exception>
        public async Task GetAllCharacteristicsAsync()
        {
            // The checks run in a fixed order: disposed, then connected, then access request, and
            // only then the characteristics query.
            ThrowIfDisposed();

            if (!Device.IsConnected)
            {
                throw new BluetoothException($"{LogPrefix} Device not connected!");
            }

            await TryRequestAccessAsync();

            GattCharacteristicsResult result;

            try
            {
                BluetoothSettings.RaiseDebugLog($"{LogPrefix} GattDeviceService.GetCharacteristicsAsync");
                // Uncached mode forces a fresh query to the device, and the semaphore keeps it
                // from overlapping any other Bluetooth API call made through BtApiSemaphore.
                result = await BtApiSemaphore
                    .ExecuteAsync(
                        async () => await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached));
            }
            catch (Exception ex)
            {
                // Any failure of the call itself, including one raised inside the semaphore
                // wrapper, reaches the caller as a BluetoothException with the original as its
                // inner exception.
                throw new BluetoothException($"{LogPrefix} Failed to get characteristics!", ex);
            }

            HandleCharacteristicsResult("Failed to get characteristics!", result);
        }

        /// <summary>
        /// Throws unless the access status is Allowed, so a denied or unavailable service stops the
        /// characteristics query before it is sent.
        /// </summary>
        private async Task TryRequestAccessAsync()
        {
            DeviceAccessStatus status;

            try
            {
                BluetoothSettings.RaiseDebugLog($"{LogPrefix} GattDeviceService.RequestAccessAsync");
                status = await BtApiSemaphore.ExecuteAsync(
                    async () => await service.RequestAccessAsync());
            }
            catch (Exception ex)
            {
                throw new BluetoothException($"{LogPrefix} Failed to gain access to characteristic!", ex);
            }

            if (status != DeviceAccessStatus.Allowed)
            {
                throw new BluetoothException(
                    $"{LogPrefix} Failed to gain access to characteristic! (Status: {status})");
            }
        }

        private void HandleCharacteristicsResult(string exceptionMessage, GattCharacteristicsResult result)
        {
            // A null result and any status other than Success are both treated as failures.
            if (result is null ||
                result.Status != GattCommunicationStatus.Success)
            {
                if (result != null &&
                    result.Status == GattCommunicationStatus.ProtocolError)
                {
                    // Only a ProtocolError status that also carries an error value gets the parsed
                    // protocol error in its message; every other failure falls through to the
                    // generic message below.
                    if (result.ProtocolError.HasValue)
                    {
                        throw new BluetoothException(
                            $"{LogPrefix} {exceptionMessage} (Status: {result.Status}; ProtocolError: {ProtocolErrorParser.ParseProtocolError(result.ProtocolError)})");
                    }
                }
                // When result is null, result?.Status is null and the status part of the message
                // is left blank.
                throw new BluetoothException(
                    $"{LogPrefix} {exceptionMessage} (Status: {result?.Status})");
            }

            try
            {
                // The new wrappers are built before the old list is touched, so an exception here
                // leaves the previous characteristics in place.
                var characteristics = result.Characteristics
                    .Select(chr => new BleCharacteristic(this, chr))
                    .ToArray();

                var disposalHelper = new TryCatchDisposalHelper();

                // Errors while releasing the old characteristics are only logged, not thrown, so a
                // failed cleanup never blocks installing the fresh list.
                disposalHelper.CatchAll(
                    run: () => ClearAndReleaseCharacteristics(disposalHelper),
                    failMessage: $"{LogPrefix} Failed to release old collection of characteristics!");

                if (disposalHelper.HasException)
                {
                    BluetoothSettings.RaiseDebugLog(
                        $"{LogPrefix} Failed to release old collection of characteristics!",
                        disposalHelper.AllExceptions);
                }

                Characteristics = new ReadOnlyCollection<IBleCharacteristic>(characteristics);
            }
            catch (Exception ex)
            {
                // Anything else thrown while building or installing the list is rethrown as a
                // BluetoothException.
                throw new BluetoothException(
                    $"{LogPrefix} Failed to update collection of characteristics!", ex);
            }
        }

        /// <summary>
        /// This method always issues an "uncached" Bluetooth interrogation to get a single
        /// characteristic based on a matching Guid.
        /// </summary>
        /// <exception cref="BluetoothException"><see cref="GetAllCharacteristicsAsync"/></exception>
        /// <param name="uuid">Uuid of the characteristic you are looking for.</param>
        public async Task GetSingleCharacteristicOnlyAsync(Guid uuid)
        {
            ThrowIfDisposed();

            if (!Device.IsConnected)
            {
                throw new BluetoothException($"{LogPrefix} Device not connected!");
            }

            await TryRequestAccessAsync();

            GattCharacteristicsResult result;

            try
            {
                BluetoothSettings.RaiseDebugLog($"{LogPrefix} GattDeviceService.GetCharacteristicsForUuidAsync");
                result = await BtApiSemaphore.ExecuteAsync(
                    async () => await service.GetCharacteristicsForUuidAsync(uuid, BluetoothCacheMode.Uncached));
            }
            catch (Exception ex)
            {
                throw new BluetoothException($"{LogPrefix} Failed to get characteristics!", ex);
            }

            HandleCharacteristicsResult("Failed to get characteristics!", result);
        }

        /// <summary>
        /// Empties the list first and then releases the old wrappers, so no caller reading
        /// Characteristics during the release sees entries being released. Each release is handed
        /// separately to the helper, so one failing characteristic does not stop the others.
        /// </summary>
        private void ClearAndReleaseCharacteristics(TryCatchDisposalHelper disposalHelper)
        {
            // The value returned by BtUtils.Set is used as the collection that was in place before
            // the swap.
            ReadOnlyCollection<IBleCharacteristic> oldCollection = BtUtils.Set(
                ref _characteristics,
                new ReadOnlyCollection<IBleCharacteristic>(Array.Empty<IBleCharacteristic>()));

            if (oldCollection is null ||
                oldCollection.Count == 0)
            {
                return;
            }

            foreach (var chr in oldCollection)
            {
                disposalHelper.CatchAll(
                    run: () => ((BleCharacteristic)chr).Release(),
                    failMessage: $"{LogPrefix} Failed to release characteristic!");
            }
        }

        /// <summary>
        /// Releases the characteristics before disposing the service they belong to, and asks the
        /// helper to rethrow only after both steps have been handed to it.
        /// </summary>
        internal void Release()
        {
            var disposalHelper = new TryCatchDisposalHelper();

            var uuid = string.Empty;

            // Any exception while reading the Uuid is swallowed; the log lines below then show an
            // empty string instead.
            try
            {
                uuid = Uuid.ToString();
            }
            catch
            {
            }

            disposalHelper.CatchAll(
                run: () => ClearAndReleaseCharacteristics(disposalHelper),
                failMessage: $"{LogPrefix} Failed to release collection of characteristics!");

            // The synchronous Execute overload is used so disposal is serialized with other
            // Bluetooth API calls without making Release async.
            disposalHelper.CatchAll(
                run: () => BtApiSemaphore
                    .Execute(() =>
                    {
                        BluetoothSettings.RaiseDebugLog($"{LogPrefix} Disposing {nameof(GattDeviceService)}: {uuid}");
                        service.Dispose();
                        BluetoothSettings.RaiseDebugLog($"{LogPrefix} {nameof(GattDeviceService)} disposed : {uuid}");
                    }),
                failMessage: $"{LogPrefix} Failed to dispose service!");

            disposalHelper.RethrowAll();
        }

        public override string ToString()
        {
            // Example: if FindName returns a name it is shown; if it returns null or empty, the
            // Uuid string is shown instead.
            return !string.IsNullOrEmpty(sigName)
                ? sigName
                : Uuid.ToString();
        }
    }
}
