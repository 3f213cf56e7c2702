/*
 * Contract for a disposable BLE connection manager controlled by Start and Stop. It exposes
 * status, reachability and last-device details. It raises events for debug and error logs, status
 * changes, timestamped value notifications and last-device changes.
 */
using System;

namespace Zennorio.Bluetooth.Reflection
{
    public interface IReliableBleConnectionManager : IDisposable
    {
        BtManagerStatus Status { get; }
        bool IsReachable { get; }
        (string DeviceId, string DeviceName) LastDeviceInfo { get; }

        void Start();
        void Stop();

        event Action<string, Exception, string, string, int> DebugLog;
        event Action<string, Exception, string, string, int> ErrorLog;
        event Action<BtManagerStatus> StatusChanged;
        event Action<DateTimeOffset, IBleValue> Notify;
        event Action LastDeviceInfoChanged;
    }
}
