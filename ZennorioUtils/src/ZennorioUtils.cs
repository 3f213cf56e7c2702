using System;
using System.Collections;
using System.IO;
using System.Net;
using Microsoft.Win32;

namespace Zennorio.Utils
{
    /// <summary>
    /// Small helpers shared by the Zennorio libraries.
    /// </summary>
    public static class ZennorioUtils
    {
        private const string WindowsCurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private const string SystemUuidFileName = "system_uuid.txt";

        /// <summary>
        /// Raised for every error that a library caught and swallowed, so that a host can log it.
        /// </summary>
        public static event Action<(string Message, Exception Exception, object Context)> SilentErrorLog;

        /// <summary>
        /// Passes a caught and swallowed error on to the <see cref="SilentErrorLog" /> subscribers. Never throws.
        /// </summary>
        public static void RaiseSilentErrorLog(string message, Exception exception, object context = null)
        {
            try
            {
                SilentErrorLog?.Invoke((message, exception, context));
            }
            catch
            {
                // ignored: the error path must not throw
            }
        }

        /// <summary>
        /// Adds a value to a dictionary (usually <see cref="Exception.Data" />) without ever throwing.
        /// </summary>
        public static void SafeAdd(this IDictionary dict, object key, object value)
        {
            try
            {
                dict[key] = value;
            }
            catch
            {
                try
                {
                    // e.g. a value that is not serializable
                    dict[key] = value?.ToString();
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Returns an id of this machine, created once and kept in <paramref name="appDataDirPath" />;
        /// null when it can't be had.
        /// </summary>
        public static string TryGetSystemUUID(string appDataDirPath)
        {
            try
            {
                string filePath = Path.Combine(appDataDirPath, SystemUuidFileName);
                if (File.Exists(filePath) && Guid.TryParse(File.ReadAllText(filePath).Trim(), out Guid saved))
                    return saved.ToString();

                Directory.CreateDirectory(appDataDirPath);
                string created = Guid.NewGuid().ToString();
                File.WriteAllText(filePath, created);
                return created;
            }
            catch (Exception ex)
            {
                RaiseSilentErrorLog("Failed to get system UUID!", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the name of the operating system (e.g. "Windows 10 Pro"), or null where it can't be read.
        /// </summary>
        public static string TryGetOSFriendlyVersion()
        {
            return TryReadWindowsCurrentVersion("ProductName")?.ToString();
        }

        /// <summary>
        /// Returns the build number of the operating system, or null where it can't be read.
        /// </summary>
        public static int? TryGetOsBuildNumber()
        {
            return int.TryParse(TryReadWindowsCurrentVersion("CurrentBuildNumber")?.ToString(), out int build) ? build : (int?)null;
        }

        /// <summary>
        /// Returns the update build revision (UBR) of the operating system, or null where it can't be read.
        /// </summary>
        public static int? TryGetOsBuildNumberUbr()
        {
            return TryReadWindowsCurrentVersion("UBR") as int?;
        }

        private static object TryReadWindowsCurrentVersion(string valueName)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(WindowsCurrentVersionKey))
                    return key?.GetValue(valueName);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Turns on TLS 1.2 for later HTTPS requests (older Windows versions don't offer it by default). Never throws.
        /// </summary>
        /// <returns>True when it was turned on.</returns>
        public static bool TryApplyWin7TlsFix(out Exception error)
        {
            error = null;
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
        }
    }
}
