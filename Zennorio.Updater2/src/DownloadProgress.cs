using System;
using System.Diagnostics;
using System.Globalization;

namespace Zennorio.Updater2
{
    /// <summary>
    /// The state of a download; the default value (TotalSize 0) means the size is not known yet.
    /// </summary>
    public readonly struct DownloadProgress
    {
        private static readonly string[] SizeUnits = { "B", "KB", "MB", "GB", "TB" };

        public DownloadProgress(long bytesDownloaded, long totalSize, double downloadSpeed, TimeSpan estimatedTimeRemaining)
        {
            BytesDownloaded = bytesDownloaded;
            TotalSize = totalSize;
            DownloadSpeed = downloadSpeed;
            EstimatedTimeRemaining = estimatedTimeRemaining;
        }

        public long BytesDownloaded { get; }
        public long TotalSize { get; }

        /// <summary>Bytes per second.</summary>
        public double DownloadSpeed { get; }
        public TimeSpan EstimatedTimeRemaining { get; }

        /// <summary>
        /// Formats a byte count in the largest unit that keeps it at 1 or more, e.g. "1.5 MB".
        /// </summary>
        public static string ToHumanReadableSize(double bytes, CultureInfo culture)
        {
            int unit = 0;
            while (Math.Abs(bytes) >= 1024 && unit < SizeUnits.Length - 1)
            {
                bytes /= 1024;
                unit++;
            }
            return bytes.ToString("0.#", culture) + " " + SizeUnits[unit];
        }
    }

    /// <summary>
    /// Computes the progress of one download session that starts at an offset (a resumed file).
    /// </summary>
    internal class DownloadProgressManager
    {
        private readonly long offset;
        private readonly long totalToDownload;
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();
        private long bytesThisSession;

        public DownloadProgressManager(long offset, long totalToDownload)
        {
            this.offset = offset;
            this.totalToDownload = totalToDownload;
        }

        public long BytesDownloaded => offset + bytesThisSession;

        public DownloadProgress OnProgress(int bytesRead)
        {
            bytesThisSession += bytesRead;
            double seconds = stopwatch.Elapsed.TotalSeconds;
            double speed = seconds > 0 ? bytesThisSession / seconds : 0;
            long bytesLeft = totalToDownload - BytesDownloaded;
            TimeSpan timeLeft = speed > 0 && bytesLeft > 0 ? TimeSpan.FromSeconds(bytesLeft / speed) : TimeSpan.Zero;
            return new DownloadProgress(BytesDownloaded, totalToDownload, speed, timeLeft);
        }
    }
}
