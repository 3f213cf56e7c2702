/*
 * CsvHelper-based ICsvWriter over a FileStream it owns, set up for RFC-style output: UTF-8 without
 * a byte-order mark, CRLF record endings and an extended quoting rule. Fields pass through a
 * StreamWriter into the file, and FlushToDisk pushes them through to the disk. Dispose closes the
 * CsvWriter and then the file stream, reporting each failure to FLog instead of throwing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;

namespace Zennorio.Log
{
    public class RfcCsvFileWriter : ICsvWriter
    {
        public RfcCsvFileWriter(FileStream stream)
        {
            fileStream = stream ?? throw new ArgumentNullException(nameof(stream));

            if (!fileStream.CanWrite)
            {
                throw new ArgumentException($"File stream not writable!");
            }

            TextWriter createdTextWriter = null;

            try
            {
                CsvConfiguration rfcConfiguration = CreateRfcConfiguration();

                // leaveOpen keeps the file stream alive when the CsvWriter, configured with
                // LeaveOpen false, disposes this StreamWriter. CloseFileStream can then flush it
                // to disk and close it itself.
                createdTextWriter = new StreamWriter(
                    fileStream,
                    rfcConfiguration.Encoding,
                    rfcConfiguration.BufferSize,
                    leaveOpen: true
                );

                csvWriter = new CsvWriter(createdTextWriter, rfcConfiguration);
            }
            catch
            {
                // If construction fails after the stream was accepted, both the text writer and
                // the stream are disposed, so the caller must not reuse the stream.
                try
                {
                    createdTextWriter?.Dispose();
                }
                catch { /* Swallow everything here, just stay quiet. */ }

                try
                {
                    fileStream?.Dispose();
                }
                catch { /* Swallow everything here, just stay quiet. */ }

                throw;
            }
        }

        private readonly FileStream fileStream;

        private readonly CsvWriter csvWriter;

        /// <summary>
        /// Shared with RfcCsvStringWriter, so file and in-memory output use identical formatting.
        /// </summary>
        internal static CsvConfiguration CreateRfcConfiguration()
        {
            return new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
                LeaveOpen = false,
                NewLine = "\r\n",
                ShouldQuote = ShouldQuoteCsvCellContent,
            };
        }

        private void CloseCsvWriter()
        {
            try
            {
                csvWriter.Dispose();
            }
            catch (Exception ex)
            {
                FLog.CloseFileAndLogErrorToMemory("Failed to close log file CSV writer!", ex);
            }
        }

        private void CloseFileStream()
        {
            try
            {
                fileStream.Flush(true);
            }
            catch (Exception ex)
            {
                FLog.CloseFileAndLogErrorToMemory("Final flush of the log file stream has filed!", ex);
            }

            try
            {
                fileStream.Dispose();
            }
            catch (Exception ex)
            {
                FLog.CloseFileAndLogErrorToMemory("Failed to close log file stream!", ex);
            }
        }

        /// <summary>
        /// Empty fields stay bare. Otherwise a field is quoted if CsvHelper's default rule says so,
        /// if it starts or ends with whitespace, or if it contains CR or LF: " x" and "a\nb" are
        /// quoted, "x" is not.
        /// </summary>
        private static bool ShouldQuoteCsvCellContent(ShouldQuoteArgs args)
        {
            if (string.IsNullOrEmpty(args.Field))
            {
                return false;
            }

            if (ConfigurationFunctions.ShouldQuote(args))
            {
                return true;
            }

            if (char.IsWhiteSpace(args.Field[0]) || char.IsWhiteSpace(args.Field[args.Field.Length - 1]))
            {
                return true;
            }

            if (args.Field.IndexOf('\r') != -1 || args.Field.IndexOf('\n') != -1)
            {
                return true;
            }

            return false;
        }

        private bool isDisposed = false;

        /// <summary>
        /// A second call does nothing. The flag is set only after both closing steps, each of which
        /// catches its own exception.
        /// </summary>
        public void Dispose()
        {
            if (isDisposed)
            {
                return;
            }

            CloseCsvWriter();

            CloseFileStream();

            isDisposed = true;
        }

        public string NewLine
        {
            get
            {
                return csvWriter.Configuration.NewLine;
            }
        }

        public void WriteField(string field)
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(null);
            }

            csvWriter.WriteField(field);
        }

        public void NextRecord()
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(null);
            }

            csvWriter.NextRecord();
        }

        public void FlushToDisk()
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(null);
            }

            csvWriter.Flush();
            // Flush(true) also asks the operating system to write its file buffers through to the
            // physical disk.
            fileStream.Flush(true);
        }
    }
}
