/*
 * Contract for a classic Bluetooth search: Start takes a predicate that picks the target device,
 * DeviceFound exposes the match, and an event reports search-state changes.
 */
using System;

namespace Zennorio.Bluetooth.Reflection
{
    public interface ISimpleBtClassicSearch
    {
        bool IsSearching { get; }
        IBtClassicDevice DeviceFound { get; }
        void Start(Func<IBtClassicDevice, bool> isTargetDevice);
        void Stop();
        event Action SearchStatusChanged;
    }
}
