using System;

namespace Zennorio.Log
{
    /// <summary>
    /// Universal abstraction over an instance of a CSV writer.
    /// </summary>
    ///
    /// <remarks>
    /// Not thread-safe, meaning that that the caller shouldn't access this interface
    /// from multiple threads at the same time.
    /// </remarks>
    public interface ICsvWriter : IDisposable
    {
        /// <summary>
        /// Get the new line delimiter used when reading and writing CSVs to or from
        /// the inner stream.
        /// </summary>
        string NewLine { get; }

        /// <summary>
        /// Write a single CSV field, quoting it if necessary.
        /// </summary>
        void WriteField(string field);

        /// <summary>
        /// Advance to the next line in the underlying stream.
        /// </summary>
        void NextRecord();

        /// <summary>
        /// Flushes the underlying reader or writer and its underlying stream.
        /// </summary>
        void FlushToDisk();
    }
}
