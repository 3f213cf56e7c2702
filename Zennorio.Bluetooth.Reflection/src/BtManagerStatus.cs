namespace Zennorio.Bluetooth.Reflection
{
    /// <summary>
    /// The state of a connection manager, from stopped to connected.
    /// </summary>
    public enum BtManagerStatus
    {
        None = 0,
        TryingToStart,
        DeviceSearching,
        Reconnecting,
        Connected,
    }
}
