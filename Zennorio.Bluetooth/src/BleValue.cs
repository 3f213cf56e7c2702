/*
 * Holds a byte value for Bluetooth reads and writes as a Windows Runtime IBuffer. Values are made
 * either from a buffer supplied inside the library or by copying a byte array, or part of one,
 * through a DataWriter. Reading converts back to a byte array, copies a range into a caller's
 * array, or formats the bytes as hex, ASCII or UTF-8 text.
 */
using Zennorio.Bluetooth.Reflection;
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Windows.Storage.Streams;

namespace Zennorio.Bluetooth
{
    public class BleValue : IBleValue
    {
        /// <summary>
        /// Wraps the given buffer as is, without copying it.
        /// </summary>
        internal BleValue(IBuffer buffer)
        {
            Buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
        }

        internal IBuffer Buffer { get; }

        public static BleValue CopyFrom(byte[] bytes)
        {
            return new BleValue(bytes);
        }

        public static BleValue CopyFrom(byte[] bytes, int offset, int count)
        {
            return new BleValue(bytes, offset, count);
        }

        private BleValue(byte[] bytes)
        {
            if (bytes is null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }

            // To prevent a resource leak, dispose IDisposable types when
            // you are done with them.  Using statement will guarantee that
            // the Dispose method is called when the statement completes.
            using (var dw = new DataWriter())
            {
                dw.WriteBytes(bytes);
                // DetachBuffer takes the written bytes out of the writer before it is disposed at
                // the end of the using block.
                Buffer = dw.DetachBuffer();
            }
        }

        private BleValue(byte[] bytes, int offset, int count)
        {
            if (bytes is null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }

            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException($"\"{nameof(offset)}\" is negative!", innerException: null);
            }

            if (count < 0)
            {
                throw new ArgumentOutOfRangeException($"\"{nameof(count)}\" is negative!", innerException: null);
            }

            // Example: with a 10-byte array, offset 6 and count 4 pass (6 + 4 = 10), while offset
            // 6 and count 5 throw.
            if (offset + count > bytes.Length)
            {
                throw new ArgumentException("Invalid sub-array!");
            }

            // To prevent a resource leak, dispose IDisposable types when
            // you are done with them.  Using statement will guarantee that
            // the Dispose method is called when the statement completes.
            using (var dw = new DataWriter())
            {
                // Ranges over 64 bytes are copied into a temporary array and written in one call;
                // shorter ones are written byte by byte. Both paths write the same bytes.
                if (count > 64)
                {
                    dw.WriteBytes(bytes.Skip(offset).Take(count).ToArray());
                }
                else
                {
                    for (var i = 0; i < count; i++)
                    {
                        dw.WriteByte(bytes[offset + i]);
                    }
                }
                Buffer = dw.DetachBuffer();
            }
        }

        /// <summary>
        /// The checked cast throws OverflowException if the buffer length does not fit in an int.
        /// </summary>
        public int Length => checked((int)Buffer.Length);

        public byte[] ToArray()
        {
            return Buffer.ToArray();
        }

        public int CopyTo(byte[] dstArray, int dstOffset, int maxCount, int srcOffset)
        {
            if (dstArray is null)
            {
                throw new ArgumentNullException(nameof(dstArray));
            }

            if (dstOffset < 0)
            {
                throw new ArgumentOutOfRangeException($"\"{nameof(dstOffset)}\" is negative!", innerException: null);
            }

            if (maxCount < 0)
            {
                throw new ArgumentOutOfRangeException($"\"{nameof(maxCount)}\" is negative!", innerException: null);
            }

            if (srcOffset < 0)
            {
                throw new ArgumentOutOfRangeException($"\"{nameof(srcOffset)}\" is negative!", innerException: null);
            }

            // The check is against maxCount, not the bytes actually available. Example: a 5-byte
            // destination with dstOffset 0 and maxCount 8 throws, even if only 2 bytes would be
            // copied.
            if (dstOffset + maxCount > dstArray.Length)
            {
                throw new ArgumentException(
                    "Destination array is unable to store the maximum number of bytes it may need to!");
            }

            // A source offset at or past the end copies nothing and returns 0 rather than
            // throwing.
            if (maxCount == 0 || srcOffset >= Length)
            {
                return 0;
            }

            // Example: Length 10, srcOffset 4, maxCount 8 gives Math.Min(6, 8) = 6 bytes copied,
            // and 6 is returned.
            var count = Math.Min(Math.Max(Length - srcOffset, 0), maxCount);

            // Copy from IBuffer to byte array
            Buffer.CopyTo(
                sourceIndex: checked((uint)srcOffset),
                destination: dstArray,
                destinationIndex: dstOffset,
                count: count);

            return count;
        }

        public string ToHexString(string separator = " ")
        {
            var bytes = ToArray();
            // Example: bytes 0x0A and 0xFF give "0A FF" with the default separator, or "0AFF" with
            // an empty one.
            return string.Join(separator, bytes.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
        }

        public string ToAsciiString()
        {
            var bytes = ToArray();
            // Bytes above 0x7F are not valid ASCII and decode to '?'.
            return Encoding.ASCII.GetString(bytes);
        }

        public string ToUtf8String()
        {
            var bytes = ToArray();
            // Invalid UTF-8 sequences decode to the U+FFFD replacement character instead of
            // throwing.
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
