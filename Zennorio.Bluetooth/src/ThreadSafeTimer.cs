/*
 * Wraps a System.Threading.Timer that is created stopped and runs a single handler every interval
 * once Restart is called. The flags and the interval live in int or long fields read and written
 * through Interlocked, so the properties can be used from any thread. A tick that arrives while
 * the previous handler is still running is dropped rather than queued, and handler exceptions are
 * swallowed. After Dispose, Interval, Restart and Stop throw ObjectDisposedException.
 */
namespace Zennorio.Bluetooth
{
    using System;
    using System.Threading;

    /// <summary>
    /// Provides a minimal thread-safe wrapper around <see cref="System.Threading.Timer"/>
    /// that never runs overlapping ticks.
    /// </summary>
    /// <see cref="System.Threading.Timer"/>
    public class ThreadSafeTimer : IDisposable
    {
        private const int TRUE = 1;
        private const int FALSE = 0;

        private readonly Timer timer;
        private readonly Action tickHandler;

        /// <summary>
        /// Set to 1 while the handler runs, to detect thread-pool callbacks that overlap.
        /// </summary>
        private int isHandlingTick;

        /// <summary>
        /// The interval is kept as ticks in a long so Interlocked can read and write it atomically.
        /// </summary>
        private long _intervalTicks;
        private int _isRunning;
        private int _isDisposed;

        private ThreadSafeTimer(Action action)
        {
            // Defaults to one second. It is set before the timer exists, which works because the
            // setter only validates and stores.
            this.Interval = TimeSpan.FromSeconds(1);
            this.tickHandler = action ?? throw new ArgumentNullException(nameof(action));

            // A due time and period of -1 (Timeout.Infinite) create the timer without scheduling
            // any tick.
            this.timer = new Timer(OnTimerTick, state: null, dueTime: Infinite, period: Infinite);
        }

        public static ThreadSafeTimer CreateStopped(Action onTick)
        {
            return new ThreadSafeTimer(onTick);
        }

        /// <summary>
        /// CompareExchange with equal value and comparand reads the field atomically without
        /// changing it.
        /// </summary>
        public bool IsDisposed
            => TRUE == Interlocked.CompareExchange(ref this._isDisposed, FALSE, FALSE);

        protected void ThrowIfDisposed()
        {
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(objectName: null);
            }
        }

        public void Dispose()
        {
            // Exchange makes Dispose idempotent: only the first call disposes the timer, and later
            // calls return at once.
            var previous = Interlocked.Exchange(ref this._isDisposed, TRUE);
            var wasDisposedAlready = (previous == TRUE);
            if (wasDisposedAlready) return;

            this.timer.Dispose();
            this.IsRunning = false;
        }

        public bool IsRunning
        {
            get => TRUE == Interlocked.CompareExchange(ref this._isRunning, FALSE, FALSE);

            private set => Interlocked.Exchange(ref this._isRunning, (value ? TRUE : FALSE));
        }

        private const int Infinite = -1;

        public TimeSpan Interval
        {
            get
            {
                this.ThrowIfDisposed();

                var ticks = Interlocked.CompareExchange(ref this._intervalTicks, TimeSpan.Zero.Ticks, TimeSpan.Zero.Ticks);
                return TimeSpan.FromTicks(ticks);
            }
            set
            {
                this.ThrowIfDisposed();

                // Zero and negative intervals are rejected. A new value takes effect only at the
                // next Restart, since the running timer is not changed here.
                if (value <= TimeSpan.Zero)
                    throw new ArgumentException(
                        $"Invalid tick interval!"
                    );

                Interlocked.Exchange(ref this._intervalTicks, value.Ticks);
            }
        }

        private void OnTimerTick(object state)
        {
            // Ticks that slip in after Dispose do nothing.
            if (this.IsDisposed) return;
            // If the flag was already 1, a previous tick is still running and this one is skipped.
            // For example, a 3-second handler with a 1-second interval runs roughly once per 3
            // seconds, and the skipped ticks are lost.
            if (TRUE == Interlocked.Exchange(ref this.isHandlingTick, TRUE)) return;

            try
            {
                this.tickHandler();
            }
            catch { }
            finally
            {
                // Cleared in finally so an exception in the handler cannot block all later ticks.
                Interlocked.Exchange(ref this.isHandlingTick, FALSE);
            }
        }

        public void Restart(bool delayBeforeFirstTick = true)
        {
            this.ThrowIfDisposed();

            this.IsRunning = true;
            // With delayBeforeFirstTick false the first tick is due at once, then every Interval.
            // Calling Restart while running reschedules from now.
            this.timer.Change(delayBeforeFirstTick ? this.Interval : TimeSpan.Zero, this.Interval);
        }

        public void Stop()
        {
            this.ThrowIfDisposed();

            // Puts both due time and period back to infinite.
            this.timer.Change(Infinite, Infinite);
            this.IsRunning = false;
        }
    }
}
