/*
 * Writes log entries as seven-column CSV records through an ICsvWriter that it owns and disposes.
 * The constructor can write the header row first. Each WriteRecord call then writes its fields in
 * the header's column order, ends the record and flushes to disk, so a written record is persisted
 * before the call returns.
 */
using System;

namespace Zennorio.Log
{
    public class CsvLogFile : IDisposable
    {
        /// <summary>
        /// Takes ownership of the writer. If writing the headers throws, the writer is disposed
        /// before the exception is rethrown, so the caller has nothing left to clean up.
        /// </summary>
        public CsvLogFile(ICsvWriter csvWriter, bool writeHeaders)
        {
            Writer = csvWriter ?? throw new ArgumentNullException(nameof(csvWriter));

            try
            {
                if (writeHeaders)
                {
                    WriteHeaders();
                }
            }
            catch
            {
                Writer.Dispose();

                throw;
            }
        }

        /// <summary>
        /// Wraps a field in the writer's newline only when it contains '\n'; null, empty and
        /// single-line values pass through unchanged. With the RFC writers' "\r\n", "a\nb" becomes
        /// "\r\na\nb\r\n".
        /// </summary>
        private string AddLeadingTrailingNewlinesToMultilineField(string field)
        {
            if (string.IsNullOrEmpty(field))
            {
                return field;
            }

            if (field.IndexOf('\n') == -1)
            {
                return field;
            }

            return Writer.NewLine + field + Writer.NewLine;
        }

        public void Dispose()
        {
            Writer.Dispose();
        }

        public ICsvWriter Writer { get; }

        private void WriteHeaders()
        {
            Writer.WriteField("timestamp");
            Writer.WriteField("loglevel");
            Writer.WriteField("filename");
            Writer.WriteField("member");
            Writer.WriteField("linenumber");
            Writer.WriteField("message");
            Writer.WriteField("exception");

            Writer.NextRecord();
            Writer.FlushToDisk();
        }

        /// <summary>
        /// Entries whose message and exception are both blank are dropped without writing anything.
        /// </summary>
        public void WriteRecord(in RawLogEntry logEntry)
        {
            if (logEntry.SkipLogging)
            {
                return;
            }

            Writer.WriteField(logEntry.Timestamp);
            Writer.WriteField(logEntry.Level);
            Writer.WriteField(logEntry.FileName);
            Writer.WriteField(logEntry.MemberName);
            Writer.WriteField(logEntry.LineNumber);

            // When logging multiline messages and exceptions, add leading and trailing newlines
            // for better CSV viewer/editor compatibility.
            Writer.WriteField(AddLeadingTrailingNewlinesToMultilineField(logEntry.Message));
            Writer.WriteField(AddLeadingTrailingNewlinesToMultilineField(logEntry.Exception));

            Writer.NextRecord();
            Writer.FlushToDisk();
        }
    }
}
