/*
 * Runs Bluetooth API calls one at a time through a single process-wide semaphore with one slot.
 * The sync and async, void and result-returning overloads all wait for the slot, run the delegate
 * and release the slot in finally. A delegate that calls back into any of these methods waits
 * forever, because the one slot is already held.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zennorio.Bluetooth
{
    /// <summary>
    /// The Windows.Devices.Bluetooth implementation can sometimes misbehave when it is dealing with concurrent tasks.
    /// </summary>
    internal static class BtApiSemaphore
    {
        /// <summary>
        /// Shared by all four methods, so a synchronous and an asynchronous call also exclude each
        /// other.
        /// </summary>
        private static readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        internal static void Execute(Action action)
        {
            if (action is null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            try
            {
                semaphore.Wait();
                action();
            }
            finally
            {
                semaphore.Release();
            }
        }

        internal static TResult Execute<TResult>(Func<TResult> func)
        {
            if (func is null)
            {
                throw new ArgumentNullException(nameof(func));
            }

            try
            {
                semaphore.Wait();
                return func();
            }
            finally
            {
                semaphore.Release();
            }
        }

        internal static async Task ExecuteAsync(Func<Task> func)
        {
            if (func is null)
            {
                throw new ArgumentNullException(nameof(func));
            }

            try
            {
                // The slot stays held across the whole awaited operation, not just until the task
                // is started.
                await semaphore.WaitAsync();
                await func();
            }
            finally
            {
                semaphore.Release();
            }
        }

        internal static async Task<TResult> ExecuteAsync<TResult>(Func<Task<TResult>> func)
        {
            if (func is null)
            {
                throw new ArgumentNullException(nameof(func));
            }

            try
            {
                await semaphore.WaitAsync();
                return await func();
            }
            finally
            {
                semaphore.Release();
            }
        }
    }
}
