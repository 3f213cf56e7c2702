/*
 * Contract for a disposable classic Bluetooth device that is initialized, then paired
 * automatically or with a PIN, and unpaired.
 */
using System;
using System.Threading.Tasks;

namespace Zennorio.Bluetooth.Reflection
{
    public interface IBtClassicDevice : IBluetoothDevice, IDisposable
    {
        string AltName { get; }
        Task InitializeAsync();
        Task PairAsync_Auto();
        Task PairAsync_WithPin(string pin);
        Task UnpairAsync();
    }
}
