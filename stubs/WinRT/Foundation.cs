// Stand-in for the Windows Runtime (Windows.Foundation, Windows.Storage.Streams, and what
// System.Runtime.WindowsRuntime adds on .NET Framework): only what Zennorio.Bluetooth calls.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>
    /// Has no members in this stub; the Windows interface offers Completed and GetResults and
    /// inherits status and cancellation from IAsyncInfo.
    /// </summary>
    public interface IAsyncOperation<TResult>
    {
    }

    internal class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        internal AsyncOperation(Task<TResult> task) => Task = task;

        internal Task<TResult> Task { get; }

        /// <summary>An operation that completes on the thread pool, as the real ones do.</summary>
        internal static IAsyncOperation<TResult> Run(Func<TResult> func) => new AsyncOperation<TResult>(System.Threading.Tasks.Task.Run(func));
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal class Buffer : IBuffer
    {
        internal Buffer(byte[] bytes) => Bytes = bytes;

        internal byte[] Bytes { get; }

        public uint Length => (uint)Bytes.Length;
    }

    public sealed class DataWriter : IDisposable
    {
        private readonly System.IO.MemoryStream stream = new System.IO.MemoryStream();

        public void WriteBytes(byte[] value) => stream.Write(value, 0, value.Length);

        public void WriteByte(byte value) => stream.WriteByte(value);

        public IBuffer DetachBuffer()
        {
            var buffer = new Buffer(stream.ToArray());
            stream.SetLength(0);
            return buffer;
        }

        public void Dispose() => stream.Dispose();
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// Works only on this stub's AsyncOperation and throws InvalidCastException for any other
        /// implementation, unlike the library extension, which takes any operation.
        /// </summary>
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> operation) => ((AsyncOperation<TResult>)operation).Task;

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> operation) => operation.AsTask().GetAwaiter();
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static byte[] ToArray(this IBuffer source) => ((global::Windows.Storage.Streams.Buffer)source).Bytes.ToArray();

        public static void CopyTo(this IBuffer source, uint sourceIndex, byte[] destination, int destinationIndex, int count) =>
            Array.Copy(((global::Windows.Storage.Streams.Buffer)source).Bytes, (int)sourceIndex, destination, destinationIndex, count);
    }
}
