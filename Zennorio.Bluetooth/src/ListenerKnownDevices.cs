/*
 * Tracks Bluetooth LE devices seen in advertisements for one scanner listener, keyed by their
 * 64-bit address. It turns advertisements, periodic timeout ticks and the watcher stopping into
 * added and removed callbacks on the listener. The dictionary and stop flag are only touched under
 * one lock, while OnDeviceAdded and OnDeviceRemoved run after that lock is released. Once stopped,
 * later advertisements and ticks are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zennorio.Bluetooth
{
	/// <summary>Synchronized known devices of scanning manager watcher listener</summary>
	internal class ListenerKnownDevices
	{
		/// <summary>
		/// Set once by OnWatcherStopped and never cleared, so this instance cannot be restarted.
		/// </summary>
		private bool isStopped = false;
		private readonly object syncLock = new object();
		private readonly Dictionary<ulong, DeviceInfo> devices = new Dictionary<ulong, DeviceInfo>();

		internal ListenerKnownDevices(Reflection.IBleScannerListener listener)
		{
			Listener = listener ?? throw new ArgumentNullException(nameof(listener));
		}

		internal Reflection.IBleScannerListener Listener { get; }

		internal void OnReceived(in ZennorioBleDeviceWatcher.Advertisement advertisement)
		{
			bool isNewDevice;
			DeviceInfo device;

			lock (syncLock)
			{
				if (isStopped)
					return;

				if (!devices.TryGetValue(advertisement.AddressU64, out device))
				{
					device = new DeviceInfo(advertisement.AddressU64);
					device.SetLastNameSeen(advertisement.Name);
					devices.Add(advertisement.AddressU64, device);
					isNewDevice = true;
				}
				else
				{
					// The single | evaluates both sides, so the name is stored even when the
					// device was already added; a timed-out device coming back or a new name both
					// count as new.
					isNewDevice = !device.IsAdded | device.SetLastNameSeen(advertisement.Name);
				}

				device.SetLastSeenTime();
				device.IsAdded = true;
				// Relevance is checked on the updated name and time.
				bool isRelevant = Listener.IsRelevantDevice(device);
				if (isRelevant || Reflection.BluetoothSettings.LogAllAdvertisements)
					Reflection.BluetoothSettings.RaiseDebugLog($"BleAdv.Received {device.BluetoothAddress} {advertisement.Name} {advertisement.AdvertisementType} {advertisement.RawRssi}");
				if (!isRelevant)
					return;
			}

			// Raised outside the lock so listener code cannot block other advertisements or the
			// timer.
			if (isNewDevice)
				Listener.OnDeviceAdded(device);
		}

		internal void OnRemovedTimerTick(TimeSpan deviceRemovalTimeout)
		{
			List<DeviceInfo> removedDevices = new List<DeviceInfo>();

			lock (syncLock)
			{
				if (isStopped)
					return;

				DateTime now = DateTime.UtcNow;

				foreach (var deviceInfo in devices.Values)
				{
					if (!deviceInfo.IsAdded)
						continue;
					TimeSpan timeSpanSinceLastSeen = now - deviceInfo.LastSeenTime;
					// Example: with a 10 s timeout, a device last seen 12 s ago is marked not
					// added, but it is reported only if the listener finds it relevant.
					if (timeSpanSinceLastSeen < deviceRemovalTimeout)
						continue;

					deviceInfo.IsAdded = false;
					bool isRelevant = Listener.IsRelevantDevice(deviceInfo);
					if (!isRelevant)
						continue;
					removedDevices.Add(deviceInfo);
				}
			}

			foreach (var device in removedDevices)
			{
				Listener.OnDeviceRemoved(device);
			}
		}

		internal void OnWatcherStopped()
		{
			DeviceInfo[] added = Array.Empty<DeviceInfo>();

			lock (syncLock)
			{
				if (isStopped)
					return;

				isStopped = true;
				// Snapshot taken under the lock; removal callbacks run after it is released.
				added = devices.Values.Where(info => info.IsAdded).ToArray();
			}

			foreach (var device in added)
			{
				Listener.OnDeviceRemoved(device);
			}
		}

		internal class DeviceInfo : Reflection.IBleSearchResultItem
		{
			private string _lastNameSeen;

			internal DeviceInfo(ulong address64)
			{
				BluetoothAddressU64 = address64;
			}

			public ulong BluetoothAddressU64 { get; }
			public string BluetoothAddress => Bluetooth.BluetoothAddress.ToString(BluetoothAddressU64);

			public string LastNameSeen => BtUtils.Get(ref _lastNameSeen);
			internal bool SetLastNameSeen(string newValue)
			{
				// A null or empty name never overwrites a known one and reports no change.
				if (string.IsNullOrEmpty(newValue))
					return false;
				var oldValue = BtUtils.Set(ref _lastNameSeen, newValue);
				if (string.Equals(oldValue, newValue, StringComparison.Ordinal))
					return false;
				NameChanged?.Invoke(this);
				return true;
			}
			internal event Action<DeviceInfo> NameChanged;

			bool Bluetooth.Reflection.IBleSearchResultItem.IsVisible => IsAdded;

			public bool IsAdded { get; internal set; }
			public DateTime LastSeenTime { get; private set; }
			internal void SetLastSeenTime() => LastSeenTime = DateTime.UtcNow;
		}
	}
}
