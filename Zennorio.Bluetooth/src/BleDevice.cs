/*
 * Wraps a Windows BluetoothLEDevice for one device. Connecting opens the platform device,
 * subscribes to its connection-status and name events, then runs both handlers once so the
 * connection, pairing and name state are current. Service discovery replaces the Services
 * collection with new BleService wrappers and releases the old ones. Platform calls run inside
 * BtApiSemaphore, and the device and services fields are read and written through BtUtils. A
 * successful ConnectAsync must come before either service query, and disposal releases the
 * services before the device.
 */
namespace Zennorio.Bluetooth
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading.Tasks;

    using Zennorio.Bluetooth.Reflection;

    using Windows.Devices.Bluetooth;
    using Windows.Devices.Bluetooth.GenericAttributeProfile;
    using Windows.Devices.Enumeration;

    public class BleDevice
        : BluetoothDeviceBase
        , IBleDevice
    {
        /// <summary>
        /// Null means no platform device is held. ConnectAsync, both service queries and the event
        /// handlers all decide what to do from this field.
        /// </summary>
        private BluetoothLEDevice _leDevice;
        /// <summary>
        /// Starts as an empty collection rather than null, and the Services setter rejects null, so
        /// readers never get null.
        /// </summary>
        private ReadOnlyCollection<IBleService> _services = new ReadOnlyCollection<IBleService>(new IBleService[0]);

        internal BleDevice(DeviceInformation deviceInformation, string logPrefix)
            : base(deviceInformation)
        {
            this.LogPrefix = logPrefix;
        }

        /// <summary>
        /// Only the static ConnectAsync throws this, and it is then wrapped as the inner exception
        /// of a BluetoothException.
        /// </summary>
        internal class DirectConnectionToAddressFailedException : BluetoothException
        {
            internal DirectConnectionToAddressFailedException(string logPrefix)
                : base(logPrefix + " FromBluetoothAddressAsync returned null: device is unpaired and uncached, or unreachable!")
            {

            }
        }

        internal string LogPrefix { get; }

        private BluetoothLEDevice LEDevice
        {
            get { return BtUtils.Get(ref this._leDevice); }
            set { BtUtils.Set(ref this._leDevice, value); }
        }

        /// <summary>
        /// Also called directly after connecting, with EventArgs.Empty, to seed the state. Events
        /// from a device this instance no longer holds are ignored. When no device is held at all,
        /// the object is marked disconnected through the no-checks setter.
        /// </summary>
        private void LEDevice_ConnectionStatusChanged(BluetoothLEDevice leDevice, object args)
        {
            try
            {
                if (this.LEDevice == null)
                {
                    this.SetIsConnected_NoChecks(false);
                }
                else if (this.LEDevice != leDevice)
                {
                    return;
                }
                else
                {
                    this.UpdateIsPaired(null);
                    this.IsConnected = (leDevice != null)
                        ? leDevice.ConnectionStatus == BluetoothConnectionStatus.Connected
                        : false;
                }
            }
            catch (Exception ex)
            {
                // A disposed-object exception raised while this object is disposed is expected
                // during teardown and is only logged. Any other exception, or one raised while the
                // object is still live, goes to RaiseUnhandledException.
                if (!BluetoothSettings.IsDisposedException(ex)
                    || !this.IsDisposed)
                {
                    BluetoothSettings.RaiseUnhandledException(ex);
                }
                else
                {
                    BluetoothSettings.RaiseDebugLog(this.LogPrefix
                        + " ConnectionStatusChanged event handler failed due to being disposed!");
                }
            }
        }

        /// <summary>
        /// Ignores events from a device that is no longer held. When no device is held and null is
        /// passed, the comparison is equal and the null check skips the update.
        /// </summary>
        private void LEDevice_NameChanged(BluetoothLEDevice leDevice, object args)
        {
            try
            {
                if (this.LEDevice != leDevice)
                {
                    return;
                }
                else if (leDevice != null)
                {
                    this.SetDeviceName(leDevice.Name);
                }
            }
            catch (Exception ex)
            {
                if (!BluetoothSettings.IsDisposedException(ex)
                    || !this.IsDisposed)
                {
                    BluetoothSettings.RaiseUnhandledException(ex);
                }
                else
                {
                    BluetoothSettings.RaiseDebugLog(this.LogPrefix + " NameChanged event handler failed due to being disposed!");
                }
            }
        }

        /// <summary>
        /// Runs under the semaphore so that it cannot overlap a connect or a service query.
        /// </summary>
        private void ReleaseLEDevice()
        {
            BtApiSemaphore.Execute(() =>
            {
                // The address is read before the field is cleared. A failed read leaves it empty,
                // so the log lines are still written.
                var bluetoothAddress = string.Empty;
                try
                {
                    bluetoothAddress = this.BluetoothAddressString;
                }
                catch
                {
                }

                // The field is set to null before the events are unsubscribed. A handler that runs
                // during teardown then finds no held device, or a different one, and does not
                // touch the device being disposed. The value handed back is the device that is
                // unsubscribed and disposed.
                var leDevice = BtUtils.Set(ref this._leDevice, null);
                if (leDevice == null)
                {
                    return;
                }

                leDevice.ConnectionStatusChanged -= this.LEDevice_ConnectionStatusChanged;
                leDevice.NameChanged -= this.LEDevice_NameChanged;

                BluetoothSettings.RaiseDebugLog(this.LogPrefix + " Disposing BluetoothLEDevice: " + bluetoothAddress);
                leDevice.Dispose();
                BluetoothSettings.RaiseDebugLog(this.LogPrefix + " BluetoothLEDevice disposed : " + bluetoothAddress);
            });
        }

        /// <summary>
        /// Returns at once if a device is already held. A null result from FromIdAsync, or any
        /// other failure, is rethrown as a BluetoothException with the original as the inner
        /// exception.
        /// </summary>
        public async Task ConnectAsync()
        {
            this.ThrowIfDisposed();

            if (this.LEDevice != null)
            {
                return;
            }

            try
            {
                BluetoothSettings.RaiseDebugLog(this.LogPrefix + " BluetoothLEDevice.FromIdAsync");
                await BtApiSemaphore.ExecuteAsync(async () =>
                {
                    // An overlapping call that stored its device first wins; this one keeps it.
                    if (this.LEDevice != null) return;
                    // FromIdAsync is invoked through the UI helper, with the DeviceInformation id
                    // supplied at construction.
                    var leDevice = await BluetoothSettings.InvokeOnUIAsync(async () =>
                        await BluetoothLEDevice.FromIdAsync(this.DeviceInfo.Id));
                    if (leDevice == null)
                    {
                        throw new BluetoothException(this.LogPrefix
                            + " FromIdAsync returned null: possible permission or reachability issue!");
                    }
                    this.LEDevice = leDevice;
                    leDevice.ConnectionStatusChanged += this.LEDevice_ConnectionStatusChanged;
                    leDevice.NameChanged += this.LEDevice_NameChanged;
                });
            }
            catch (Exception ex)
            {
                throw new BluetoothException(this.LogPrefix + " Failed to get ble device!", ex);
            }

            // Runs after the semaphore is released. Events only report later changes, so calling
            // the handlers here fills in IsConnected, pairing and name. If an overlapping call
            // stored its device first, these calls use that device.
            this.LEDevice_ConnectionStatusChanged(this.LEDevice, EventArgs.Empty);
            this.LEDevice_NameChanged(this.LEDevice, EventArgs.Empty);
        }

        /// <summary>
        /// Looks a device up by its 64-bit address and builds a BleDevice from the returned
        /// device's DeviceInformation, so the instance is already connected when it is returned. A
        /// null lookup raises DirectConnectionToAddressFailedException, wrapped in
        /// BluetoothException. A null logPrefix concatenates as an empty string.
        /// </summary>
        public static async Task<BleDevice> ConnectAsync(ulong address, string logPrefix = null)
        {
            BleDevice result = null;

            try
            {
                BluetoothSettings.RaiseDebugLog(logPrefix + " BluetoothLEDevice.FromBluetoothAddressAsync");
                await BtApiSemaphore.ExecuteAsync(async () =>
                {
                    var leDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(address);
                    if (leDevice == null)
                    {
                        throw new DirectConnectionToAddressFailedException(logPrefix);
                    }
                    result = new BleDevice(leDevice.DeviceInformation, logPrefix);
                    result.LEDevice = leDevice;
                    leDevice.ConnectionStatusChanged += result.LEDevice_ConnectionStatusChanged;
                    leDevice.NameChanged += result.LEDevice_NameChanged;
                });
            }
            catch (Exception ex)
            {
                throw new BluetoothException(logPrefix + " Failed to get ble device!", ex);
            }

            result.LEDevice_ConnectionStatusChanged(result.LEDevice, EventArgs.Empty);
            result.LEDevice_NameChanged(result.LEDevice, EventArgs.Empty);

            return result;
        }

        /// <summary>
        /// Null before a connection and again after the device is released.
        /// </summary>
        public override ulong? GetRawBluetoothAddress_UInt64()
        {
            return this.LEDevice?.BluetoothAddress;
        }

        /// <summary>
        /// Requires a held device. Uncached mode sends the query to the device instead of taking it
        /// from the system cache. Errors from the call are wrapped, and the result is checked and
        /// applied by HandleServicesResult.
        /// </summary>
        public async Task GetAllServicesAsync()
        {
            this.ThrowIfDisposed();

            if (this.LEDevice == null)
            {
                throw new BluetoothException(this.LogPrefix + " This method may not be called before a successful call to ConnectAsync!");
            }

            GattDeviceServicesResult result;
            try
            {
                BluetoothSettings.RaiseDebugLog(this.LogPrefix + " BluetoothLEDevice.GetGattServicesAsync");
                result = await BtApiSemaphore.ExecuteAsync(async () =>
                    await (this.LEDevice?.GetGattServicesAsync(BluetoothCacheMode.Uncached)));
            }
            catch (Exception ex)
            {
                throw new BluetoothException(this.LogPrefix + " Failed to get services!", ex);
            }

            this.HandleServicesResult(" Failed to get services!", result);
        }

        /// <summary>
        /// Throws on a null result or any status other than Success. A ProtocolError status that
        /// carries a value adds the parsed protocol error to the message. Any other failure reports
        /// only the status, which is blank for a null result.
        /// </summary>
        private void HandleServicesResult(string exceptionMessage, GattDeviceServicesResult result)
        {
            if (result == null || result.Status != GattCommunicationStatus.Success)
            {
                if (result != null && result.Status == GattCommunicationStatus.ProtocolError)
                {
                    if (result.ProtocolError.HasValue)
                    {
                        throw new BluetoothException($"{this.LogPrefix} {exceptionMessage} (Status: {result.Status}; "
                            + $"ProtocolError: {ProtocolErrorParser.ParseProtocolError(result.ProtocolError)})");
                    }
                }
                throw new BluetoothException($"{this.LogPrefix} {exceptionMessage} (Status: {result?.Status})");
            }

            try
            {
                // ToArray builds every wrapper now, so a failed construction throws before the old
                // services are cleared and leaves them in place.
                var newServices = result.Services
                    .Select(srv => new BleService(this, srv))
                    .ToArray();
                var disposalHelper = new TryCatchDisposalHelper();
                // Failures while releasing the old services are collected and logged, not thrown,
                // so the new collection is still installed.
                disposalHelper.CatchAll(() => { this.ClearAndReleaseServices(disposalHelper); }, 
                    this.LogPrefix + " Failed to release old collection of services!");
                if (disposalHelper.HasException)
                {
                    BluetoothSettings.RaiseDebugLog(this.LogPrefix + " Failed to release old collection of services!", 
                        disposalHelper.AllExceptions);
                }
                
                this.Services = new ReadOnlyCollection<IBleService>(newServices);
            }
            catch (Exception ex)
            {
                throw new BluetoothException(this.LogPrefix + " Failed to update collection of services!", ex);
            }
        }

        /// <summary>
        /// Same flow as GetAllServicesAsync, but it queries only the service matching uuid. On
        /// success the whole Services collection becomes just that result's services.
        /// </summary>
        public async Task GetSingleServiceOnlyAsync(Guid uuid)
        {
            this.ThrowIfDisposed();

            if (this.LEDevice == null)
            {
                throw new BluetoothException(this.LogPrefix + " This method may not be called before a successful call to ConnectAsync!");
            }

            GattDeviceServicesResult result;
            try
            {
                BluetoothSettings.RaiseDebugLog(this.LogPrefix + " BluetoothLEDevice.GetGattServicesForUuidAsync");
                result = await BtApiSemaphore.ExecuteAsync(async () =>
                    await (this.LEDevice?.GetGattServicesForUuidAsync(uuid, BluetoothCacheMode.Uncached)));
            }
            catch (Exception ex)
            {
                throw new BluetoothException(this.LogPrefix + " Failed to get service!", ex);
            }

            this.HandleServicesResult(" Failed to get service!", result);
        }

        public ReadOnlyCollection<IBleService> Services
        {
            get { return BtUtils.Get(ref this._services); }
            // Rejecting null keeps the rule that Services is never null.
            private set { BtUtils.Set(ref this._services, value ?? throw new ArgumentNullException(nameof(value))); }
        }

        private void ClearAndReleaseServices(TryCatchDisposalHelper disposalHelper)
        {
            // The empty collection is swapped in before anything is released, so readers never see
            // a collection that is partly released.
            var oldServices = BtUtils.Set(ref this._services, new ReadOnlyCollection<IBleService>(new IBleService[0]));
            if (oldServices == null || oldServices.Count == 0)
            {
                return;
            }

            foreach (var srv in oldServices)
            {
                // Each release runs in its own CatchAll, so one failure does not stop the rest.
                // The cast holds because this class only ever fills the collection with BleService
                // instances.
                disposalHelper.CatchAll(() => { ((BleService)srv).Release(); }, this.LogPrefix + " Failed to release service!");
            }
        }

        protected override void ThrowIfDisposed()
        {
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(this.LogPrefix + " Cannot access a disposed BleDevice.");
            }
        }

        /// <summary>
        /// Services are released before the device they came from. Each step is guarded separately,
        /// so both run even if the first fails.
        /// </summary>
        protected override void OnDispose()
        {
            base.OnDispose();

            var disposalHelper = new TryCatchDisposalHelper();

            var bluetoothAddress = string.Empty;
            try
            {
                bluetoothAddress = this.BluetoothAddressString;
            }
            catch
            { }

            disposalHelper.CatchAll(() => { this.ClearAndReleaseServices(disposalHelper); }, 
                this.LogPrefix + " Failed to release collection of services!");

            disposalHelper.CatchAll(() => { this.ReleaseLEDevice(); }, 
                this.LogPrefix + " Failed to dispose of ble device! ("
                + bluetoothAddress + ")");

            // Exceptions collected from both steps are thrown only after all cleanup has been
            // attempted.
            disposalHelper.RethrowAll();
        }
    }
}
