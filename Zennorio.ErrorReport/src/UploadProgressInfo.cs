/*
 * Holds a snapshot of upload progress as byte counts fitted into the int range, and derives a
 * percentage from them.
 */
namespace Zennorio.ErrorReport
{
    using System;

    public readonly struct UploadProgressInfo
    {
        /// <summary>
        /// Long values above int.MaxValue are clamped instead of overflowing, and negative values
        /// are then rejected by the int constructor.
        /// </summary>
        public UploadProgressInfo(long bytesSent, long contentLength)
            : this(ToInt32(bytesSent), ToInt32(contentLength))
        {
        }

        public UploadProgressInfo(int bytesSent, int contentLength)
        {
            if (bytesSent < 0)
                throw new ArgumentOutOfRangeException(nameof(bytesSent));
            if (contentLength < 0)
                throw new ArgumentOutOfRangeException(nameof(contentLength));

            BytesSent = bytesSent;
            ContentLength = contentLength;
        }
        private static int ToInt32(long value)
        {
            if (value > int.MaxValue)
                return int.MaxValue;
            return value < int.MinValue
                ? int.MinValue
                : (int)value;
        }

        public int BytesSent { get; }
        public int ContentLength { get; }

        private double PercentageRaw
        {
            get => this.BytesSent * 100.0 / this.ContentLength;
        }

        public double PercentageDouble
        {
            get => Math.Max(0.0, Math.Min(100.0, this.PercentageRaw));
        }

        public int PercentageInt32
        {
            // Rounds before clamping, so 20480 of 50000 bytes gives 40.96 percent and an integer
            // value of 41.
            get => Math.Max(0, Math.Min(100, (int)Math.Round(this.PercentageRaw)));
        }
    }
}
