using Zennorio.Bluetooth.Reflection;

namespace Zennorio.Bluetooth
{
  partial class ReliableBleConnectionManager
  {
    /// <summary>Determines if a ble service record's UUID matches the one in <see cref="config"/>.</summary>
    /// <param name="srv">A ble service record.</param>
    /// <returns>True if <paramref name="srv"/>'s UUID matches the one in <see cref="config"/>; otherwise false.</returns>
    bool IsSameServiceGuid(IBleService srv) => srv.Uuid == config.NotifyCharacteristicService;

    /// <summary>Determines if a ble characteristic record's UUID matches the one in <see cref="config"/>.</summary>
    /// <param name="chr">A ble characteristic record.</param>
    /// <returns>True if <paramref name="chr"/>'s UUID matches the one in <see cref="config"/>; otherwise false.</returns>
    bool IsSameCharacteristicGuid(IBleCharacteristic chr) => chr.Uuid == config.NotifyCharacteristic;
  }
}
