/*
 * Manages the log directory. It names daily files as prefix + local yyyy-MM-dd + ".csv", opens
 * today's file for appending or creates it, and prunes the oldest dated files beyond MaxFileCount
 * before each open. Settings are read and written with Interlocked, independent of FLog's lock.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Zennorio.Log
{
    /// <summary>
    /// Maintains the log files directory.
    /// </summary>
    ///
    /// <remarks>
    /// Thread-safe, atomic.
    /// </remarks>
    internal static class LogFilesDir
    {
        #region Setup

        private static string _dirPath = null;

        private static string _fileNamePrefix = "log_";

        private static int _maxFileCount = 180;

        internal static string DirPath
        {
            get
            {
                // CompareExchange with null for both values only swaps null for null, so it
                // returns the current reference unchanged, as an atomic read.
                return Interlocked.CompareExchange(ref _dirPath, null, null);
            }
            set
            {
                Interlocked.Exchange(ref _dirPath, value);
            }
        }

        internal static string FileNamePrefix
        {
            get
            {
                return Interlocked.CompareExchange(ref _fileNamePrefix, null, null);
            }
            set
            {
                Interlocked.Exchange(ref _fileNamePrefix, value);
            }
        }

        internal static int MaxFileCount
        {
            get
            {
                return Interlocked.CompareExchange(ref _maxFileCount, 0, 0);
            }
            set
            {
                // Zero or negative counts are rejected, so pruning never deletes every dated file.
                if (value <= 0)
                {
                    throw new ArgumentOutOfRangeException();
                }

                Interlocked.Exchange(ref _maxFileCount, value);
            }
        }

        #endregion

        #region Directory ops

        internal static string[] ListFilePaths()
        {
            string dirPath = DirPath;

            // Directory.Exists returns false for null or empty paths, so an unset DirPath yields
            // an empty list rather than an exception.
            if (!Directory.Exists(dirPath))
            {
                return Array.Empty<string>();
            }

            return Directory.GetFiles(dirPath, $"*{FileExt}", SearchOption.TopDirectoryOnly);
        }

        internal static FileStream AppendOrCreateFile(out string filePath,
                                                      out DateTime timestamp,
                                                      out bool isNewFile)
        {
            // Pruning runs before today's file is created, so a new file can bring the count to
            // MaxFileCount + 1 until the next open.
            DeleteOldFiles();

            string dirPath = DirPath;

            if (string.IsNullOrEmpty(dirPath))
            {
                throw new InvalidOperationException(
                    $"Please specify the log directory using {nameof(FLog)}.{nameof(FLog.DirPath)}");
            }

            Directory.CreateDirectory(dirPath);

            filePath = Path.Combine(dirPath, GetCurrentFileName(out timestamp));

            // Checked before opening because OpenOrCreate does not tell whether the file existed.
            // The flag decides whether CsvLogFile writes headers.
            isNewFile = !File.Exists(filePath);

            // Other processes may read the file while it is open but not write to it.
            var fileStream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);

            if (!isNewFile)
            {
                fileStream.Seek(0, SeekOrigin.End);
            }

            return fileStream;
        }

        internal static void DeleteOldFiles()
        {
            // Only names that parse as some prefix + date + ".csv" count, whatever the prefix,
            // ordered by the embedded date. With MaxFileCount 180 and 183 such files, the three
            // oldest are deleted.
            var filePaths =
                ListFilePaths()
                // Delete the oldest file logs once there are more files than MaxFileCount.
                .Where(path => TryParseFileName(Path.GetFileName(path), out string _, out DateTime _))
                .Select(path =>
                {
                    TryParseFileName(Path.GetFileName(path), out string _, out DateTime timestamp);

                    return (timestamp, path);
                })
                // Sort by the date embedded in the file name.
                .OrderBy(tuple => tuple.timestamp)
                .ToList();

            while (filePaths.Count > MaxFileCount)
            {
                (DateTime _, string path) = filePaths.First();

                filePaths.RemoveAt(0);

                File.Delete(path);
            }
        }

        /// <summary>
        /// Uses local time, so file names and FLog's rotation date follow the machine's clock and
        /// time zone.
        /// </summary>
        internal static string GetCurrentFileName(out DateTime now)
        {
            now = DateTime.Now;

            return ToFileName(now);
        }

        internal static string GetCurrentFileNameTimestamp()
        {
            return ToFileNameTimestamp(DateTime.Now);
        }

        #endregion

        #region File name handling

        private static string ToFileName(DateTime dt)
        {
            return FileNamePrefix + ToFileNameTimestamp(dt) + FileExt;
        }

        internal static string ToFileNameTimestamp(DateTime dt)
        {
            if (dt.Kind == DateTimeKind.Unspecified)
            {
                throw new ArgumentException($"{nameof(DateTimeKind)}.{nameof(DateTimeKind.Unspecified)} " +
                                            $"is not supported!");
            }

            // Converting to local time first means UTC and local inputs for the same instant give
            // the same name.
            return dt.ToLocalTime().ToString(DateFormat, CultureInfo.InvariantCulture);
        }

        public static bool TryParseFileName(string fileName,
                                            out string prefix,
                                            out DateTime date)
        {
            prefix = null;
            date = default;

            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }

            // The name needs at least one character beyond the 10-character date and the
            // 4-character extension. For "log_" + date + ".csv" (18 characters), removing ".csv"
            // leaves 14: the first 4 become the prefix and the last 10 the date.
            int minFileNameChars = DateCharCount + FileExt.Length;

            if (fileName.Length <= minFileNameChars)
            {
                return false;
            }

            if (!fileName.EndsWith(FileExt, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string fileNameWithoutExt = fileName.Substring(0, fileName.Length - FileExt.Length);

            prefix = fileNameWithoutExt.Substring(0, fileNameWithoutExt.Length - DateCharCount);

            string dateString = fileNameWithoutExt.Substring(prefix.Length);

            // The date is parsed as UTC midnight with Kind Utc. It is only used to sort files, so
            // the zone does not change their order.
            return DateTime.TryParseExact(
                       dateString,
                       format: DateFormat,
                       provider: CultureInfo.InvariantCulture,
                       style: DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                       result: out date
                   );
        }

        #endregion

        #region Constants

        private const string FileExt = ".csv";

        private const int DateCharCount = 10;

        private const string DateFormat = "yyyy-MM-dd";

        #endregion
    }
}
