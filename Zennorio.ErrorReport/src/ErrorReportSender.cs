/*
 * Uploads one report file to the reporting service as a multipart form post and can report upload
 * progress. SendAsync builds the request and throws on any failure. The nested content wrapper
 * sits between the file stream and the request, so each chunk written to the network can be
 * counted.
 */
namespace Zennorio.ErrorReport
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using Unidecode.NET;

    public static class ErrorReportSender
    {
        private const string URL_HOST = "service.reporting.example";
        private const string URL_HTTPS = "https://service.reporting.example/error-report/v1/upload";
        private const string URL_HTTP = "http://service.reporting.example/error-report/v1/upload";

        /// <summary>
        /// Gets or sets the address that reports are uploaded to; the report service by default.
        /// </summary>
        public static string UploadUrl { get; set; } = URL_HTTPS;

        public static async Task SendAsync(
          string sourceFilePath,
          CancellationToken cancellationToken,
          string fileName = null,
          IProgress<UploadProgressInfo> progress = null)
        {
            if (!File.Exists(sourceFilePath))
                throw new FileNotFoundException();
            // Without an explicit name, the file's own name is transliterated to ASCII and trimmed
            // before it goes into the form.
            if (string.IsNullOrEmpty(fileName))
                fileName = Path.GetFileName(sourceFilePath)?.Unidecode().Trim();

            using FileStream fileStream = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using HttpClient client = new HttpClient();
            using MultipartFormDataContent form = new MultipartFormDataContent();
            // Each call creates and disposes its own client, and this timeout cancels an upload
            // that takes longer than a minute.
            client.Timeout = TimeSpan.FromMinutes(1.0);

            HttpContent content = new StreamContent(fileStream);
            if (progress != null)
                content = new ProgressableStreamContent(content, (sent, total) => progress.Report(new UploadProgressInfo(sent, total)));

            form.Add(content, "file", fileName);
            
            using HttpResponseMessage response = await client.PostAsync(UploadUrl, form, cancellationToken);

            // Only a 200 response counts as success. Any other status, including other 2xx codes,
            // throws a WebException that carries the response body and the status.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                string contentResult = await response.Content.ReadAsStringAsync();
                
                throw new WebException($"Error report service did not respond with OK: \"{contentResult}\" ({nameof(HttpStatusCode)}.{response.StatusCode})");
            }
        }

        /// <summary>
        /// Wraps another content object and copies it to the request stream in fixed-size chunks,
        /// calling the progress callback with the running and total byte counts after each read.
        /// </summary>
        private class ProgressableStreamContent : HttpContent
        {
            private const int DefaultBufferSize = 20480;
            private readonly HttpContent content;
            private readonly int bufferSize;
            private readonly Action<long, long> progress;

            public ProgressableStreamContent(HttpContent content, Action<long, long> progress)
                : this(content, DefaultBufferSize, progress)
            {
            }

            public ProgressableStreamContent(
              HttpContent content,
              int bufferSize,
              Action<long, long> progress)
            {
                if (bufferSize <= 0)
                    throw new ArgumentOutOfRangeException(nameof(bufferSize));

                this.content = content ?? throw new ArgumentNullException(nameof(content));
                this.bufferSize = bufferSize;
                this.progress = progress ?? throw new ArgumentNullException(nameof(progress));

                // Copies the inner content's headers so the request carries them, even though this
                // wrapper writes the body itself.
                foreach (var keyValuePair in this.content.Headers)
                    this.Headers.Add(keyValuePair.Key, keyValuePair.Value);
            }

            protected override Task SerializeToStreamAsync(
              Stream stream,
              TransportContext context)
            {
                return Task.Run(async () =>
                    {
                        byte[] buffer = new byte[this.bufferSize];
                        // The total comes from the inner content's Content-Length header and is
                        // zero when that header is absent.
                        this.TryComputeLength(out long size);
                        long bytesUploaded = 0;

                        using Stream contentStream = await this.content.ReadAsStreamAsync();

                        while (true)
                        {
                            int bytesRead = contentStream.Read(buffer, 0, buffer.Length);
                            if (bytesRead > 0)
                            {
                                // Progress is reported before each chunk is written; with the
                                // default 20480-byte buffer, a 50000-byte file reports 20480,
                                // 40960 and then 50000.
                                bytesUploaded += bytesRead;
                                this.progress(bytesUploaded, size);
                                stream.Write(buffer, 0, bytesRead);
                                stream.Flush();
                            }
                            else
                                break;
                        }

                        stream.Flush();
                    }
                );
            }

            protected override bool TryComputeLength(out long length)
            {
                // Always claims a known length and falls back to zero when the inner content has
                // none.
                length = this.content.Headers.ContentLength.GetValueOrDefault();
                return true;
            }

            protected override void Dispose(bool disposing)
            {
                // Disposing the wrapper also disposes the inner content it holds.
                if (disposing)
                    content.Dispose();

                base.Dispose(disposing);
            }
        }
    }
}
