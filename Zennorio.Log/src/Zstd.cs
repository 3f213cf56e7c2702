/*
 * Compresses files into Zstandard archives with ZstdSharp, aimed at the rotated CSV logs. The
 * log-aware overload builds a predicate that skips files dated today or with the open log file's
 * date and hands it to the general overload. That overload compresses each matching file to the
 * same name plus ".zst" and can delete the source. Compress does the per-file streaming.
 */
using System;
using System.IO;
using ZstdSharp;

namespace Zennorio.Log
{
    public static class Zstd
    {
        /// <remarks>Ignores source files that are currently open for write (e.g. the current log file)
        /// and ZSTD-compressed files from previous runs.</remarks>
        public static void CompressFilesInDir(
            string dirPath,
            bool skipFileNamesWithCurrentDayTimestamp,
            string fileNameGlob = "*.csv",
            string outputFileExtensionSuffix = ".zst",
            SearchOption dirSearchOption = SearchOption.TopDirectoryOnly,
            bool deleteSourceFilesOnceCompressed = true,
            int compressionLevel = 3)
        {
            Func<string, bool> skipFileNameAndExt = null;

            if (skipFileNamesWithCurrentDayTimestamp)
            {
                // Both stamps use the yyyy-MM-dd format of log file names. With no log file open,
                // CurrentLogFileStartDate is FLog's year-one sentinel, whose stamp matches no
                // recent file name.
                string timestampToday = LogFilesDir.GetCurrentFileNameTimestamp();
                string timestampFLogCurrent = LogFilesDir.ToFileNameTimestamp(FLog.CurrentLogFileStartDate);

                // Case-insensitive substring test on the file name with extension, so any name
                // containing either date is skipped.
                skipFileNameAndExt = fileNameAndExt =>
                    ContainsIgnoreCase(fileNameAndExt, timestampToday)
                    || ContainsIgnoreCase(fileNameAndExt, timestampFLogCurrent);
            }

            CompressFilesInDir(
                dirPath: dirPath,
                fileNameGlob: fileNameGlob,
                outputFileExtensionSuffix: outputFileExtensionSuffix,
                dirSearchOption: dirSearchOption,
                deleteSourceFilesOnceCompressed: deleteSourceFilesOnceCompressed,
                compressionLevel: compressionLevel,
                skipFileNameAndExt: skipFileNameAndExt
            );
        }

        public static void CompressFilesInDir(
            string dirPath,
            string fileNameGlob = "*.csv",
            string outputFileExtensionSuffix = ".zst",
            SearchOption dirSearchOption = SearchOption.TopDirectoryOnly,
            bool deleteSourceFilesOnceCompressed = true,
            int compressionLevel = 3,
            Func<string, bool> skipFileNameAndExt = null)
        {
            // A missing directory is not an error; the method just returns.
            if (!Directory.Exists(dirPath))
            {
                return;
            }

            string[] inputFilePaths = Directory.GetFiles(dirPath, fileNameGlob, dirSearchOption);

            foreach (string inputFilePath in inputFilePaths)
            {
                if (skipFileNameAndExt?.Invoke(Path.GetFileName(inputFilePath)) == true)
                {
                    continue;
                }

                // The suffix is appended to the full input name, so "a.csv" becomes "a.csv.zst",
                // which the default glob passes over on later runs. A compression failure throws
                // out of the loop and leaves the remaining files untouched.
                Compress(
                    inputFilePath,
                    outputFilePath: inputFilePath + outputFileExtensionSuffix,
                    out _,
                    compressionLevel: compressionLevel
                );

                // A source that vanished before compression is still passed to File.Delete, which
                // does not throw for a missing file.
                if (deleteSourceFilesOnceCompressed)
                {
                    File.Delete(inputFilePath);
                }
            }
        }

        /// <summary>
        /// A missing file or directory is reported through inputNotFound rather than thrown; other
        /// open errors propagate. If compression fails, the partial output file is deleted before
        /// the exception is rethrown.
        /// </summary>
        public static void Compress(string inputFilePath,
                                    string outputFilePath,
                                    out bool inputNotFound,
                                    int compressionLevel = 3)
        {
            FileStream inputFileStream;

            try
            {
                inputFileStream = File.OpenRead(inputFilePath);

                inputNotFound = false;
            }
            catch (DirectoryNotFoundException)
            {
                inputNotFound = true;

                return;
            }
            catch (FileNotFoundException)
            {
                inputNotFound = true;

                return;
            }

            try
            {
                // Disposal runs innermost first, so the compression stream finishes writing into
                // the output file before that file is closed. leaveOpen lets the outer using own
                // the output stream.
                using (inputFileStream)
                using (var outputFileStream = File.Create(outputFilePath))
                using (var compressionStream = new CompressionStream(
                         // Compress directly into the output file.
                         outputFileStream,
                         compressionLevel,
                         bufferSize: 0,
                         leaveOpen: true
                     ))
                {
                    inputFileStream.CopyTo(compressionStream);
                }
            }
            catch
            {
                try
                {
                    if (File.Exists(outputFilePath))
                    {
                        File.Delete(outputFilePath);
                    }
                }
                catch (Exception ex)
                {
                    FLog.Warn("Failed to clean up after compression error!", ex);
                }

                throw;
            }
        }

        public static int MinCompressionLevel
        {
            get
            {
                return Compressor.MinCompressionLevel;
            }
        }

        public static int MaxCompressionLevel
        {
            get
            {
                return Compressor.MaxCompressionLevel;
            }
        }

        /// <summary>
        /// False when part is null or empty, and when source is null.
        /// </summary>
        internal static bool ContainsIgnoreCase(string source, string part)
        {
            if (string.IsNullOrEmpty(part))
            {
                return false;
            }

            return (source?.IndexOf(part, StringComparison.OrdinalIgnoreCase) ?? -1) != -1;
        }
    }
}
