/*
 * Runs one of three demos of the Zennorio libraries from the command line, or the online installer
 * when the executable's name ends in _OnlineInstaller. Main first sends every library's logging
 * events into FLog under example-data/logs. It then picks a demo by its first argument and the
 * exact argument count, and it closes the current log file on every way out. Update and Report
 * show library forms and print the outcome, and Ble drives a simulated heart-rate sensor through
 * the connection manager. Exit codes are 0 for done, 1 when there is no update information or a
 * report was not sent, and 2 for bad arguments.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Simulation;
using Zennorio.Bluetooth;
using Zennorio.Bluetooth.Reflection;
using Zennorio.ErrorReport;
using Zennorio.Log;
using Zennorio.Updater2;
using Zennorio.Updater2.Gui;
using Zennorio.Utils;
using Zennorio.WinForms.Utils;

namespace Example
{
    /// <summary>A host program of the Zennorio libraries, through their public calls.</summary>
    internal static class Program
    {
        private const string Usage =
            "usage: Example update <url of update.json>\n" +
            "       Example report <upload url>\n" +
            "       Example ble\n" +
            "       <Product>_OnlineInstaller [<update server folder url>]";

        /// <summary>
        /// Built from the executable's folder rather than the working directory, so logs, downloads
        /// and reports land beside the program wherever it is started from.
        /// </summary>
        private static readonly string DataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example-data");

        /// <summary>
        /// The updater's view of the host: warnings and errors go to FLog, and the UI culture picks
        /// the updater's language for its texts.
        /// </summary>
        private class App : IUpdaterIntegration
        {
            public void LogWarning(string message, Exception exception) => FLog.Warn(message, exception);
            public void LogError(string message, Exception exception) => FLog.Error(message, exception);
            public CultureInfo CurrentLanguage => CultureInfo.CurrentUICulture;
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // Set first, because every handler wired below logs through FLog.
            FLog.DirPath = Path.Combine(DataDir, "logs");
            // Each library reports swallowed errors, unhandled exceptions and debug output through
            // static events, and subscribing here sends all of them to the same log.
            ZennorioUtils.SilentErrorLog += e => FLog.Warn(e.Message, e.Exception);
            WinFormsUtils.UnhandledException += e => FLog.Error(e.Exception.Message, e.Exception, e.File, e.Member, e.Line);
            BluetoothSettings.DebugLog += e => FLog.Debug(e.Message, e.Exception, e.File, e.Member, e.Line);
            BluetoothSettings.UnhandledException += e => FLog.Error("Bluetooth error!", e);
            Application.EnableVisualStyles();
            try
            {
                // The online-installer mode is chosen by the executable's file name rather than by
                // an argument, and the match ignores case, so a copy renamed to
                // Demo_onlineinstaller.exe also opens the installer.
                string exeName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
                if (exeName.EndsWith("_OnlineInstaller", StringComparison.OrdinalIgnoreCase))
                {
                    // An optional first argument replaces the update server folder; without one
                    // the override is set to null.
                    OnlineInstallerInfo.UpdateServerUrlOverride = args.Length > 0 ? args[0] : null;
                    Console.WriteLine(UpdaterForm.ShowOnlineInstaller(Path.Combine(DataDir, "downloads"), new App(), DataDir, showAsMainForm: true));
                    return 0;
                }
                // The when guards need the exact count, so "update" with no URL, or "ble x", falls
                // through to the usage text and exit code 2.
                switch (args.Length == 0 ? null : args[0])
                {
                    case "update" when args.Length == 2:
                        return Update(args[1]);
                    case "report" when args.Length == 2:
                        return Report(args[1]);
                    case "ble" when args.Length == 1:
                        return Ble();
                    default:
                        Console.WriteLine(Usage);
                        return 2;
                }
            }
            finally
            {
                // This runs on every return, including the usage case and any exception that
                // escapes a demo.
                FLog.CloseCurrentLogFile();
            }
        }

        private static int Update(string updateJsonUrl)
        {
            var app = new App();
            // The entry assembly's version is both sent in the client info and compared with the
            // latest version.
            Version version = Assembly.GetEntryAssembly().GetName().Version;
            LatestAppInstaller latest = LatestAppInstaller.DownloadLatestInfo(updateJsonUrl,
                LatestAppInstaller.MetadataFileUrl.GetClientInfoDict(version, DataDir), app, DataDir);
            if (latest == null)
            {
                Console.WriteLine("No update information.");
                return 1;
            }
            if (latest.Version <= version)
            {
                Console.WriteLine($"Up to date ({version}).");
                return 0;
            }
            // The changelog is looked for in the folder of update.json: cutting after the last '/'
            // turns a/b/update.json into a/b/ before changelog.json is appended. The result of the
            // call is not checked, so a failed changelog download does not stop the update.
            Changelog.TryDownloadFrom(updateJsonUrl.Remove(updateJsonUrl.LastIndexOf('/') + 1) + "changelog.json", app, out Changelog changelog);
            Console.WriteLine(UpdaterForm.ShowUpdateDownloader(latest, Path.Combine(DataDir, "downloads"), app, changelog, version, DataDir, null));
            return 0;
        }

        private static int Report(string uploadUrl)
        {
            ErrorReportSender.UploadUrl = uploadUrl;
            try
            {
                // The exception is thrown and caught so that the report carries a real stack
                // trace.
                throw new InvalidOperationException("Something went wrong in the example.");
            }
            catch (Exception ex)
            {
                // The user may edit the details and add an email, and the report is built from the
                // form's values rather than from ex alone.
                using (var form = new ErrorReportForm { ExceptionDetails = ex.ToString() })
                {
                    // A false result means the user chose not to send, and that still counts as
                    // success with exit code 0.
                    if (!form.ShowDialog())
                    {
                        Console.WriteLine("Not sent.");
                        return 0;
                    }
                    // .Result blocks this STA thread until saving and sending finish; Item1 tells
                    // whether the report was sent, and Item2 is printed as the reason when it
                    // wasn't.
                    Tuple<bool, Exception> sent = ErrorReportDirectory.TrySaveAndSendAsync(
                        new ErrorReportBuilder(ex, form.Email, form.ExceptionDetails), Path.Combine(DataDir, "reports")).Result;
                    Console.WriteLine(sent.Item1 ? "Report sent." : "Report not sent: " + sent.Item2?.Message);
                    return sent.Item1 ? 0 : 1;
                }
            }
        }

        private static int Ble()
        {
            // These machines have no Bluetooth: a simulated heart-rate sensor is put in range
            // through the WinRT stand-in.
            Guid heartRate = new Guid("0000180d-0000-1000-8000-00805f9b34fb"), measurement = new Guid("00002a37-0000-1000-8000-00805f9b34fb");
            // The returned characteristic is the handle used below to push notifications from the
            // simulated peripheral.
            SimulatedCharacteristic values = SimulatedBluetooth.AddPeripheral(0xA1B2C3D4E5F6, "Heart sensor")
                .AddService(heartRate).AddCharacteristic(measurement, GattCharacteristicProperties.Notify);

            using (ReliableBleConnectionManager manager = ReliableBleConnectionManager.From(new BleConnectionConfig
            {
                DeviceConnectOption = BleConnectionConfig.ConnectOption.Delegate,
                DeviceSearchMatch = device => device.LastNameSeen == "Heart sensor",
                NotifyCharacteristicService = heartRate,
                NotifyCharacteristic = measurement,
                LogPrefix = "[example]",
            }))
            {
                manager.StatusChanged += status => Console.WriteLine("Status: " + status);
                // In a heart-rate measurement the first byte holds flags, and with flags 0 the
                // rate is the single byte after it, so value[1] is the rate.
                manager.Notify += (time, value) => Console.WriteLine($"{time:HH:mm:ss.fff} heart rate {value.ToArray()[1]}");
                manager.Start();
                // 50 rounds of 100 ms take about five seconds, and the rate cycles through 60 to
                // 79: for example i = 25 sends 60 + 25 % 20 = 65.
                for (int i = 0; i < 50; i++)
                {
                    Thread.Sleep(100);
                    values.Notify(new byte[] { 0, (byte)(60 + i % 20) });
                }
                manager.Stop();
            }
            return 0;
        }
    }
}
