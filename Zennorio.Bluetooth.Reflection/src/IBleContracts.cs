using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Zennorio.Bluetooth.Reflection
{
    /// <summary>A value read from, written to or notified by a characteristic.</summary>
    public interface IBleValue
    {
        int Length { get; }
        byte[] ToArray();
        int CopyTo(byte[] dstArray, int dstOffset, int maxCount, int srcOffset);
        string ToHexString(string separator = " ");
        string ToAsciiString();
        string ToUtf8String();
    }

    /// <summary>A Bluetooth device, low-energy or classic.</summary>
    public interface IBluetoothDevice
    {
        string DeviceInfoId { get; }
        string DeviceName { get; }
        bool IsPaired { get; }
        bool IsConnected { get; }
        void WaitUntilConnected(TimeSpan timeout, out bool isConnected);
        string BluetoothAddressString { get; }
        ulong? BluetoothAddressUInt64 { get; }
    }

    /// <summary>A low-energy device and its GATT services.</summary>
    public interface IBleDevice : IBluetoothDevice, IDisposable
    {
        Task ConnectAsync();
        Task GetAllServicesAsync();
        Task GetSingleServiceOnlyAsync(Guid uuid);
        ReadOnlyCollection<IBleService> Services { get; }
    }

    /// <summary>A GATT service and its characteristics.</summary>
    public interface IBleService
    {
        IBleDevice Device { get; }
        Guid Uuid { get; }
        ReadOnlyCollection<IBleCharacteristic> Characteristics { get; }
        Task GetAllCharacteristicsAsync();
        Task GetSingleCharacteristicOnlyAsync(Guid uuid);
    }

    /// <summary>A GATT characteristic: read, write and notifications.</summary>
    public interface IBleCharacteristic
    {
        IBleService Service { get; }
        Guid Uuid { get; }
        string GetDebugProperties();
        bool CanRead { get; }
        bool CanWriteWithResponse { get; }
        bool CanWriteWithoutResponse { get; }
        bool CanNotify { get; }
        event Action<IBleCharacteristic, DateTimeOffset, IBleValue> Notify;
        bool IsSubscribedToNotify { get; }
        Task SubscribeToNotifyAsync();
        Task UnsubscribeFromNotifyAsync();
        Task<IBleValue> ReadAsync();
        Task WriteAsync(IBleValue value, bool withResponse);
    }

    /// <summary>A device seen advertising during a search.</summary>
    public interface IBleSearchResultItem
    {
        string BluetoothAddress { get; }
        string LastNameSeen { get; }
        bool IsVisible { get; }
    }

    /// <summary>Receives the devices that the scanner sees.</summary>
    public interface IBleScannerListener
    {
        bool IsRelevantDevice(IBleSearchResultItem device);
        void OnDeviceAdded(IBleSearchResultItem device);
        void OnDeviceRemoved(IBleSearchResultItem device);
        void OnBluetoothRadioChanged(bool hasRadio);
    }

    /// <summary>The one advertisement scanner, shared by its listeners.</summary>
    public interface IBleScannerSingleton
    {
        void AddListener(IBleScannerListener listener);
        void RemoveListener(IBleScannerListener listener);
        bool IsScanning { get; }
    }

    /// <summary>The devices found by a search, for a list shown to the user.</summary>
    public interface IBleSearchResults : IDisposable
    {
        IBleSearchResultItem[] GetSnapshot();
        void StartSearch();
        void StopSearch();
        event Action SearchStopped;
        Func<IBleSearchResultItem, bool> IsRelevantDevice { get; set; }
        event Action ContentChanged;
        TimeSpan ContentChangedInterval { get; set; }
    }

    /// <summary>A Bluetooth radio of this machine.</summary>
    public interface IBluetoothRadio
    {
        string Name { get; }
        bool? IsOn { get; }
        Task SetIsOnAsync(bool isOn);
    }
}
