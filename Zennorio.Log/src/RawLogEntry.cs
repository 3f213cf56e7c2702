/*
 * Immutable snapshot of one log call. The line number is already invariant text, and the timestamp
 * is kept raw for date comparisons and formatted as ISO-8601 UTC when read. FLog builds it through
 * From, CsvLogFile writes its string properties, and ToString gives a one-line summary.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Zennorio.Log
{
    public readonly struct RawLogEntry
    {
        private RawLogEntry(DateTime timestamp,
                            string level,
                            string message,
                            string exception,
                            string fileName,
                            string memberName,
                            string lineNumber)
        {
            RawTimestamp = timestamp;
            Level = level;
            Message = message;
            Exception = exception;
            FileName = fileName;
            MemberName = memberName;
            LineNumber = lineNumber;
        }

        /// <summary>
        /// The timestamp defaults to DateTime.UtcNow. A supplied value with Kind Unspecified is
        /// accepted here but makes Timestamp throw when it is read at write time.
        /// </summary>
        public static RawLogEntry From(string level,
                                       string message,
                                       string exception,
                                       [CallerFilePath]string fileName = "",
                                       [CallerMemberName]string memberName = "",
                                       [CallerLineNumber]int lineNumber = 0,
                                       DateTime? timestamp = default)
        {
            return new RawLogEntry(
                timestamp ?? DateTime.UtcNow,
                level,
                message,
                exception,
                fileName,
                memberName,
                ToString(lineNumber)
            );
        }

        public string Timestamp { get => ToString(RawTimestamp); }

        public string Level { get; }

        public string Message { get; }

        public string Exception { get; }

        public string FileName { get; }

        public string MemberName { get; }

        public string LineNumber { get; }

        public DateTime RawTimestamp { get; }

        /// <summary>
        /// True when both message and exception are null, empty or whitespace. Such entries are not
        /// written and print as empty.
        /// </summary>
        internal bool SkipLogging
        {
            get
            {
                bool hasMessage = !string.IsNullOrWhiteSpace(Message);
                bool hasException = !string.IsNullOrWhiteSpace(Exception);

                return !hasMessage && !hasException;
            }
        }

        private static string ToString(DateTime dt)
        {
            if (dt.Kind == DateTimeKind.Unspecified)
            {
                throw new ArgumentException($"{nameof(DateTimeKind)}.{nameof(DateTimeKind.Unspecified)} " +
                                            $"is not supported!");
            }

            // Always UTC with milliseconds and a literal Z; a time of 09:05:03.042 UTC ends in
            // "T09:05:03.042Z".
            return dt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        }

        private static string ToString(int value) => value.ToString(CultureInfo.InvariantCulture);

        public override string ToString()
        {
            if (SkipLogging)
            {
                return string.Empty;
            }

            string text = Message ?? string.Empty;

            if (string.IsNullOrWhiteSpace(Exception))
            {
                return text;
            }

            // Only the first line of the exception is kept. With "IOException: disk full\r\n   at
            // ...", the text before '\n' is trimmed, dropping the '\r', and gives "message |
            // IOException: disk full". A single-line exception is used untrimmed.
            int firstLineBreak = Exception.IndexOf('\n');

            string firstExceptionLine = default;

            if (firstLineBreak == -1)
            {
                firstExceptionLine = Exception;
            }
            else
            {
                firstExceptionLine = Exception.Substring(0, firstLineBreak).Trim();
            }

            return text + " | " + firstExceptionLine;
        }
    }
}
