// Stand-in for Windows.Devices.Enumeration: device information, pairing and the watcher that
// reports the simulated classic devices.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.Simulation;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind
    {
        Unknown,
        DeviceInterface,
        DeviceContainer,
        Device,
        DeviceInterfaceClass,
        AssociationEndpoint,
        AssociationEndpointContainer,
        AssociationEndpointService,
        DevicePanel,
    }

    public enum DeviceWatcherStatus
    {
        Created,
        Started,
        EnumerationCompleted,
        Stopping,
        Stopped,
        Aborted,
    }

    [Flags]
    public enum DevicePairingKinds : uint
    {
        None = 0,
        ConfirmOnly = 1,
        DisplayPin = 2,
        ProvidePin = 4,
        ConfirmPinMatch = 8,
    }

    public enum DeviceAccessStatus
    {
        Unspecified,
        Allowed,
        DeniedByUser,
        DeniedBySystem,
    }

    public enum DevicePairingResultStatus
    {
        Paired,
        NotReadyToPair,
        NotPaired,
        AlreadyPaired,
        AuthenticationFailure = 9,
        PairingCanceled = 14,
        RequiredHandlerNotRegistered = 16,
        Failed = 19,
    }

    public enum DeviceUnpairingResultStatus
    {
        Unpaired,
        AlreadyUnpaired,
        OperationAlreadyInProgress,
        AccessDenied,
        Failed,
    }

    public sealed class DeviceInformation
    {
        private const string AddressKey = "System.Devices.Aep.DeviceAddress", IsPairedKey = "System.Devices.Aep.IsPaired";
        private readonly Dictionary<string, object> properties;

        internal DeviceInformation(string id, string name, Dictionary<string, object> properties, SimulatedClassicDevice classicDevice)
        {
            Id = id;
            Name = name;
            this.properties = properties;
            Pairing = new DeviceInformationPairing(classicDevice);
        }

        internal static DeviceInformation From(SimulatedClassicDevice device) =>
            new DeviceInformation(device.Id, device.Name, new Dictionary<string, object>(), device);

        public string Id { get; }

        public string Name { get; }

        public IReadOnlyDictionary<string, object> Properties
        {
            get
            {
                lock (properties)
                    return new Dictionary<string, object>(properties);
            }
        }

        public DeviceInformationPairing Pairing { get; }

        public void Update(DeviceInformationUpdate updateInfo)
        {
            lock (properties)
            {
                foreach (KeyValuePair<string, object> property in updateInfo.Properties)
                    properties[property.Key] = property.Value;
            }
        }

        /// <summary>
        /// All three arguments are ignored in this stub, whose watcher reports every simulated
        /// classic device; on Windows, the AQS filter and the kind pick the devices, and the listed
        /// properties are fetched.
        /// </summary>
        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind) => new DeviceWatcher();

        internal static DeviceInformationUpdate UpdateOf(SimulatedClassicDevice device) =>
            new DeviceInformationUpdate(device.Id, new Dictionary<string, object>
            {
                [AddressKey] = SimulatedBluetooth.AddressToString(device.Address),
                [IsPairedKey] = device.IsPaired,
            });
    }

    public sealed class DeviceInformationUpdate
    {
        internal DeviceInformationUpdate(string id, IReadOnlyDictionary<string, object> properties)
        {
            Id = id;
            Properties = properties;
        }

        public string Id { get; }

        public IReadOnlyDictionary<string, object> Properties { get; }
    }

    public sealed class DeviceInformationPairing
    {
        private readonly SimulatedClassicDevice device;

        internal DeviceInformationPairing(SimulatedClassicDevice device)
        {
            this.device = device;
            Custom = new DeviceInformationCustomPairing(device);
        }

        /// <summary>
        /// Only a classic device has pairing in this stub: every low-energy device is given a null
        /// device, so IsPaired stays false and PairAsync returns NotReadyToPair, while on Windows
        /// low-energy devices can pair too.
        /// </summary>
        public bool IsPaired => device?.IsPaired ?? false;

        public DeviceInformationCustomPairing Custom { get; }

        public IAsyncOperation<DeviceUnpairingResult> UnpairAsync() =>
            AsyncOperation<DeviceUnpairingResult>.Run(() =>
            {
                if (device == null || !device.IsPaired)
                    return new DeviceUnpairingResult(DeviceUnpairingResultStatus.AlreadyUnpaired);
                device.IsPaired = false;
                return new DeviceUnpairingResult(DeviceUnpairingResultStatus.Unpaired);
            });
    }

    public sealed class DeviceInformationCustomPairing
    {
        private readonly SimulatedClassicDevice device;

        internal DeviceInformationCustomPairing(SimulatedClassicDevice device) => this.device = device;

        public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> PairingRequested;

        /// <summary>
        /// Asks the handler to accept the device's pairing kind; pairs when it accepts, with the
        /// device's PIN where one is needed.
        /// </summary>
        public IAsyncOperation<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported) =>
            AsyncOperation<DevicePairingResult>.Run(() =>
            {
                if (device == null || !SimulatedBluetooth.IsRadioOn)
                    return new DevicePairingResult(DevicePairingResultStatus.NotReadyToPair);
                if (device.IsPaired)
                    return new DevicePairingResult(DevicePairingResultStatus.AlreadyPaired);
                if ((pairingKindsSupported & device.PairingKind) == 0 || PairingRequested == null)
                    return new DevicePairingResult(DevicePairingResultStatus.RequiredHandlerNotRegistered);

                var request = new DevicePairingRequestedEventArgs(device.PairingKind);
                // The handler runs synchronously here and must call Accept before it returns;
                // these args offer no GetDeferral, which on Windows lets a handler accept later,
                // and they offer no DeviceInformation either.
                PairingRequested.Invoke(this, request);
                if (!request.IsAccepted)
                    return new DevicePairingResult(DevicePairingResultStatus.PairingCanceled);
                if (device.PairingKind == DevicePairingKinds.ProvidePin && request.Pin != device.Pin)
                    return new DevicePairingResult(DevicePairingResultStatus.AuthenticationFailure);
                device.IsPaired = true;
                return new DevicePairingResult(DevicePairingResultStatus.Paired);
            });
    }

    public sealed class DevicePairingRequestedEventArgs
    {
        internal DevicePairingRequestedEventArgs(DevicePairingKinds pairingKind) => PairingKind = pairingKind;

        public DevicePairingKinds PairingKind { get; }

        internal bool IsAccepted { get; private set; }

        internal string Pin { get; private set; }

        public void Accept() => IsAccepted = true;

        public void Accept(string pin)
        {
            IsAccepted = true;
            Pin = pin;
        }
    }

    public sealed class DevicePairingResult
    {
        internal DevicePairingResult(DevicePairingResultStatus status) => Status = status;

        public DevicePairingResultStatus Status { get; }
    }

    public sealed class DeviceUnpairingResult
    {
        internal DeviceUnpairingResult(DeviceUnpairingResultStatus status) => Status = status;

        public DeviceUnpairingResultStatus Status { get; }
    }

    /// <summary>
    /// Reports each simulated classic device in range (Added, then Updated with its address and
    /// pairing state), then, once the inquiry time is over, EnumerationCompleted; Removed when a
    /// device goes out of range while it runs; Stopped follows Stop. Events come on the thread pool.
    /// </summary>
    public sealed class DeviceWatcher
    {
        /// <summary>How long an inquiry goes on after the devices in range have answered, as on a real radio.</summary>
        private static readonly TimeSpan InquiryTime = TimeSpan.FromSeconds(2);
        private readonly object eventLock = new object();
        private Task running = Task.CompletedTask;

        public DeviceWatcherStatus Status { get; private set; } = DeviceWatcherStatus.Created;

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;
        public event TypedEventHandler<DeviceWatcher, object> Stopped;

        public void Start()
        {
            lock (eventLock)
            {
                if (Status == DeviceWatcherStatus.Started || Status == DeviceWatcherStatus.EnumerationCompleted || Status == DeviceWatcherStatus.Stopping)
                    throw new InvalidOperationException("The watcher is already started.");
                Status = DeviceWatcherStatus.Started;
                lock (SimulatedBluetooth.Sync)
                    SimulatedBluetooth.RunningDeviceWatchers.Add(this);
                running = running.ContinueWith(_ => Enumerate());
            }
        }

        private void Enumerate()
        {
            foreach (SimulatedClassicDevice device in SimulatedBluetooth.Snapshot(SimulatedBluetooth.ClassicDevices))
            {
                if (Status != DeviceWatcherStatus.Started || !SimulatedBluetooth.IsRadioOn)
                    break;
                if (!device.IsInRange)
                    continue;
                // Added comes with empty properties in this stub, and the address and pairing
                // state follow only in Updated; on Windows, Added already carries the requested
                // properties.
                Added?.Invoke(this, DeviceInformation.From(device));
                Updated?.Invoke(this, DeviceInformation.UpdateOf(device));
            }
            lock (eventLock)
            {
                // Stop ends the inquiry early.
                if (Status == DeviceWatcherStatus.Started)
                    Monitor.Wait(eventLock, InquiryTime);
                if (Status != DeviceWatcherStatus.Started)
                    return;
                Status = DeviceWatcherStatus.EnumerationCompleted;
            }
            EnumerationCompleted?.Invoke(this, null);
        }

        internal void OnRemoved(SimulatedClassicDevice device)
        {
            if (Status == DeviceWatcherStatus.Started || Status == DeviceWatcherStatus.EnumerationCompleted)
                SimulatedBluetooth.Raise(() => Removed?.Invoke(this, new DeviceInformationUpdate(device.Id, new Dictionary<string, object>())));
        }

        public void Stop()
        {
            lock (eventLock)
            {
                if (Status != DeviceWatcherStatus.Started && Status != DeviceWatcherStatus.EnumerationCompleted)
                    throw new InvalidOperationException("The watcher is not started.");
                Status = DeviceWatcherStatus.Stopping;
                Monitor.PulseAll(eventLock);
                running = running.ContinueWith(_ =>
                {
                    lock (SimulatedBluetooth.Sync)
                        SimulatedBluetooth.RunningDeviceWatchers.Remove(this);
                    Status = DeviceWatcherStatus.Stopped;
                    Stopped?.Invoke(this, null);
                });
            }
        }
    }
}
