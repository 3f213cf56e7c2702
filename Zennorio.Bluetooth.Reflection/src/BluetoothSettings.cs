using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Zennorio.Bluetooth.Reflection
{
    /// <summary>
    /// The host's hooks for the Bluetooth libraries: their logs and errors (events it subscribes
    /// to) and the UI thread that some Bluetooth calls must run on.
    /// </summary>
    public static class BluetoothSettings
    {
        /// <summary>HRESULT of a call on a closed Windows Runtime object.</summary>
        private const int RO_E_CLOSED = unchecked((int)0x80000013);

        public static event Action<(string Message, Exception Exception, string File, string Member, int Line)> DebugLog;

        public static event Action<Exception> UnhandledException;

        /// <summary>Whether every advertisement received is logged, not only the relevant ones.</summary>
        public static bool LogAllAdvertisements { get; set; }

        /// <summary>
        /// The UI thread's context (SynchronizationContext.Current on that thread); null runs the
        /// calls on the calling thread.
        /// </summary>
        public static SynchronizationContext UISynchronizationContext { get; set; }

        public static void RaiseDebugLog(string message,
            Exception exception = null,
            [CallerFilePath] string file = "",
            [CallerMemberName] string member = "",
            [CallerLineNumber] int line = 0)
        {
            try
            {
                DebugLog?.Invoke((message, exception, file, member, line));
            }
            catch
            {
                // ignored: logging must not throw
            }
        }

        public static void RaiseUnhandledException(Exception exception)
        {
            try
            {
                UnhandledException?.Invoke(exception);
            }
            catch (Exception ex)
            {
                RaiseDebugLog("Failed to raise UnhandledException event!", ex);
            }
        }

        /// <summary>Whether the exception, or one inside it, tells of an object already disposed or closed.</summary>
        public static bool IsDisposedException(Exception exception)
        {
            for (Exception ex = exception; ex != null; ex = ex.InnerException)
            {
                if (ex is ObjectDisposedException || ex.HResult == RO_E_CLOSED)
                    return true;
            }
            return false;
        }

        /// <summary>Runs the call on the UI thread (see <see cref="UISynchronizationContext" />).</summary>
        public static Task<T> InvokeOnUIAsync<T>(Func<Task<T>> func)
        {
            SynchronizationContext context = UISynchronizationContext;
            if (context == null || context == SynchronizationContext.Current)
                return func();

            var result = new TaskCompletionSource<T>();
            context.Post(async _ =>
            {
                try
                {
                    result.SetResult(await func());
                }
                catch (Exception ex)
                {
                    result.SetException(ex);
                }
            }, null);
            return result.Task;
        }
    }
}
