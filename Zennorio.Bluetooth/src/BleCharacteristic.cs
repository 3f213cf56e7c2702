/*
 * Wraps one Windows GATT characteristic as an IBleCharacteristic, exposing its property flags and
 * offering read, write and notification subscription. Each operation first checks the owning
 * device, reached through the parent service, for disposal and connection. It then calls the
 * Windows API and turns exceptions and non-success statuses into BluetoothException carrying the
 * device's log prefix. Subscribing writes the client configuration descriptor and attaches
 * OnValueChanged, which forwards device values to the Notify event, while an int flag tracks the
 * subscription state.
 */
using System;
using System.Threading.Tasks;
using Zennorio.Bluetooth.Reflection;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Zennorio.Bluetooth
{
    public class BleCharacteristic : IBleCharacteristic
    {
        /// <summary>
        /// Underlying Windows characteristic; every property and operation here delegates to it.
        /// </summary>
        private readonly GattCharacteristic characteristic;
        /// <summary>
        /// Display name looked up once from the SIG assigned numbers; when it is null or empty,
        /// ToString falls back to the UUID.
        /// </summary>
        private readonly string sigName;
        /// <summary>
        /// The only category searched when resolving sigName.
        /// </summary>
        private static readonly string[] SigCategories = new string[] { "GATT Characteristic and Object" };
        /// <summary>
        /// Subscription flag stored as an int and accessed only through BtUtils Get, Set and
        /// TrySet.
        /// </summary>
        private int _isSubscribedToNotify;
        internal BleCharacteristic(BleService parentService, GattCharacteristic gattCharacteristic)
        {
            Service = parentService ?? throw new ArgumentNullException(nameof(parentService));
            characteristic = gattCharacteristic ?? throw new ArgumentNullException(nameof(gattCharacteristic));
            sigName = SigAssignedNumbers.FindName(SigCategories, characteristic.Uuid);
            BtUtils.Set(ref _isSubscribedToNotify, false);
        }
        /// <summary>
        /// Casts the parent service's device to the concrete BleDevice to reach IsDisposed,
        /// IsConnected and LogPrefix.
        /// </summary>
        private BleDevice Device => (BleDevice)Service.Device;
        private string LogPrefix => Device.LogPrefix;
        public IBleService Service { get; }
        public Guid Uuid => characteristic.Uuid;
        public string GetDebugProperties() => characteristic.CharacteristicProperties.ToString();
        public bool CanRead => characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Read);
        public bool CanWriteWithResponse => characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write);
        public bool CanWriteWithoutResponse => characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse);
        public bool CanNotify => characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify);
        public event Action<IBleCharacteristic, DateTimeOffset, IBleValue> Notify;
        public bool IsSubscribedToNotify => BtUtils.Get(ref _isSubscribedToNotify);
        private void ThrowIfDisposed()
        {
            if (Device.IsDisposed)
                throw new ObjectDisposedException($"{LogPrefix} Cannot access a disposed {nameof(BleCharacteristic)}.", (Exception)null);
        }
        public async Task SubscribeToNotifyAsync()
        {
            ThrowIfDisposed();
            if (!Device.IsConnected)
                throw new BluetoothException($"{LogPrefix} Device not connected!");
            // TrySet is asked to set the flag to true given false; when it returns false the
            // method returns without writing the descriptor, and any failure below resets the flag
            // to false.
            if (!BtUtils.TrySet(ref _isSubscribedToNotify, true, false))
                return;
            Exception newException;
            try
            {
                BluetoothSettings.RaiseDebugLog($"{LogPrefix} {nameof(GattCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync)} {nameof(GattClientCharacteristicConfigurationDescriptorValue.Notify)}");
                // The descriptor write goes through BtApiSemaphore, and the handler is attached
                // only after a Success status, so a failed subscribe leaves no handler behind.
                var status = await BtApiSemaphore.ExecuteAsync(async () => await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify));
                if (status == GattCommunicationStatus.Success)
                {
                    characteristic.ValueChanged += OnValueChanged;
                    return;
                }
                newException = new BluetoothException($"{LogPrefix} Failed to subscribe to notify events! (Status: {status})");
            }
            catch (Exception exception)
            {
                newException = new BluetoothException($"{LogPrefix} Failed to subscribe to notify events!", exception);
            }
            // Reached on a non-success status or an exception; the flag is cleared so a later call
            // can try again, then the wrapped exception is thrown.
            BtUtils.Set(ref _isSubscribedToNotify, false);
            throw newException;
        }
        public async Task UnsubscribeFromNotifyAsync()
        {
            try
            {
                // Subscribers and the ValueChanged handler are detached before the descriptor
                // write, so they are detached even if that write throws.
                Notify = null;
                characteristic.ValueChanged -= OnValueChanged;
                await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None);
            }
            finally
            {
                // Runs even when the descriptor write throws, so IsSubscribedToNotify reads false
                // after any unsubscribe attempt.
                BtUtils.Set(ref _isSubscribedToNotify, false);
            }
        }
        /// <summary>
        /// Runs for each value pushed by the device, wrapping the buffer in a BleValue passed with
        /// the event's timestamp. Exceptions from subscribers are caught here and routed to
        /// BluetoothSettings instead of reaching the event source.
        /// </summary>
        private void OnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs e)
        {
            try
            {
                if (Device.IsDisposed)
                    return;
                Notify?.Invoke(this, e.Timestamp, new BleValue(e.CharacteristicValue));
            }
            catch (Exception exception)
            {
                // An exception that BluetoothSettings classifies as a disposal error while the
                // device is disposed is only logged; anything else is reported as unhandled.
                if (BluetoothSettings.IsDisposedException(exception) && Device.IsDisposed)
                    BluetoothSettings.RaiseDebugLog($"{LogPrefix} {nameof(GattCharacteristic.ValueChanged)} event handler failed due to being disposed!");
                else
                    BluetoothSettings.RaiseUnhandledException(new BluetoothException($"{LogPrefix} Failed to raise {nameof(Notify)} event!", exception));
            }
        }
        public async Task<IBleValue> ReadAsync()
        {
            ThrowIfDisposed();
            if (!Device.IsConnected)
                throw new BluetoothException($"{LogPrefix} Device not connected!");
            GattReadResult result;
            try
            {
                BluetoothSettings.RaiseDebugLog($"{LogPrefix} {nameof(GattCharacteristic)}.{nameof(GattCharacteristic.ReadValueAsync)}");
                // Uncached makes the read go to the device instead of returning the system's
                // cached value.
                result = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
            }
            catch (Exception exception)
            {
                throw new BluetoothException($"{LogPrefix} Failed to read characteristic value!", exception);
            }
            if (result == null || result.Status != GattCommunicationStatus.Success)
            {
                // A protocol error with a code attached gets that code parsed into the message;
                // any other failure, including a null result, reports only the status.
                if (result != null && result.Status == GattCommunicationStatus.ProtocolError && result.ProtocolError.HasValue)
                    throw new BluetoothException($"{LogPrefix} Failed to read characteristic value! (Status: {result.Status}; ProtocolError: {ProtocolErrorParser.ParseProtocolError(result.ProtocolError)})");
                throw new BluetoothException($"{LogPrefix} Failed to read characteristic value! (Status: {result?.Status})");
            }
            return new BleValue(result.Value);
        }
        /// <summary>
        /// withResponse selects WriteWithResponse or WriteWithoutResponse; CanWriteWithResponse and
        /// CanWriteWithoutResponse are not checked here.
        /// </summary>
        public async Task WriteAsync(IBleValue value, bool withResponse)
        {
            // Arguments are checked before disposal and connection, so a null or empty value
            // throws ArgumentNullException or ArgumentException even on a disposed device.
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            if (value.Length == 0)
                throw new ArgumentException($"{LogPrefix} Must write at least one byte to characteristics!");
            ThrowIfDisposed();
            if (!Device.IsConnected)
                throw new BluetoothException($"{LogPrefix} Device not connected!");
            GattCommunicationStatus status;
            try
            {
                BluetoothSettings.RaiseDebugLog($"{LogPrefix} {nameof(GattCharacteristic)}.{nameof(GattCharacteristic.WriteValueAsync)}");
                // The value must be a BleValue, since its Buffer is read through a cast that sits
                // before the try block and is not wrapped.
                status = await characteristic.WriteValueAsync(((BleValue)value).Buffer, withResponse ? GattWriteOption.WriteWithResponse : GattWriteOption.WriteWithoutResponse);
            }
            catch (Exception exception)
            {
                throw new BluetoothException($"{LogPrefix} Failed to write characteristic value!", exception);
            }
            if (status != GattCommunicationStatus.Success)
                throw new BluetoothException($"{LogPrefix} Failed to write characteristic value! (Status: {status})");
        }
        internal void Release()
        {
            // Drops all Notify subscribers; the ValueChanged handler and the subscription flag are
            // left as they are.
            Notify = null;
        }
        /// <summary>
        /// For example, a characteristic whose UUID has no SIG name prints as its UUID string.
        /// </summary>
        public override string ToString() => string.IsNullOrEmpty(sigName) ? Uuid.ToString() : sigName;
    }
}
