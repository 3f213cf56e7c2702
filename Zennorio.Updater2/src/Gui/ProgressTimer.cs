/*
 * Throttles how often download progress is shown. The download reports its latest progress through
 * SetLastProgress, and a System.Threading.Timer copies that value under a lock on each tick and
 * posts onTick to the form's UI thread.
 */
using System;
using System.Threading;
using Zennorio.WinForms.Utils;

namespace Zennorio.Updater2.Gui
{
    /// <summary>
    /// Calls onTick with the last reported progress on the owner's UI thread every Interval
    /// milliseconds, between Start and Stop (both callable from any thread).
    /// </summary>
    internal class ProgressTimer
    {
        private readonly UpdaterForm owner;
        private readonly Action<DownloadProgress> onTick;
        private readonly Timer timer;
        private readonly object syncLock = new object();
        private DownloadProgress lastProgress;

        public ProgressTimer(UpdaterForm owner, Action<DownloadProgress> onTick)
        {
            this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
            this.onTick = onTick ?? throw new ArgumentNullException(nameof(onTick));
            // This constructor creates the timer with infinite due time and period, so it never
            // fires until Start sets them.
            timer = new Timer(_ => Tick());
        }

        public int Interval { get; set; } = 1000;

        /// <summary>
        /// Interval is read only here, so changing it takes effect at the next Start.
        /// </summary>
        public void Start() => timer.Change(Interval, Interval);

        public void Stop() => timer.Change(Timeout.Infinite, Timeout.Infinite);

        public void SetLastProgress(DownloadProgress progress)
        {
            lock (syncLock)
                lastProgress = progress;
        }

        private void Tick()
        {
            DownloadProgress progress;
            // The lock keeps the copy of the multi-field struct whole, even while SetLastProgress
            // writes it on another thread.
            lock (syncLock)
                progress = lastProgress;
            owner.TryBeginInvokeIfRequired(() => onTick(progress));
        }
    }
}
