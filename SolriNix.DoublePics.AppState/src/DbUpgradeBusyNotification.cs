/*
 * Tracks one schema upgrade step for display: its target version, a percentage while it runs, and
 * the elapsed time once it ends. The stopwatch starts at construction, so Duration is measured
 * from the moment the step was announced.
 */
using SolriNix.Common;
using System;
using System.Diagnostics;
using System.Linq.Expressions;

namespace SolriNix.DoublePics.AppState
{
    public class DbUpgradeBusyNotification : PureNotifyPropertyChangedBase
    {
        /// <summary>
        /// Built once and reused for every Percent change, whereas the Duration setter builds its
        /// expression on each set.
        /// </summary>
        private static readonly Expression<Func<DbUpgradeBusyNotification, double?>> PercentExpression = dubn => dubn.Percent;

        private readonly int targetVersion;
        private Stopwatch sw = Stopwatch.StartNew();
        private TimeSpan? duration;
        private double? percent;

        public DbUpgradeBusyNotification(int targetVersion)
        {
            this.targetVersion = targetVersion;
        }

        public int TargetVersion => this.targetVersion;

        public double? Percent
        {
            get { return this.percent; }
            internal set { this.ChangeAndNotify(ref this.percent, value, PercentExpression); }
        }

        public TimeSpan? Duration
        {
            get { return this.duration; }
            private set { this.ChangeAndNotify(ref this.duration, value, x => x.Duration); }
        }

        internal void NotifyDone()
        {
            // The stopwatch is dropped afterwards, so NotifyDone may be called only once.
            this.Percent = 1;
            this.Duration = this.sw.Elapsed;
            this.sw = null;
        }
    }
}
