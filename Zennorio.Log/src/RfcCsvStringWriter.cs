/*
 * In-memory ICsvWriter with the same CsvHelper configuration as the file writer, collecting the
 * CSV text in a StringWriter. FLog uses it to turn the memory log into a string. The text must be
 * read with ToString or GetStringBuilder before Dispose, since both return null afterwards.
 */
using System;
using System.IO;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;

namespace Zennorio.Log
{
    public class RfcCsvStringWriter : ICsvWriter
    {
        public RfcCsvStringWriter()
        {
            CsvConfiguration rfcConfiguration = RfcCsvFileWriter.CreateRfcConfiguration();

            stringWriter = new StringWriter();
            csvWriter = new CsvWriter(stringWriter, rfcConfiguration);
        }

        private readonly StringWriter stringWriter;

        private readonly CsvWriter csvWriter;

        /// <summary>
        /// Disposing the CsvWriter also disposes the StringWriter, because the shared configuration
        /// sets LeaveOpen to false.
        /// </summary>
        private void CloseCsvWriter()
        {
            try
            {
                csvWriter.Dispose();
            }
            catch (Exception ex)
            {
                FLog.CloseFileAndLogErrorToMemory("Failed to close log CSV (string) writer!", ex);
            }
        }

        private bool isDisposed = false;

        public void Dispose()
        {
            if (isDisposed)
            {
                return;
            }

            CloseCsvWriter();

            isDisposed = true;
        }

        public StringBuilder GetStringBuilder()
        {
            if (isDisposed)
            {
                return null;
            }

            return stringWriter.GetStringBuilder();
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

        /// <summary>
        /// Nothing reaches a disk here. This only moves CsvWriter's buffered output into the
        /// StringWriter, which lets ToString see every record written so far.
        /// </summary>
        public void FlushToDisk()
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(null);
            }

            csvWriter.Flush();
        }

        public override string ToString()
        {
            if (isDisposed)
            {
                return null;
            }

            return stringWriter.ToString();
        }
    }
}
