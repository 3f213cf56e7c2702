/*
 * Base for a Windows Bluetooth device built around a DeviceInformation object, exposing name,
 * pairing state, connection state and address with property change notifications. UpdateDeviceInfo
 * applies watcher updates to the DeviceInformation under devInfoUpdateLock, then re-reads name and
 * pairing from it and raises change events outside the lock. Connection state lives in a
 * ManualResetEventSlim, so callers can block in WaitUntilConnected until a derived class sets
 * IsConnected. Address lookups fall back between a string device property and a numeric value a
 * derived class may supply, and debug helpers flatten the device properties into key/value text.
 */
using Zennorio.Bluetooth.Reflection;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using Windows.Devices.Enumeration;

namespace Zennorio.Bluetooth
{
    public abstract class BluetoothDeviceBase : DisposableBase.PropertyChangedBase, IBluetoothDevice
    {
        #region Fields

        /// <summary>
        /// Protected so derived classes read DeviceInfo under the same lock that UpdateDeviceInfo
        /// holds while mutating it.
        /// </summary>
        protected readonly object devInfoUpdateLock = new object();

        /// <summary>
        /// Serves both as the connection state (set means connected) and as the signal
        /// WaitUntilConnected blocks on.
        /// </summary>
        private readonly ManualResetEventSlim isConnectedWaitHandle = new ManualResetEventSlim(false);

        /// <summary>
        /// Cached so each update does not allocate new event arguments.
        /// </summary>
        private static readonly PropertyChangedEventArgs DeviceInfoChangedArgs =
            new PropertyChangedEventArgs("DeviceInfo");

        #endregion

        #region ctor

        /// <summary>
        /// Initial name and pairing come from the given DeviceInformation; a null or empty name
        /// leaves DeviceName null. The event starts unset, so IsConnected = false raises no change.
        /// </summary>
        protected BluetoothDeviceBase(DeviceInformation deviceInformation)
        {
            DeviceInfo = deviceInformation ?? throw new ArgumentNullException(nameof(deviceInformation));
            SetDeviceName(null);
            UpdateIsPaired(null);
            IsConnected = false;
        }

        #endregion

        protected DeviceInformation DeviceInfo { get; }

        public string DeviceInfoId
        {
            get
            {
                lock (devInfoUpdateLock)
                {
                    return DeviceInfo.Id;
                }
            }
        }

        internal static object TryGetDeviceProperty(DeviceInformation devInfo, string key)
        {
            // Returns null when devInfo, its Properties or the key is missing, instead of
            // throwing.
            return devInfo?.Properties?.TryGetValue(key, out object value) == true ? value : null;
        }

        protected object TryGetDeviceProperty(string key)
        {
            lock (devInfoUpdateLock)
            {
                return TryGetDeviceProperty(DeviceInfo, key);
            }
        }

        /// <summary>
        /// The update is applied and recorded under the lock. SetDeviceName and UpdateIsPaired take
        /// the lock again themselves, and all events are raised after it is released, so handlers
        /// can read properties without contention.
        /// </summary>
        internal void UpdateDeviceInfo(DeviceInformationUpdate update)
        {
            lock (devInfoUpdateLock)
            {
                DeviceInfo.Update(update);
                LastDeviceInfoUpdate = update;
            }

            SetDeviceName();
            UpdateIsPaired();
            RaisePropertyChanged(DeviceInfoChangedArgs);
        }

        /// <summary>
        /// Kept only so GetDebugProperties(false) can show the raw properties of the latest update.
        /// </summary>
        private DeviceInformationUpdate LastDeviceInfoUpdate { get; set; }

        #region DeviceName

        public string DeviceName
        {
            get
            {
                return BtUtils.Get(ref _deviceName);
            }

            private set
            {
                TryChangeName(value);
            }
        }

        private string _deviceName;

        /// <summary>
        /// Null or empty names are ignored, so a device whose name disappears keeps its last known
        /// name. Returns true only when the stored value changes; the comparison is ordinal, so
        /// "Sensor" to "sensor" counts as a change.
        /// </summary>
        private bool TryChangeName(string newValue)
        {
            if (string.IsNullOrEmpty(newValue))
            {
                return false;
            }

            string oldValue = BtUtils.Set(ref _deviceName, newValue);
            if (!string.Equals(newValue, oldValue, StringComparison.Ordinal))
            {
                RaisePropertyChanged(nameof(DeviceName));
                return true;
            }

            return false;
        }


        /// <summary>
        /// A null argument means the name is re-read from DeviceInfo.Name under the lock.
        /// </summary>
        internal bool SetDeviceName(string newName = null)
        {
            if (newName == null)
            {
                lock (devInfoUpdateLock)
                {
                    newName = DeviceInfo.Name;
                }
            }

            return TryChangeName(newName);
        }

        #endregion

        #region IsPaired

        public bool IsPaired
        {
            get
            {
                return BtUtils.Get(ref _isPaired);
            }

            private set
            {
                // Stored in an int field through BtUtils; PropertyChanged is raised only when the
                // value actually changes.
                var oldValue = BtUtils.Set(ref _isPaired, value);
                if (value != oldValue)
                {
                    RaisePropertyChanged(nameof(IsPaired));
                }
            }
        }

        private int _isPaired;

        /// <summary>
        /// A null argument means the value is read from DeviceInfo.Pairing.IsPaired under the lock.
        /// </summary>
        protected void UpdateIsPaired(bool? newValue = null)
        {
            if (newValue == null)
            {
                lock (devInfoUpdateLock)
                {
                    newValue = DeviceInfo.Pairing.IsPaired;
                }
            }

            IsPaired = newValue.Value;
        }

        #endregion

        #region IsConnected

        public bool IsConnected
        {
            get
            {
                // A disposed device reports false even if the event is still set.
                return (IsDisposed == false) && isConnectedWaitHandle.IsSet;
            }

            protected set
            {
                // Compared against the raw event state, so PropertyChanged is raised only on a
                // real transition.
                if (isConnectedWaitHandle.IsSet != value)
                {
                    SetIsConnected_NoChecks(value);
                    RaisePropertyChanged(nameof(IsConnected));
                }
            }
        }

        /// <summary>
        /// Changes the state without raising PropertyChanged; setting it releases every thread
        /// blocked in WaitUntilConnected.
        /// </summary>
        protected void SetIsConnected_NoChecks(bool newValue)
        {
            if (newValue)
            {
                isConnectedWaitHandle.Set();
            }
            else
            {
                isConnectedWaitHandle.Reset();
            }
        }

        /// <summary>
        /// Returns at once with true if already connected, or false once the timeout passes without
        /// a connection.
        /// </summary>
        public void WaitUntilConnected(TimeSpan timeout, out bool isConnected)
        {
            ThrowIfDisposed();
            isConnected = isConnectedWaitHandle.Wait(timeout);
        }

        #endregion

        /// <summary>
        /// The string property is preferred; a numeric address is formatted only when the string is
        /// missing or empty, and null results when neither source has a value.
        /// </summary>
        public string BluetoothAddressString
        {
            get
            {
                string addr = GetRawBluetoothAddress_String();
                if (string.IsNullOrEmpty(addr) == false)
                {
                    return addr;
                }

                ulong? rawAddress = GetRawBluetoothAddress_UInt64();
                if (rawAddress.HasValue)
                {
                    return BluetoothAddress.ToString(rawAddress.Value);
                }

                return null;
            }
        }

        public ulong? BluetoothAddressUInt64
        {
            get
            {
                // don't use the string representation, because GetRawBluetoothAddress_String often returns an empty string, while GetRawBluetoothAddress_UInt64 works
                ulong? intVal = GetRawBluetoothAddress_UInt64();
                if (intVal.HasValue)
                {
                    return intVal.Value;
                }

                // Reached only when no numeric address is available; the string form is then
                // parsed.
                string addr = GetRawBluetoothAddress_String();
                if (string.IsNullOrEmpty(addr) == false)
                {
                    return BluetoothAddress.ToUInt64(addr);
                }

                return null;
            }
        }

        /// <summary>
        /// Empty strings are turned into null, so callers only have to test for one case.
        /// </summary>
        protected virtual string GetRawBluetoothAddress_String()
        {
            string addr = TryGetDeviceProperty(RequestedProperties.DeviceAddress)?.ToString();
            if (string.IsNullOrEmpty(addr) == false)
            {
                return addr;
            }

            return null;
        }

        /// <summary>
        /// The base class has no numeric source; derived classes that have one override this.
        /// </summary>
        public virtual ulong? GetRawBluetoothAddress_UInt64()
        {
            return null;
        }

        /// <summary>
        /// Only non-empty parts are joined, so a device with just a name and a connection gives
        /// "name connected" without doubled separators.
        /// </summary>
        public override string ToString()
        {
            const string separator = " ";
            string btAddr = BluetoothAddressString;
            string name = DeviceName;

            string conn = IsConnected ? "connected" : null;
            string paired = IsPaired ? "paired" : null;

            var filled = new[]{ btAddr, name, conn, paired };
            return string.Join(separator, filled.Where(str => string.IsNullOrEmpty(str) == false));
        }

        #region Debug helpers

        /// <summary>
        /// Compares devices by DeviceInformation.Id with ordinal rules; two null devices or null
        /// ids count as equal.
        /// </summary>
        public class IdEqualityComparer : IEqualityComparer<BluetoothDeviceBase>
        {
            internal static readonly StringComparer Comparer = StringComparer.Ordinal;

            /// <summary>
            /// Default instance
            /// </summary>
            internal static readonly IdEqualityComparer Default = new IdEqualityComparer();

            #region IEqualityComparer implementation

            public bool Equals(BluetoothDeviceBase device1, BluetoothDeviceBase device2)
            {
                string id1 = device1?.DeviceInfo?.Id;
                string id2 = device2?.DeviceInfo?.Id;
                return Comparer.Equals(id1, id2);
            }

            public int GetHashCode(BluetoothDeviceBase device) => Comparer.GetHashCode(device?.DeviceInfo?.Id);

            #endregion
        }

        /// <summary>
        /// ShortenDevicePropertyKey removes these in order, so the longer prefix must come first:
        /// otherwise "System.Devices.Aep.Bluetooth.Le.X" would shorten to "Bluetooth.Le.X" instead
        /// of "X".
        /// </summary>
        private static readonly string[] DebugPropertyKeysToRemove =
        {
            "System.Devices.Aep.Bluetooth.Le.",
            "System.Devices.Aep.",
        };

        /// <summary>
        /// Matched exactly against the full key, because filtering runs before keys are shortened.
        /// </summary>
        private static readonly HashSet<string> DebugPropertyKeysToIgnore =
            new HashSet<string>(new string[]
            {
                "System.Devices.Icon",
                "System.Devices.GlyphIcon",
            }, StringComparer.Ordinal);

        /// <summary>
        /// Loops until one copy of the properties succeeds. Values are formatted with the invariant
        /// culture, and an empty array is returned when there are no properties, including when no
        /// update has arrived yet for fromDeviceInfo false.
        /// </summary>
        public KeyValuePair<string, string>[] GetDebugProperties(bool fromDeviceInfo = true)
        {
            while (true)
            {
                try
                {
                    lock (devInfoUpdateLock)
                    {
                        IReadOnlyDictionary<string, object> props = fromDeviceInfo ? DeviceInfo?.Properties : LastDeviceInfoUpdate?.Properties;
                        KeyValuePair<string, string>[] res = props?.Select(pair => new KeyValuePair<string, string>(pair.Key, string.Format(CultureInfo.InvariantCulture, "{0}", ToString(pair.Value)))).ToArray();
                        return res ?? Array.Empty<KeyValuePair<string, string>>();
                    }
                }
                catch (InvalidOperationException)
                {
                    ; // try again - Unfortunately aep.Properties.ToArray(); and lee.Properties.ToArray(); throw InvalidOperationException if the device changes while iterating (happens at least when the devices is disconnecting and changing state to "NotCommunicating").
                }
            }
        }

        private static object ToString(object obj)
        {
            // String arrays become "{a; b}"; every other value is passed through for the caller's
            // formatting.
            return (obj is string[] strs) ? ("{" + string.Join("; ", strs) + "}") : obj;
        }

        /// <summary>
        /// Produces entries like "Key==Value" joined by "|", using shortened keys and skipping the
        /// ignored icon keys.
        /// </summary>
        public string VerticalBarSeparatedProperties => string.Join("|", GetDebugProperties(true).Where(FilterDevicePropertyKey).Select(ShortenDevicePropertyKey).Select(pair => pair.Key + "==" + pair.Value));
        public string VerticalBarSeparatedProperties_FromLastDeviceInfoUpdate => string.Join("|", GetDebugProperties(false).Where(FilterDevicePropertyKey).Select(ShortenDevicePropertyKey).Select(pair => pair.Key + "==" + pair.Value));

        private static KeyValuePair<string, string> ShortenDevicePropertyKey(KeyValuePair<string, string> pair)
        {
            string key = pair.Key;
            string value = pair.Value;

            foreach (var rem in DebugPropertyKeysToRemove)
            {
                key = key.Replace(rem, string.Empty);
            }

            return new KeyValuePair<string, string>(key, value);
        }

        private static bool FilterDevicePropertyKey(KeyValuePair<string, string> pair)
        {
            return DebugPropertyKeysToIgnore.Contains(pair.Key) == false;
        }

        #endregion
    }
}
