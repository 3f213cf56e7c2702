/*
 * Downloads a file from a list of mirror URLs to a target path, resuming a partial copy kept
 * beside it under a ".part" suffix, and accepts it only after an optional MD5 check and, for .exe
 * and .msi files, an embedded signature check. The public Download makes repeated attempts,
 * choosing mirrors in turn and pausing one second between attempts. Each attempt runs
 * DownloadWithoutRetry, which reuses valid files already on disk, clears older leftovers from the
 * folder, opens the ".part" file at its current length and lets the private Download overload
 * stream the HTTP body into it. Failure results and thrown exceptions lead to another attempt,
 * while cancellation and verification failure end the loop at once. Thrown exceptions are gathered
 * and rethrown together once every attempt has been used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Threading;
using Zennorio.Utils;

namespace Zennorio.Updater2
{
    public static class FileDownloader
    {
        /// <summary>
        /// Outcome of one attempt: the retry loop returns true for Success, tries again after
        /// Failure, and returns false at once for Cancelled or VerificationFailure.
        /// </summary>
        private enum DownloadResult
        {
            Success = 0,
            Failure,
            Cancelled,
            VerificationFailure,
        }

        /// <summary>
        /// Used for both the response timeout and the read/write timeout of every request.
        /// </summary>
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);
        private const int DefaultRetryCount = 3;
        /// <summary>
        /// One chunk per loop pass; each chunk is written and flushed to disk before progress is
        /// reported.
        /// </summary>
        private const int DownloadBufferSize = 32 * 1024; // 32 KiB

        /// <summary>
        /// Runs the cancellable overload with CancellationToken.None, so the pause between attempts
        /// uses Thread.Sleep.
        /// </summary>
        public static bool Download( // Download finished?
            [NotNull] [ItemNotNull] string[] urls,
            [NotNull] string filePath,
            [CanBeNull] string md5 = null,
            [CanBeNull] IProgress<DownloadProgress> progress = null,
            int maxRetries = DefaultRetryCount)
        {
            return Download(urls, filePath, CancellationToken.None, md5, progress, maxRetries);
        }

        /// <summary>
        /// Returns true only when a verified file is at filePath. Returns false on cancellation, on
        /// a verification failure, or when every attempt returned Failure without throwing. If any
        /// attempt threw and none succeeded, an AggregateException holding all those exceptions is
        /// thrown.
        /// </summary>
        public static bool Download( // Download finished?
            [NotNull] [ItemNotNull] string[] urls,
            [NotNull] string filePath,
            CancellationToken token,
            [CanBeNull] string md5 = null,
            [CanBeNull] IProgress<DownloadProgress> progress = null,
            int maxRetries = DefaultRetryCount)
        {
            // maxRetries is the total number of attempts, not extra ones, so 1 means a single try.
            if (maxRetries < 1)
                throw new ArgumentOutOfRangeException(nameof(maxRetries), maxRetries, null);
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("Invalid file path!");

            // Making the path absolute means the ".part" path built from it has the same form as
            // the paths the folder scan in DownloadWithoutRetry returns, so the comparison there
            // can match.
            filePath = Path.GetFullPath(filePath);

            var exceptions = new List<Exception>();

            for (int i = 0; i < maxRetries; ++i)
            {
                try
                {
                    // The first attempt starts at once; later ones wait one second, and with a
                    // cancellable token that wait ends early when cancellation is signalled.
                    if (i > 0)
                    {
                        if (token.CanBeCanceled)
                        {
                            token.WaitHandle.WaitOne(TimeSpan.FromSeconds(1));
                            if (token.IsCancellationRequested)
                                return false;
                        }
                        else
                        {
                            Thread.Sleep(TimeSpan.FromSeconds(1));
                        }
                    }

                    // Mirrors are used in rotation: with two urls and three attempts, the attempts
                    // go to urls[0], urls[1] and urls[0] again.
                    string url = urls[i % urls.Length];

                    DownloadResult result = DownloadWithoutRetry(
                        url,
                        filePath,
                        token,
                        md5,
                        progress);

                    switch (result)
                    {
                        case DownloadResult.Success:
                            return true;
                        // Failure drops out of the switch so the loop makes another attempt, which
                        // resumes from the bytes already flushed to the ".part" file.
                        case DownloadResult.Failure:
                            break;
                        case DownloadResult.Cancelled:
                        case DownloadResult.VerificationFailure:
                            return false;
                    }

                    if (token.IsCancellationRequested)
                        return false;
                }
                catch (Exception ex)
                {
                    // The attempt's exception is kept and the loop goes on; this covers HTTP
                    // errors, timeouts, I/O errors and servers that cannot resume.
                    exceptions.Add(ex);
                }
            }

            if (exceptions.Count > 0)
            {
                throw new AggregateException(
                    $"Download failed after multiple retries! (num. retries: {maxRetries})",
                    exceptions.ToArray());
            }

            return false;
        }

        /// <summary>
        /// A file counts as valid only if it exists, matches md5 when one is given, and passes
        /// VerifyDigitalSignature; a null or empty md5 skips the hash check.
        /// </summary>
        private static bool IsDownloadedFileValid(
            string filePath,
            string md5)
        {
            if (File.Exists(filePath))
            {
                if (string.IsNullOrEmpty(md5) ||
                    VerifyMD5(filePath, md5))
                {
                    return VerifyDigitalSignature(filePath);
                }
            }

            return false;
        }

        /// <summary>
        /// One attempt, in this order: a valid file already at filePath succeeds without any
        /// network use; otherwise a complete and valid ".part" file is simply moved into place;
        /// otherwise the ".part" file is downloaded or resumed, verified and then moved.
        /// </summary>
        private static DownloadResult DownloadWithoutRetry(
            [NotNull] string url,
            [NotNull] string filePath, // includes filename and directory
            CancellationToken token,
            [CanBeNull] string md5 = null,
            [CanBeNull] IProgress<DownloadProgress> progress = null)
        {
            if (string.IsNullOrEmpty(url))
                throw new ArgumentException("Invalid Updater download url!");

            /*
             * Download the latest installer/update files.
             */

            if (IsDownloadedFileValid(filePath, md5))
            {
                // The file is fully downloaded and it's valid.
                if (token.IsCancellationRequested)
                    return DownloadResult.Cancelled;
                return DownloadResult.Success;
            }

            // Partial data stays under a separate name, so filePath never holds an incomplete file
            // and a later attempt can resume.
            string downloadingFilePath = filePath + ".part";

            if (!IsDownloadedFileValid(downloadingFilePath, md5))
            {
                // Apparently things are not like we want them to, let's (re)download the file.

                long offset = File.Exists(downloadingFilePath) ? GetFileLength(downloadingFilePath) : 0;

                string downloadDir = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(downloadDir))
                {
                    Directory.CreateDirectory(downloadDir);
                }
                else
                {
                    // Only when the folder already existed: every other ".part" file and every
                    // ".exe" file whose name contains "setup" is deleted, while the ".part" file
                    // for this download is kept so it can resume.
                    foreach (string tempFilePath in Directory.GetFiles(downloadDir, "*",
                        SearchOption.TopDirectoryOnly))
                    {
                        if (!string.Equals(tempFilePath, downloadingFilePath, StringComparison.OrdinalIgnoreCase))
                        {
                            if (tempFilePath.EndsWith(".part", StringComparison.OrdinalIgnoreCase) ||
                                tempFilePath.EndsWith(".exe") && Path.GetFileName(tempFilePath).IndexOf("setup", StringComparison.OrdinalIgnoreCase) != -1)
                            {
                                TryDelete(tempFilePath);
                            }
                        }
                    }
                }

                DownloadResult result;

                // Writing starts after the bytes already on disk so the ranged response continues
                // after them; a full response truncates them instead. WriteThrough together with
                // the Flush(true) after each chunk keeps the on-disk length accurate for the next
                // resume.
                using (var fileStream = new FileStream(downloadingFilePath,
                           FileMode.OpenOrCreate,
                           FileAccess.Write,
                           FileShare.Read,
                           4096,
                           FileOptions.WriteThrough))
                {
                    fileStream.Seek(offset, SeekOrigin.Begin);
                    result = Download(url, offset, fileStream, token, md5, progress);
                }

                // On Cancelled or Failure the ".part" file is left on disk, so the next attempt
                // continues from its length.
                if (result != DownloadResult.Success)
                    return result;

                // A complete download that fails the hash or signature check is deleted, so a
                // later call starts from zero, and VerificationFailure stops the retry loop.
                if (!IsDownloadedFileValid(downloadingFilePath, md5))
                {
                    TryDelete(downloadingFilePath);
                    return DownloadResult.VerificationFailure;
                }
            }
            else if (token.IsCancellationRequested)
            {
                return DownloadResult.Cancelled;
            }

            // Any file at filePath was already found invalid at the start of this method, so it is
            // replaced.
            if (File.Exists(filePath))
                TryDelete(filePath);

            // File.Move does not overwrite an existing file, which is why the delete comes first;
            // if that delete failed, this line throws and the attempt counts as an exception.
            File.Move(downloadingFilePath, filePath);
            return DownloadResult.Success;
        }

        /// <summary>
        /// Deletion on a best-effort basis: each of the three steps logs its own failure silently
        /// and never throws to the caller.
        /// </summary>
        private static void TryDelete([NotNull] string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                    return;
            }
            catch (Exception ex)
            {
                ex.Data.SafeAdd(nameof(filePath), filePath);
                ZennorioUtils.RaiseSilentErrorLog("Failed to check if file exists!",
                    ex);
                return;
            }

            try
            {
                // The read-only flag is cleared first because File.Delete refuses to remove
                // read-only files.
                FileAttributes attributes = File.GetAttributes(filePath);
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    File.SetAttributes(filePath, attributes & (~FileAttributes.ReadOnly));
            }
            catch (Exception ex)
            {
                ex.Data.SafeAdd(nameof(filePath), filePath);
                ZennorioUtils.RaiseSilentErrorLog("Failed to remove read-only attribute from file!",
                    ex);
            }

            try
            {
                File.Delete(filePath);
            }
            catch (Exception ex)
            {
                ex.Data.SafeAdd(nameof(filePath), filePath);
                ZennorioUtils.RaiseSilentErrorLog("Failed to delete file!",
                    ex);
            }
        }

        [Pure]
        private static long GetFileLength(string filePath)
        {
            return new FileInfo(filePath).Length;
        }

        /// <summary>
        /// Streams one HTTP response into fileStream starting at offset. Returns Cancelled, Failure
        /// when the byte count falls short of the expected total, or Success. HTTP errors and
        /// servers that cannot resume surface as exceptions for the retry loop.
        /// </summary>
        private static DownloadResult Download(
            string url,
            long offset,
            FileStream fileStream,
            CancellationToken token,
            string md5,
            IProgress<DownloadProgress> progress)
        {
            if (offset < 0)
                throw new ArgumentOutOfRangeException(nameof(offset), offset, null);

            if (token.IsCancellationRequested)
                return DownloadResult.Cancelled;

            // An empty report goes out before the request is sent, so listeners see activity while
            // the connection opens.
            progress?.Report(new DownloadProgress());

            var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest.Method = WebRequestMethods.Http.Get;
            httpWebRequest.Timeout = (int)DefaultTimeout.TotalMilliseconds;
            httpWebRequest.ReadWriteTimeout = (int)DefaultTimeout.TotalMilliseconds;
            httpWebRequest.AllowAutoRedirect = true;
            // AddRange(offset) asks for the bytes from offset to the end of the file.
            if (offset != 0)
                httpWebRequest.AddRange(offset);

            using (var httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
            {
                if (token.IsCancellationRequested)
                    return DownloadResult.Cancelled;

                // A resume needs either "Accept-Ranges: bytes" or a Content-Range header in the
                // response; without either, the request ends in a NotSupportedException.
                if (offset != 0 &&
                    !string.Equals(
                        httpWebResponse.Headers[HttpResponseHeader.AcceptRanges],
                        "bytes",
                        StringComparison.OrdinalIgnoreCase) &&
                    string.IsNullOrEmpty(
                        httpWebResponse.Headers[HttpResponseHeader.ContentRange]))
                    throw new NotSupportedException("The server does not support resuming!");

                // A server may advertise byte ranges yet answer with the whole file (200); the bytes
                // on disk are then dropped and the file is written from the start.
                if (offset != 0 && httpWebResponse.StatusCode != HttpStatusCode.PartialContent)
                {
                    fileStream.SetLength(0);
                    offset = 0;
                }

                // Expected size is the kept bytes plus the body length; for example, offset 1000
                // with Content-Length 9000 gives 10000.
                long totalToDownload = offset + httpWebResponse.ContentLength;
                progress?.Report(new DownloadProgress(offset, totalToDownload, 0, TimeSpan.Zero));

                using (Stream stream = httpWebResponse.GetResponseStream())
                {
                    var buffer = new byte[DownloadBufferSize];
                    var calculator = new DownloadProgressManager(offset, totalToDownload);

                    while (true)
                    {
                        // Cancellation is checked once per chunk; any bytes already written stay
                        // in the ".part" file for a later resume.
                        if (token.IsCancellationRequested)
                            return DownloadResult.Cancelled;

                        int read = stream.Read(buffer, 0, buffer.Length);
                        if (read == 0)
                            break;

                        fileStream.Write(buffer, 0, read);
                        fileStream.Flush(true);

                        DownloadProgress downloadProgress = calculator.OnProgress(read);
                        progress?.Report(downloadProgress);
                    }

                    // The calculator starts at offset, so a stream that ends early, such as after
                    // a dropped connection, leaves the count below totalToDownload and the result
                    // is Failure.
                    if (calculator.BytesDownloaded != totalToDownload)
                        return DownloadResult.Failure;

                    if (progress != null)
                    {
                        // A final report at exactly the full size marks completion.
                        progress.Report(
                            new DownloadProgress(totalToDownload, totalToDownload, 0, TimeSpan.Zero));
                    }

                    return DownloadResult.Success;
                }
            }
        }

        /// <summary>
        /// Compares without regard to case, because CalculateMD5 returns lowercase hex while the
        /// expected hash may be written in uppercase. Throws on a null or empty md5, which
        /// IsDownloadedFileValid never passes here.
        /// </summary>
        private static bool VerifyMD5(string filePath, string md5)
        {
            if (string.IsNullOrEmpty(md5))
                throw new ArgumentException("Invalid parameter: md5");

            string exeHash = LatestAppInstaller.CalculateMD5(filePath);
            return string.Equals(exeHash, md5, StringComparison.OrdinalIgnoreCase);
        }

        private static bool VerifyDigitalSignature(string filePath)
        {
            // Only .exe and .msi files carry an embedded signature. Other extensions pass. A
            // ".part" path is judged by the extension of its final name, so a download is checked
            // before it is moved into place.
            string extension = Path.GetExtension(filePath.EndsWith(".part", StringComparison.OrdinalIgnoreCase)
                ? Path.GetFileNameWithoutExtension(filePath)
                : filePath);
            if (string.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(extension, ".msi", StringComparison.OrdinalIgnoreCase))
            {
                // Only .exe and .msi files, including their ".part" copies, reach the
                // embedded-signature check.
                return DigitalSignatureCheck.HasValidSignature(filePath);
            }

            // Other files don't support embedded signing.
            return true;
        }
    }
}
