/*
 * Static logger that turns each call into a RawLogEntry and passes it, under one lock, first to an
 * optional callback and then to a daily CSV file. It falls back to an in-memory list when no file
 * can be opened or written. The file is opened on the first entry and closed once an entry's local
 * date passes the file's start date. Opening a file first drains the memory list into it, then
 * raises LogFileOpened on the thread pool. Logging failures close the file and are recorded in
 * memory rather than thrown, and DisableFileLoggingWhile blocks file creation so entries collect
 * in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace Zennorio.Log
{
    /// <summary>
    /// Logger that saves into daily CSV log files that can also be uploaded to a remote server.
    /// </summary>
    ///
    /// <remarks>
    /// It should never throw under normal circumstances, it would just disable itself and wait
    /// for you to restart the application.
    /// </remarks>
    public static class FLog
    {
        #region Setup

        /// <summary>
        /// Read by FormatException_NotLocked, which falls back to ToString when this is null.
        /// </summary>
        private static Func<Exception, string> _exceptionFormatter;

        #endregion

        #region Logging

        /// <summary>
        /// Logs excess detail for debugging complex internals.
        /// </summary>
        public static void Debug(string message,
                                 Exception exception = null,
                                 [CallerFilePath]string file = "",
                                 [CallerMemberName]string member = "",
                                 [CallerLineNumber]int line = 0)
        {
            SaveLog("Debug", message, exception, file, member, line);
        }

        /// <summary>
        /// Logs an informational or a warning message.
        /// </summary>
        public static void Warn(string message,
                                Exception exception = null,
                                [CallerFilePath]string file = "",
                                [CallerMemberName]string member = "",
                                [CallerLineNumber]int line = 0)
        {
            SaveLog("Warning", message, exception, file, member, line);
        }

        /// <summary>
        /// Logs a critical error, possibly causing a user experience or a data integrity problem.
        /// </summary>
        public static void Error(string message,
                                 Exception exception = null,
                                 [CallerFilePath]string file = "",
                                 [CallerMemberName]string member = "",
                                 [CallerLineNumber]int line = 0)
        {
            SaveLog("Error", message, exception, file, member, line);
        }

        #endregion

        #region Internals

        /// <summary>
        /// Guards the current file, its start date, the memory log, the formatter and the creation
        /// flag. Methods ending in _NotLocked expect the caller to hold it already. C# locks are
        /// reentrant, so locked methods such as CloseFileAndLogErrorToMemory can be called from
        /// inside them on the same thread.
        /// </summary>
        private static readonly object syncLock = new object();

        /// <summary>
        /// The callback runs first, so it sees every entry, including ones that end up only in
        /// memory. If the file write reports failure, the entry goes to memory. If anything throws,
        /// the file is closed and the failure is recorded in memory, so callers never see an
        /// exception.
        /// </summary>
        private static void SaveLog(string level,
                                    string message,
                                    Exception exception,
                                    string file,
                                    string member,
                                    int line)
        {
            lock (syncLock)
            {
                try
                {
                    RawLogEntry logEntry = RawLogEntry.From(level,
                                              message,
                                              FormatException_NotLocked(exception),
                                              ToFileName(file),
                                              member,
                                              line);

                    TryInvokeLoggingCallback(logEntry);

                    if (!TryAppendToFileLog_NotLocked(logEntry))
                    {
                        AppendToMemoryLog_NotLocked(logEntry);
                    }
                }
                catch (Exception loggingEx)
                {
                    CloseFileAndLogErrorToMemory("Logging failed!", loggingEx);
                }
            }
        }

        /// <summary>
        /// Closes the file first, so the next entry attempts a fresh open. The recorded entry has
        /// no file name and a line number of -1. Everything is swallowed because this is the last
        /// error path and is also reached from the writers' Dispose methods.
        /// </summary>
        internal static void CloseFileAndLogErrorToMemory(string message, Exception ex)
        {
            lock (syncLock)
            {
                try
                {
                    CloseCurrentLogFile();

                    RawLogEntry logEntry = RawLogEntry.From("Error",
                                              message,
                                              FormatException_NotLocked(ex),
                                              null,
                                              nameof(CloseFileAndLogErrorToMemory),
                                              -1);

                    AppendToMemoryLog_NotLocked(logEntry);
                }
                catch { /* Swallow everything here, just stay quiet. */ }
            }
        }

        public static Func<Exception, string> ExceptionFormatter
        {
            get
            {
                lock (syncLock)
                {
                    return _exceptionFormatter;
                }
            }
            set
            {
                lock (syncLock)
                {
                    _exceptionFormatter = value;
                }
            }
        }

        /// <summary>
        /// Returns null when there is no exception. If the formatter returns null or empty, or
        /// throws, exception.ToString() is used, so the exception text is never lost.
        /// </summary>
        private static string FormatException_NotLocked(Exception exception)
        {
            if (exception == null)
            {
                return null;
            }

            try
            {
                string formattedException = _exceptionFormatter?.Invoke(exception);

                if (!string.IsNullOrEmpty(formattedException))
                {
                    return formattedException;
                }
            }
            catch
            {
                // Do nothing, we will use ToString in the fallback below.
            }

            return exception.ToString();
        }

        private static readonly char[] DirectorySeparatorChars = new char[] { '\\', '/' };

        /// <summary>
        /// Keeps the part after the last '\\' or '/', so "src\\Core\\App.cs" and "src/Core/App.cs"
        /// both give "App.cs". Null, blank or separator-free paths are returned unchanged.
        /// </summary>
        private static string ToFileName(string filePath)
        {
            if (!string.IsNullOrWhiteSpace(filePath))
            {
                int directorySeparator = filePath.LastIndexOfAny(DirectorySeparatorChars);

                if (directorySeparator != -1)
                {
                    return filePath.Substring(directorySeparator + 1);
                }
            }

            return filePath;
        }

        #endregion

        #region LogFileOpened event

        /// <summary>
        /// An event raised when a new log file is open or re-opened.
        /// Arguments are the full log file path and the log file timestamp.
        ///
        /// Use this event to handle automatic upload of log files (e.g. to Amazon S3 or similar).
        /// </summary>
        public static event Action<string, DateTime> LogFileOpened;

        /// <summary>
        /// Runs with syncLock held and the new file already current. Entries buffered while no file
        /// was open are written first, ahead of the entry that triggered the open. If that flush
        /// throws, the exception reaches SaveLog's handler and the memory list is not cleared.
        /// Handlers run on the thread pool, outside the lock; a handler failure is logged through
        /// Error, which waits for the lock.
        /// </summary>
        private static void OnLogFileOpened_NotLocked(string logFilePath, DateTime logFileTimestamp)
        {
            FlushMemoryLogToFileLog_NotLocked();

            System.Threading.Tasks.Task.Run(
                () =>
                {
                    try
                    {
                        LogFileOpened?.Invoke(logFilePath, logFileTimestamp);
                    }
                    catch (Exception ex)
                    {
                        Error("Failed to raise LogFileOpened event!", ex);
                    }
                }
            );
        }

        #endregion

        #region File setup

        public static string DirPath
        {
            get
            {
                return LogFilesDir.DirPath;
            }
            set
            {
                LogFilesDir.DirPath = value;
            }
        }

        public static string FileNamePrefix
        {
            get
            {
                return LogFilesDir.FileNamePrefix;
            }
            set
            {
                LogFilesDir.FileNamePrefix = value;
            }
        }

        public static int MaxLogFileCount
        {
            get
            {
                return LogFilesDir.MaxFileCount;
            }
            set
            {
                LogFilesDir.MaxFileCount = value;
            }
        }

        /// <summary>
        /// Only computes the name for the current local date; no file is created.
        /// </summary>
        public static string GetNewFileName()
        {
            return LogFilesDir.GetCurrentFileName(out DateTime _);
        }

        /// <summary>
        /// On failure every output is reset and the error is recorded in memory with the file
        /// closed, so the caller only has to return false. Headers are written only when the file
        /// did not exist yet.
        /// </summary>
        private static bool TryAppendOrCreateLogFile_NotLocked(out CsvLogFile logFile,
                                                               out string filePath,
                                                               out DateTime timestamp)
        {
            try
            {
                FileStream fileStream = LogFilesDir.AppendOrCreateFile(out filePath,
                                            out timestamp,
                                            out bool isNewFile);

                var writer = new RfcCsvFileWriter(fileStream);

                logFile = new CsvLogFile(writer, isNewFile);

                return true;
            }
            catch (Exception ex)
            {
                CloseFileAndLogErrorToMemory("Failed to create (or reopen) log file!", ex);

                logFile = null;
                filePath = null;
                timestamp = new DateTime();

                return false;
            }
        }

        /// <summary>
        /// Files dated today or with the open file's date are left alone, and compressed sources
        /// are deleted. A failure is logged as a warning and reported as false rather than thrown.
        /// </summary>
        public static bool CompressCsvFiles()
        {
            try
            {
                Zstd.CompressFilesInDir(DirPath,
                                        skipFileNamesWithCurrentDayTimestamp: true,
                                        compressionLevel: 3);

                return true;
            }
            catch (Exception ex)
            {
                Warn("Failed to compress log directory!", ex);

                return false;
            }
        }

        #endregion

        #region File logging

        private static CsvLogFile currentLogFile;

        /// <summary>
        /// Sentinel meaning "no file open". Its Kind is Utc, so LogFilesDir.ToFileNameTimestamp,
        /// which rejects Unspecified, can still format it when Zstd reads CurrentLogFileStartDate.
        /// </summary>
        private static readonly DateTime MinDateTimeUtc = new DateTime(0, DateTimeKind.Utc);
        private static DateTime currentLogFileStartDate = MinDateTimeUtc;

        /// <summary>
        /// Returns false when the entry must go to memory instead: file creation is disabled,
        /// opening failed, or writing failed. Example: a file opened at local 23:50 has start date
        /// D. An entry logged at local 00:05 has local date D+1, so the file is closed and the next
        /// day's file is opened for that entry.
        /// </summary>
        private static bool TryAppendToFileLog_NotLocked(in RawLogEntry logEntry)
        {
            // If we're on the next day, close the log file so we can open a new one,
            // following the daily CSV log file rotation.
            if (currentLogFile != null)
            {
                // Rotation is by date only: the first entry dated after the open file's start date
                // closes the file. The start date comes from local time, so the entry's UTC
                // timestamp is compared in local time too.
                if (logEntry.RawTimestamp.ToLocalTime().Date > currentLogFileStartDate.Date)
                {
                    CloseCurrentLogFile();
                }
            }

            if (currentLogFile == null)
            {
                if (!AllowCreatingLogFiles)
                {
                    return false;
                }

                if (!TryAppendOrCreateLogFile_NotLocked(out CsvLogFile appendedOrCreatedFile,
                                                        out string createdFilePath,
                                                        out DateTime createdFileTimestamp))
                {
                    return false;
                }

                currentLogFile = appendedOrCreatedFile;
                // The timestamp comes from DateTime.Now, so this date is local, matching the
                // local-time comparison above.
                currentLogFileStartDate = createdFileTimestamp.Date;

                OnLogFileOpened_NotLocked(createdFilePath, createdFileTimestamp);
            }

            try
            {
                currentLogFile.WriteRecord(logEntry);

                return true;
            }
            catch (Exception ex)
            {
                CloseFileAndLogErrorToMemory("Failed to write to log file!", ex);

                return false;
            }
        }

        private static bool _allowCreatingLogFiles = true;

        public static bool AllowCreatingLogFiles
        {
            get
            {
                lock (syncLock)
                {
                    return _allowCreatingLogFiles;
                }
            }
            set
            {
                lock (syncLock)
                {
                    _allowCreatingLogFiles = value;
                }
            }
        }

        /// <summary>
        /// Detaches the file before disposing it. An error reported from inside Dispose reaches
        /// CloseFileAndLogErrorToMemory and this method again, and then finds no file to close. A
        /// failed dispose is recorded in memory rather than thrown.
        /// </summary>
        public static void CloseCurrentLogFile()
        {
            lock (syncLock)
            {
                CsvLogFile oldLogFile = currentLogFile;

                currentLogFile = null;
                currentLogFileStartDate = MinDateTimeUtc;

                try
                {
                    oldLogFile?.Dispose();
                }
                catch (Exception ex)
                {
                    CloseFileAndLogErrorToMemory("Failed to close CSV log file!", ex);
                }
            }
        }

        /// <summary>
        /// Read by Zstd to skip the open file; holds the sentinel while no file is open.
        /// </summary>
        internal static DateTime CurrentLogFileStartDate
        {
            get
            {
                lock (syncLock)
                {
                    return currentLogFileStartDate;
                }
            }
        }

        #endregion

        #region Memory logging

        /// <summary>
        /// Buffers entries while no file is available. It is drained into the next opened file or
        /// by FlushMemoryLogToString.
        /// </summary>
        private static readonly List<RawLogEntry> memoryLog = new List<RawLogEntry>();

        private static void AppendToMemoryLog_NotLocked(in RawLogEntry logEntry)
        {
            memoryLog.Add(logEntry);
        }

        /// <summary>
        /// Requires currentLogFile to be set. The list is cleared only after every entry was
        /// written.
        /// </summary>
        private static void FlushMemoryLogToFileLog_NotLocked()
        {
            foreach (RawLogEntry logEntry in memoryLog)
            {
                currentLogFile.WriteRecord(logEntry);
            }

            memoryLog.Clear();
        }

        /// <summary>
        /// Returns the buffered entries as CSV text and empties the buffer, or returns null when it
        /// is empty. The text is read before the using block disposes the writer, because the
        /// string writer returns null once disposed. On any failure the buffered entries are
        /// discarded and null is returned.
        /// </summary>
        public static string FlushMemoryLogToString(bool writeHeaders)
        {
            lock (syncLock)
            {
                try
                {
                    if (memoryLog.Count == 0)
                    {
                        return null;
                    }

                    var writer = new RfcCsvStringWriter();

                    using (var logFile = new CsvLogFile(writer, writeHeaders))
                    {
                        foreach (RawLogEntry logEntry in memoryLog)
                        {
                            logFile.WriteRecord(logEntry);
                        }

                        memoryLog.Clear();

                        return writer.ToString();
                    }
                }
                catch
                {
                    memoryLog.Clear();

                    return null;
                }
            }
        }

        #endregion

        #region File logging exclusivity scope

        /// <summary>
        /// Closes the open file and blocks new ones while the action runs. Entries logged meanwhile
        /// stay in memory until the first entry after the flag is restored reopens a file. The flag
        /// is restored to its earlier value, not forced to true.
        /// </summary>
        public static void DisableFileLoggingWhile(Action action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            bool originalAllow = AllowCreatingLogFiles;

            try
            {
                AllowCreatingLogFiles = false;

                CloseCurrentLogFile();

                action.Invoke();
            }
            finally
            {
                AllowCreatingLogFiles = originalAllow;
            }
        }

        /// <summary>
        /// The flag stays off until the returned task completes, across every await inside func.
        /// </summary>
        public static async System.Threading.Tasks.Task DisableFileLoggingWhileAsync(
            Func<System.Threading.Tasks.Task> func)
        {
            if (func == null)
            {
                throw new ArgumentNullException(nameof(func));
            }

            bool originalAllow = AllowCreatingLogFiles;

            try
            {
                AllowCreatingLogFiles = false;

                CloseCurrentLogFile();

                await func.Invoke();
            }
            finally
            {
                AllowCreatingLogFiles = originalAllow;
            }
        }

        public static async System.Threading.Tasks.Task<T> DisableFileLoggingWhileAsync<T>(
            Func<System.Threading.Tasks.Task<T>> func)
        {
            if (func == null)
            {
                throw new ArgumentNullException(nameof(func));
            }

            bool originalAllow = AllowCreatingLogFiles;

            try
            {
                AllowCreatingLogFiles = false;

                CloseCurrentLogFile();

                return await func.Invoke();
            }
            finally
            {
                AllowCreatingLogFiles = originalAllow;
            }
        }

        #endregion

        #region Logging callback

        /// <summary>
        /// Invoked for every entry, blank ones included, before any file write and while syncLock
        /// is held. Its exceptions are swallowed.
        /// </summary>
        public static Action<RawLogEntry> Logging { get; set; }

        private static void TryInvokeLoggingCallback(in RawLogEntry logEntry)
        {
            try
            {
                Logging?.Invoke(logEntry);
            }
            catch { /* Swallow everything here, just stay quiet. */ }
        }

        #endregion
    }
}
