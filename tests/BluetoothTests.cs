/*
 * Exercises Zennorio.Bluetooth against the simulated radio and devices. Each test starts from a
 * reset simulation holding two low-energy peripherals; only the one at Address serves the Heart
 * Rate service, with a notify-only measurement, a read-only location and a write-only control
 * point characteristic. The tests call the library (values, direct connections, searches, the
 * reliable connection manager, classic pairing and the radio) and change the simulation meanwhile,
 * by renaming, moving out of range, sending notifications or setting a read error, to see how the
 * library reacts. The simulation is static and shared, so the constructor and Dispose both reset
 * it. Its events arrive on thread-pool threads, which is why results are awaited with
 * TestUtils.WaitUntil and timeouts, and why lists filled from handlers are locked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Simulation;
using Windows.Devices.Enumeration;
using Xunit;
using Zennorio.Bluetooth;
using Zennorio.Bluetooth.Reflection;

namespace Zennorio.Tests
{
    /// <summary>Runs Zennorio.Bluetooth on the simulated devices of the WinRT stand-in (stubs/WinRT).</summary>
    public class BluetoothTests : IDisposable
    {
        /// <summary>
        /// Bluetooth SIG 16-bit identifiers expanded to full UUIDs: the Heart Rate service and its
        /// Measurement, Body Sensor Location and Control Point characteristics, the names the
        /// characteristic test expects from ToString.
        /// </summary>
        private static readonly Guid HeartRate = SigUuid(0x180D), Measurement = SigUuid(0x2A37), Location = SigUuid(0x2A38), ControlPoint = SigUuid(0x2A39);
        /// <summary>
        /// Printed most significant byte first in lower case, so the tests expect
        /// "a1:b2:c3:d4:e5:f6"; AddressToString starts with the byte shifted by 40 bits, here 0xA1.
        /// </summary>
        private const ulong Address = 0xA1B2C3D4E5F6;
        private readonly SimulatedPeripheral peripheral;
        private readonly SimulatedCharacteristic measurement, location, controlPoint;

        public BluetoothTests()
        {
            // The simulation is static, so devices, a switched-off radio or a removed radio left
            // by an earlier test would leak into this one; Reset clears them.
            SimulatedBluetooth.Reset();
            // A second peripheral in range, so searches and address lookups must pick the heart
            // sensor out from another device.
            SimulatedBluetooth.AddPeripheral(0x112233445566, "Other sensor");
            peripheral = SimulatedBluetooth.AddPeripheral(Address, "Heart sensor");
            SimulatedService service = peripheral.AddService(HeartRate);
            // Each characteristic gets a single property, so every forbidden operation fails: a
            // write to the read-only location and a subscription to it both get ProtocolError from
            // the stub.
            measurement = service.AddCharacteristic(Measurement, GattCharacteristicProperties.Notify);
            location = service.AddCharacteristic(Location, GattCharacteristicProperties.Read, new byte[] { 1 });
            controlPoint = service.AddCharacteristic(ControlPoint, GattCharacteristicProperties.Write);
        }

        public void Dispose() => SimulatedBluetooth.Reset();

        /// <summary>
        /// Fills the 16-bit id into the SIG base UUID, e.g. 0x180D gives
        /// "0000180d-0000-1000-8000-00805f9b34fb".
        /// </summary>
        private static Guid SigUuid(ushort id) => new Guid($"0000{id:x4}-0000-1000-8000-00805f9b34fb");

        [Fact]
        public void BleValueConvertsBytes()
        {
            // Takes three bytes from index 1, giving 72, 105, 33, which are "48 69 21" in hex and
            // "Hi!" in ASCII.
            BleValue value = BleValue.CopyFrom(new byte[] { 0, 72, 105, 33, 0 }, 1, 3);

            Assert.Equal(new byte[] { 72, 105, 33 }, value.ToArray());
            Assert.Equal("48 69 21", value.ToHexString());
            Assert.Equal("Hi!", value.ToAsciiString());
            // The two bytes are the UTF-8 encoding of é, so the conversion must decode multi-byte
            // sequences, not single bytes.
            Assert.Equal("\u00e9", BleValue.CopyFrom(new byte[] { 0xC3, 0xA9 }).ToUtf8String());
            var target = new byte[4];
            // The expected array shows the two bytes from value index 1 (105, 33) landing at
            // target index 1, with the count of copied bytes returned.
            Assert.Equal(2, value.CopyTo(target, 1, 2, 1));
            Assert.Equal(new byte[] { 0, 105, 33, 0 }, target);
            // With an index of 5, beyond both the three-byte value and the four-byte target,
            // nothing is copied and 0 comes back instead of an exception.
            Assert.Equal(0, value.CopyTo(target, 0, 2, 5));
            Assert.Equal(100, BleValue.CopyFrom(Enumerable.Repeat((byte)7, 100).ToArray(), 0, 100).Length);
            // An offset of 1 plus a count of 2 runs past a two-byte source, which is rejected with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => BleValue.CopyFrom(new byte[2], 1, 2));
        }

        [Fact]
        public async Task BleDeviceReadsWritesAndNotifies()
        {
            using (BleDevice device = await BleDevice.ConnectAsync(Address, "[test]"))
            {
                Assert.True(device.IsConnected);
                Assert.Equal("a1:b2:c3:d4:e5:f6", device.BluetoothAddressString);
                Assert.Equal("Heart sensor", device.DeviceName);
                await device.GetAllServicesAsync();
                // The peripheral serves one service, so exactly one is listed.
                IBleService service = device.Services.Single();
                Assert.Equal(HeartRate, service.Uuid);
                await service.GetAllCharacteristicsAsync();
                IBleCharacteristic[] characteristics = service.Characteristics.ToArray();
                // Known SIG characteristics are named by ToString, listed in the order the
                // constructor added them.
                Assert.Equal(new[] { "Heart Rate Measurement", "Body Sensor Location", "Heart Rate Control Point" }, characteristics.Select(c => c.ToString()));
                IBleCharacteristic notifying = characteristics[0], readable = characteristics[1], writable = characteristics[2];

                // The location characteristic was created with the value { 1 }.
                Assert.Equal(new byte[] { 1 }, (await readable.ReadAsync()).ToArray());
                await writable.WriteAsync(BleValue.CopyFrom(new byte[] { 9 }), withResponse: true);
                // The write reaches the simulated characteristic's Value, which the stub replaces
                // with a copy of the written bytes.
                Assert.Equal(new byte[] { 9 }, controlPoint.Value);

                var received = new List<byte>();
                // Records byte 1 of each notification, the byte the test varies; byte 0 is always
                // 0 here.
                Action<IBleCharacteristic, DateTimeOffset, IBleValue> onNotify = (c, time, value) => received.Add(value.ToArray()[1]);
                notifying.Notify += onNotify;
                await notifying.SubscribeToNotifyAsync();
                measurement.Notify(new byte[] { 0, 70 });
                // Notifications reach handlers on a thread-pool thread, so the test waits instead
                // of checking at once.
                Assert.True(TestUtils.WaitUntil(() => received.Count == 1));
                await notifying.UnsubscribeFromNotifyAsync();
                measurement.Notify(new byte[] { 0, 71 });
                notifying.Notify += onNotify;
                await notifying.SubscribeToNotifyAsync();
                measurement.Notify(new byte[] { 0, 72 });
                Assert.True(TestUtils.WaitUntil(() => received.Count == 2));
                // 71 was sent while unsubscribed and must not appear, so only 70 and 72 arrive.
                Assert.Equal(new byte[] { 70, 72 }, received);

                // 0x05 is the ATT error the library reports as InsufficientAuthentication, as the
                // next assertion checks.
                location.ReadProtocolError = 0x05;
                var error = await Assert.ThrowsAsync<BluetoothException>(() => readable.ReadAsync());
                Assert.Contains("InsufficientAuthentication", error.Message);
                // The location characteristic has no Write property, so the stub answers
                // ProtocolError and the library throws.
                await Assert.ThrowsAsync<BluetoothException>(() => readable.WriteAsync(BleValue.CopyFrom(new byte[] { 2 }), true));

                // Leaving range drops every connection to the peripheral; the library learns of it
                // asynchronously.
                peripheral.IsInRange = false;
                Assert.True(TestUtils.WaitUntil(() => !device.IsConnected));
            }
            // The peripheral is still out of range, so a new connection to its address fails.
            await Assert.ThrowsAsync<BluetoothException>(() => BleDevice.ConnectAsync(Address));
        }

        [Fact]
        public void SearchListsRelevantDevicesAndMarksGoneOnesNotVisible()
        {
            int changes = 0;
            bool stopped = false;
            // A short interval makes ContentChanged fire soon enough for the wait below.
            using (var search = new BleSearchResults { ContentChangedInterval = TimeSpan.FromMilliseconds(100) })
            {
                // Filters out "Other sensor", so the snapshot ends with exactly one item.
                search.IsRelevantDevice = device => device.LastNameSeen == "Heart sensor";
                search.ContentChanged += () => changes++;
                search.SearchStopped += () => stopped = true;
                search.StartSearch();

                Assert.True(TestUtils.WaitUntil(() => search.GetSnapshot().Any()));
                // The shared scanner runs while a search is active and has stopped once it ends.
                Assert.True(BleScannerSingleton.Instance.IsScanning);
                IBleSearchResultItem item = search.GetSnapshot().Single();
                Assert.Equal(("a1:b2:c3:d4:e5:f6", true), (item.BluetoothAddress, item.IsVisible));
                Assert.True(TestUtils.WaitUntil(() => changes > 0));

                peripheral.IsInRange = false;
                // Waits up to 40 s, far longer than elsewhere, for the item to be marked not
                // visible; it stays in the snapshot, as Single still finds it.
                Assert.True(TestUtils.WaitUntil(() => !search.GetSnapshot().Single().IsVisible, 40000));

                search.StopSearch();
                Assert.True(TestUtils.WaitUntil(() => stopped));
                Assert.False(BleScannerSingleton.Instance.IsScanning);
            }
        }

        [Fact]
        public async Task AdvertisementWatcherDisposedWhileRunningCompletesStoppedTask()
        {
            var watcher = new ZennorioBleDeviceWatcher();
            Assert.True(watcher.StartIfFirstCall());
            watcher.Dispose();
            // WhenAny returns the stopped task only if it finished within 10 s, so a watcher that
            // never completes it fails the test instead of hanging it.
            Assert.Same(watcher.StoppedTask, await Task.WhenAny(watcher.StoppedTask, Task.Delay(10000)));
        }

        /// <summary>
        /// Subscribes the manager to the Heart Rate service and, unless told otherwise, to the
        /// measurement characteristic; statuses and byte 1 of each value are recorded under locks,
        /// because the events come from other threads.
        /// </summary>
        private static ReliableBleConnectionManager NewManager(BleConnectionConfig config, List<BtManagerStatus> statuses, List<byte> values, Guid? characteristic = null)
        {
            config.LogPrefix = "[manager]";
            config.NotifyCharacteristicService = HeartRate;
            config.NotifyCharacteristic = characteristic ?? Measurement;
            ReliableBleConnectionManager manager = ReliableBleConnectionManager.From(config);
            manager.StatusChanged += status => { lock (statuses) statuses.Add(status); };
            manager.Notify += (time, value) => { lock (values) values.Add(value.ToArray()[1]); };
            return manager;
        }

        /// <summary>
        /// The manager may not be subscribed yet when a value is first sent, so the value is sent
        /// again on each check the wait makes, for up to 20 s, until it has arrived.
        /// </summary>
        private void NotifyUntilReceived(List<byte> values, byte value) =>
            Assert.True(TestUtils.WaitUntil(() =>
            {
                measurement.Notify(new byte[] { 0, value });
                lock (values) return values.Contains(value);
            }, 20000));

        [Fact]
        public void ManagerConnectsByAddressAndComesBack()
        {
            var statuses = new List<BtManagerStatus>();
            var values = new List<byte>();
            var infoAtStatus = new List<(BtManagerStatus, (string, string))>();
            int infoChanges = 0;
            // The address is given in upper case; LastDeviceInfo later reports it in lower case.
            using (ReliableBleConnectionManager manager = NewManager(new BleConnectionConfig
            {
                DeviceConnectOption = BleConnectionConfig.ConnectOption.DeviceAddress,
                DeviceAddress = "A1:B2:C3:D4:E5:F6",
                NoDataTimeout = TimeSpan.FromSeconds(2),
            }, statuses, values))
            {
                manager.LastDeviceInfoChanged += () => infoChanges++;
                // Captures LastDeviceInfo at each status change, so the final assertions can check
                // which device info goes with which status.
                manager.StatusChanged += status => { lock (infoAtStatus) infoAtStatus.Add((status, manager.LastDeviceInfo)); };
                manager.Start();
                Assert.True(TestUtils.WaitUntil(() => manager.IsReachable, 20000));
                Assert.True(infoChanges > 0);
                NotifyUntilReceived(values, 80);

                peripheral.Name = "Renamed sensor";
                // The stub passes a new name to open connections, and the manager's device info
                // must follow it.
                Assert.True(TestUtils.WaitUntil(() => manager.LastDeviceInfo.DeviceName == "Renamed sensor"));

                // No data for the timeout: the address is connected to again.
                Assert.True(TestUtils.WaitUntil(() => { lock (statuses) return statuses.Count(s => s == BtManagerStatus.Connected) == 2; }, 20000));
                NotifyUntilReceived(values, 81);

                peripheral.IsInRange = false;
                // Leaving range drops the connection, and the manager goes to Reconnecting rather
                // than stopping.
                Assert.True(TestUtils.WaitUntil(() => manager.Status == BtManagerStatus.Reconnecting));
                peripheral.IsInRange = true;
                Assert.True(TestUtils.WaitUntil(() => manager.IsReachable, 20000));
                NotifyUntilReceived(values, 82);

                manager.Stop();
                // Stop sets the status to None before it returns, since it is checked without a
                // wait.
                Assert.Equal(BtManagerStatus.None, manager.Status);
            }
            // Even the first connection is preceded by Reconnecting; the second pair comes from
            // the no-data timeout.
            Assert.Equal(new[] { BtManagerStatus.Reconnecting, BtManagerStatus.Connected, BtManagerStatus.Reconnecting, BtManagerStatus.Connected }, statuses.Take(4).ToArray());
            Assert.Equal((BtManagerStatus.Connected, ("a1:b2:c3:d4:e5:f6", "Heart sensor")), infoAtStatus[1]);
            // After Stop the device info is cleared to nulls.
            Assert.Equal((BtManagerStatus.None, ((string)null, (string)null)), infoAtStatus.Last());
        }

        [Fact]
        public void ManagerStaysConnectedWhenSubscribingFails()
        {
            var logs = new List<string>();
            using (ReliableBleConnectionManager manager = NewManager(new BleConnectionConfig
            {
                DeviceConnectOption = BleConnectionConfig.ConnectOption.DeviceAddress,
                DeviceAddress = "A1:B2:C3:D4:E5:F6",
            }, new List<BtManagerStatus>(), new List<byte>(), characteristic: Location))
            {
                manager.DebugLog += (message, exception, file, member, line) => { if (exception is BluetoothException) lock (logs) logs.Add(message); };
                manager.Start();
                Assert.True(TestUtils.WaitUntil(() => manager.IsReachable, 20000));
                // The failed subscription is only logged with a BluetoothException; the manager
                // still became reachable above.
                Assert.Contains("[manager] characteristic.SetNotify failed", logs);
            }
        }

        [Fact]
        public void ManagerStoppedWhileConnectingConnectsAgainWhenStarted()
        {
            var connecting = new ManualResetEventSlim();
            using (ReliableBleConnectionManager manager = NewManager(new BleConnectionConfig
            {
                DeviceConnectOption = BleConnectionConfig.ConnectOption.DeviceAddress,
                DeviceAddress = "A1:B2:C3:D4:E5:F6",
            }, new List<BtManagerStatus>(), new List<byte>()))
            {
                // The log message is the only signal that the connection attempt has begun, so
                // Stop can land in the middle of it.
                manager.DebugLog += (message, exception, file, member, line) => { if (message.Contains("Connecting to address:")) connecting.Set(); };
                manager.Start();
                Assert.True(connecting.Wait(10000));
                manager.Stop();
                // The attempt that was stopped ends (the stand-in connects in 0.2 s) and keeps no device.
                Thread.Sleep(2000);
                manager.Start();
                Assert.True(TestUtils.WaitUntil(() => manager.IsReachable, 20000));
            }
        }

        [Fact]
        public void ManagerFindsTheDeviceBySearchAndSearchesAgainWithoutData()
        {
            var statuses = new List<BtManagerStatus>();
            var values = new List<byte>();
            using (ReliableBleConnectionManager manager = NewManager(new BleConnectionConfig
            {
                DeviceConnectOption = BleConnectionConfig.ConnectOption.Delegate,
                DeviceSearchMatch = device => device.LastNameSeen == "Heart sensor",
                NoDataTimeout = TimeSpan.FromSeconds(2),
            }, statuses, values))
            {
                manager.Start();
                Assert.True(TestUtils.WaitUntil(() => manager.IsReachable, 20000));
                // The device id found by the search is the lower-case address.
                Assert.True(TestUtils.WaitUntil(() => manager.LastDeviceInfo.DeviceId == "a1:b2:c3:d4:e5:f6"));
                NotifyUntilReceived(values, 90);

                // No data for the timeout: the device is searched for and connected again.
                Assert.True(TestUtils.WaitUntil(() => { lock (statuses) return statuses.Count(s => s == BtManagerStatus.Connected) == 2; }, 20000));
                manager.Stop();
            }
            // After the no-data timeout the manager starts over with DeviceSearching instead of
            // reconnecting to the known address.
            Assert.Equal(new[] { BtManagerStatus.DeviceSearching, BtManagerStatus.Reconnecting, BtManagerStatus.Connected, BtManagerStatus.DeviceSearching }, statuses.Take(4).ToArray());
        }

        [Fact]
        public async Task ClassicDeviceIsFoundPairedAndUnpaired()
        {
            SimulatedClassicDevice printerDevice = SimulatedBluetooth.AddClassicDevice(0x0A0B0C0D0E0F, "Printer", DevicePairingKinds.ConfirmOnly);
            // The scale pairs only with the PIN "1234"; the printer only needs confirmation.
            SimulatedClassicDevice scaleDevice = SimulatedBluetooth.AddClassicDevice(0x010203040506, "Scale", DevicePairingKinds.ProvidePin, "1234");

            IBtClassicDevice printer = await FindClassicDevice("Printer");
            IBtClassicDevice scale = await FindClassicDevice("Scale");
            // Both devices are found before the using blocks, so each is disposed even if an
            // assertion fails.
            using (printer)
            using (scale)
            {
                Assert.Equal("01:02:03:04:05:06", scale.BluetoothAddressString);
                Assert.False(scale.IsPaired);
                // A wrong PIN throws and leaves the simulated device unpaired.
                await Assert.ThrowsAsync<BluetoothException>(() => scale.PairAsync_WithPin("0000"));
                Assert.False(scaleDevice.IsPaired);
                await scale.PairAsync_WithPin("1234");
                Assert.True(scaleDevice.IsPaired);
                await scale.UnpairAsync();
                Assert.False(scaleDevice.IsPaired);

                await printer.PairAsync_Auto();
                Assert.True(printerDevice.IsPaired);
            }
            // A fresh search must see the pairing, which the simulated device keeps after the
            // first objects are disposed.
            using (IBtClassicDevice printerAgain = await FindClassicDevice("Printer"))
                Assert.True(printerAgain.IsPaired);
        }

        [Fact]
        public void ClassicDeviceWatcherReportsADeviceLeavingRange()
        {
            SimulatedClassicDevice scale = SimulatedBluetooth.AddClassicDevice(0x010203040506, "Scale", DevicePairingKinds.ConfirmOnly);
            BtClassicDevice removed = null;
            using (DeviceWatcherHelper<BtClassicDevice> watcher = DeviceWatcherHelper.CreateBtClassicWatcher())
            {
                var found = new ManualResetEventSlim();
                // DeviceUpdated is taken as the sign that the scale has been found.
                watcher.DeviceUpdated += device => found.Set();
                watcher.DeviceRemoved += device => removed = device;
                watcher.Start(continuousSearch: true);
                Assert.True(found.Wait(10000));

                // Leaving range calls OnRemoved on every running device watcher, which must
                // surface as DeviceRemoved.
                scale.IsInRange = false;
                Assert.True(TestUtils.WaitUntil(() => removed != null));
                Assert.Equal("01:02:03:04:05:06", removed.BluetoothAddressString);
            }
        }

        private static async Task<IBtClassicDevice> FindClassicDevice(string name)
        {
            var search = new SimpleBtClassicSearch();
            // Completes when the search ends; DeviceFound is the device whose name matched.
            search.Start(device => device.DeviceName == name);
            Assert.True(TestUtils.WaitUntil(() => !search.IsSearching));
            IBtClassicDevice device = search.DeviceFound;
            await device.InitializeAsync();
            return device;
        }

        [Fact]
        public async Task RadioIsListedAndSwitched()
        {
            // The reset leaves a radio present and on, so exactly one radio is listed.
            IBluetoothRadio radio = (await WinRtBtRadio.GetBluetoothRadios()).Single();
            Assert.True(radio.IsOn);
            await radio.SetIsOnAsync(false);
            Assert.False(radio.IsOn);
            // The stub's radio writes through to the simulation, so both views agree.
            Assert.False(SimulatedBluetooth.IsRadioOn);
            // Switched back on here; the reset in Dispose would also do so.
            await radio.SetIsOnAsync(true);
            Assert.True(radio.IsOn);
        }
    }
}
