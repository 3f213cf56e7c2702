/*
 * Keeps a directory of saved error reports and uploads them. Saving first trims the directory to
 * make room, then writes the report; sending uploads a file through ErrorReportSender and deletes
 * it once the upload succeeds. One static flag, guarded by a lock, lets only one send run at a
 * time, whether it comes from TrySendAsync or from the background batch in BeginSendUnsentReports.
 * A send that finds the flag already set returns false at once instead of waiting.
 */
namespace Zennorio.ErrorReport
{
    using Zennorio.Utils;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    public static class ErrorReportDirectory
    {
        /// <summary>
        /// Guards every read and write of isSendingOneOrMoreFiles, so the check and the set in both
        /// send paths happen as one step.
        /// </summary>
        private static readonly object isSendingLock = new object();
        private static bool isSendingOneOrMoreFiles = false;

        /// <summary>
        /// Returns true when the file is gone afterwards, including when it never existed; any
        /// exception is logged and becomes false instead of propagating.
        /// </summary>
        public static bool TryDeleteFile(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                    return true;
                // File.Delete throws on a read-only file, so the attribute is cleared first; a
                // failure there is only logged and the delete is still attempted.
                RemoveReadOnlyAttribute(filePath);
                File.Delete(filePath);
                return true;
            }
            catch (Exception ex)
            {
                ZennorioUtils.RaiseSilentErrorLog("Failed to delete file: " + filePath, ex);
                return false;
            }
        }

        private static void RemoveReadOnlyAttribute(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                    return;
                FileAttributes attributes = File.GetAttributes(filePath);
                bool isReadOnly = (attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
                if (isReadOnly)
                    File.SetAttributes(filePath, attributes & ~FileAttributes.ReadOnly);
            }
            catch (Exception ex)
            {
                ZennorioUtils.RaiseSilentErrorLog("Failed to remove read-only attribute from file: " + filePath, ex);
            }
        }

        /// <summary>
        /// Deletes the files that sort first by name, ignoring case, until fewer than ten remain,
        /// which leaves room for one new report. With 12 files, for example, the first 3 are
        /// removed and 9 remain. A file that fails to delete is still dropped from the list, so the
        /// loop always ends.
        /// </summary>
        private static void EnforceDirectoryQuota(string directoryPath)
        {
            Directory.CreateDirectory(directoryPath);

            List<string> files = Directory.GetFiles(directoryPath, "*", SearchOption.TopDirectoryOnly).ToList();
            files.Sort(StringComparer.OrdinalIgnoreCase);

            while (files.Count >= 10)
            {
                string path = files[0];
                files.RemoveAt(0);
                TryDeleteFile(path);
            }
        }

        /// <summary>
        /// A null builder or a blank directory returns false with no exception. Any thrown error is
        /// handed back, and a partly written file is deleted. If the error came before the path was
        /// built, filePath is still null, File.Exists(null) is false, and the cleanup does nothing.
        /// </summary>
        public static bool TrySave(ErrorReportBuilder errorReportBuilder, string directoryPath, out string filePath, out Exception exception)
        {
            filePath = null;
            exception = null;

            try
            {
                if (errorReportBuilder == null)
                    return false;
                if (string.IsNullOrWhiteSpace(directoryPath))
                    return false;
                EnforceDirectoryQuota(directoryPath);
                filePath = Path.Combine(directoryPath, errorReportBuilder.ExpectedFileName);
                errorReportBuilder.SaveToFile(filePath);
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                TryDeleteFile(filePath);
                filePath = null;
                return false;
            }
        }

        public static Task<Tuple<bool, Exception>> TrySaveAndSendAsync(ErrorReportBuilder errorReportBuilder, string directoryPath)
        {
            return TrySaveAndSendAsync(errorReportBuilder, directoryPath, CancellationToken.None);
        }

        public static Task<Tuple<bool, Exception>> TrySaveAndSendAsync(
            ErrorReportBuilder errorReportBuilder,
            string directoryPath,
            CancellationToken cancellationToken,
            IProgress<UploadProgressInfo> progress = null)
        {
            // Saving and sending run together on the thread pool; a failed save returns its own
            // exception and nothing is sent.
            return Task.Run(async () =>
                {
                    bool saved = TrySave(errorReportBuilder, directoryPath, out string filePath, out Exception exception);
                    return !saved
                        ? Tuple.Create(false, exception)
                        : await TrySendAsync(filePath, cancellationToken, progress);
                }
            );
        }

        public static Task<Tuple<bool, Exception>> TrySendAsync(
            string filePath,
            CancellationToken cancellationToken,
            IProgress<UploadProgressInfo> progress = null)
        {
            return TrySendAsync(filePath, cancellationToken, progress, false);
        }

        /// <summary>
        /// allowConcurrentSending skips the flag check. BeginSendUnsentReports passes true because
        /// it already holds the flag and would otherwise be refused by its own claim.
        /// </summary>
        private static async Task<Tuple<bool, Exception>> TrySendAsync(
          string filePath,
          CancellationToken token,
          IProgress<UploadProgressInfo> progress,
          bool allowConcurrentSending)
        {
            bool flagSetHere = false;
            try
            {
                if (!allowConcurrentSending)
                {
                    lock (isSendingLock)
                    {
                        if (isSendingOneOrMoreFiles)
                            return Tuple.Create(false, (Exception)null);
                        isSendingOneOrMoreFiles = flagSetHere = true;
                    }
                }

                await ErrorReportSender.SendAsync(filePath, token, progress: progress);
                // The report is deleted only after a successful upload, and a failed delete makes
                // the send return false even though the upload went through.
                bool success = TryDeleteFile(filePath);
                return Tuple.Create(success, (Exception)null);
            }
            catch (Exception ex)
            {
                // A cancellation requested through the token returns false with a null exception,
                // so callers can tell it from a real failure.
                bool byReason = ex is TaskCanceledException && token.IsCancellationRequested;
                return Tuple.Create(false, byReason ? null : ex);
            }
            finally
            {
                // Clears the flag only when this call set it, so an early return leaves another
                // call's flag in place.
                if (flagSetHere)
                {
                    lock (isSendingLock)
                    {
                        isSendingOneOrMoreFiles = false;
                    }
                }
            }
        }

        public static void BeginSendUnsentReports(string directoryPath)
        {
            try
            {
                if (!Directory.Exists(directoryPath))
                    return;

                // The batch runs in the background and this method returns at once; the batch
                // claims the shared flag itself and quits silently if another send is already
                // running.
                Task.Run(async () =>
                    {
                        lock (isSendingLock)
                        {
                            if (isSendingOneOrMoreFiles)
                                return;
                            isSendingOneOrMoreFiles = true;
                        }

                        try
                        {
                            string[] filePaths = Directory.GetFiles(directoryPath, "*", SearchOption.TopDirectoryOnly);
                            Array.Sort(filePaths, StringComparer.OrdinalIgnoreCase);

                            // Sends at most the three files that sort first by name and stops at
                            // the first failure; the remaining files wait for a later call.
                            int sendCount = Math.Min(3, filePaths.Length);
                            for (int index = 0; index < sendCount; ++index)
                            {
                                string filePath = filePaths[index];
                                Tuple<bool, Exception> result = await TrySendAsync(filePath, CancellationToken.None, null, allowConcurrentSending: true);

                                if (!result.Item1)
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            ZennorioUtils.RaiseSilentErrorLog("Failed to send unsent error reports!", ex);
                        }
                        finally
                        {
                            // Released in finally so an exception during listing or sending cannot
                            // leave the flag set and block every later send.
                            lock (isSendingLock)
                            {
                                isSendingOneOrMoreFiles = false;
                            }
                        }
                    }
                );
            }
            catch (Exception ex)
            {
                ZennorioUtils.RaiseSilentErrorLog("Failed to begin sending unsent error reports!", ex);
            }
        }
    }
}
