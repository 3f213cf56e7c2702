/*
 * Gathers exceptions from a series of steps so that every step runs even when earlier ones fail,
 * and lets the caller inspect or throw them afterwards. CatchAll and CatchAllAsync run a step and
 * record any exception together with a message. The properties and the Rethrow methods turn the
 * recorded pairs into BluetoothException instances. The list is guarded by a lock, so steps may
 * record from different threads.
 */
namespace Zennorio.Bluetooth
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using Zennorio.Bluetooth.Reflection;

    internal class TryCatchDisposalHelper
    {
        private readonly object syncLock = new object();
        /// <summary>
        /// Holds the message and the original exception for each failure, in the order they were
        /// recorded.
        /// </summary>
        private readonly List<KeyValuePair<string, Exception>> exceptions = new List<KeyValuePair<string, Exception>>();

        private void CollectError(string exceptionMessage, Exception innerException)
        {
            lock (this.syncLock)
            {
                this.exceptions.Add(new KeyValuePair<string, Exception>(exceptionMessage, innerException));
            }
        }

        /// <summary>
        /// A null action is skipped and records nothing.
        /// </summary>
        internal void CatchAll(Action run, string failMessage)
        {
            if (run == null) return;
            try
            {
                run();
            }
            catch (Exception ex)
            {
                this.CollectError(failMessage, ex);
            }
        }

        /// <summary>
        /// The await sits inside the try, so both a synchronous throw from asyncAction and a
        /// faulted task are recorded.
        /// </summary>
        internal async Task CatchAllAsync(Func<Task> asyncAction, string exceptionMessage)
        {
            if (asyncAction == null) return;

            try
            {
                await asyncAction();
            }
            catch (Exception ex)
            {
                this.CollectError(exceptionMessage, ex);
            }
        }

        internal bool HasException
        {
            get
            {
                lock (this.syncLock)
                {
                    return this.exceptions.Count > 0;
                }
            }
        }

        /// <summary>
        /// Builds a new BluetoothException on each read, with the first message and the original
        /// exception as its inner exception. Returns null when nothing was recorded.
        /// </summary>
        internal Exception FirstException
        {
            get
            {
                lock (this.syncLock)
                {
                    if (this.exceptions.Count == 0)
                        return null;
                    var first = this.exceptions[0];
                    return new BluetoothException(first.Key, first.Value);
                }
            }
        }

        /// <summary>
        /// Two or more failures give an AggregateException of wrapped exceptions, exactly one gives
        /// the same result as FirstException, and none gives null.
        /// </summary>
        internal Exception AllExceptions
        {
            get
            {
                lock (this.syncLock)
                {
                    return this.exceptions.Count > 1
                    ? new AggregateException(
                            this.exceptions
                            .Select(pair => new BluetoothException(pair.Key, pair.Value))
                            .ToArray()
                        )
                    : this.FirstException;
                }
            }
        }

        /// <summary>
        /// Throws nothing when no exception was recorded. The nested lock taken by the properties
        /// is allowed because Monitor locks are reentrant.
        /// </summary>
        internal void RethrowFirst()
        {
            lock (this.syncLock)
            {
                if (!this.HasException) return;
                throw this.FirstException;
            }
        }

        /// <summary>
        /// With several failures this throws an AggregateException, otherwise the single wrapped
        /// exception; it returns normally when the list is empty.
        /// </summary>
        internal void RethrowAll()
        {
            lock (this.syncLock)
            {
                if (!this.HasException) return;
                throw this.AllExceptions;
            }
        }
    }
}
