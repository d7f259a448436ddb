#nullable enable

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace QuareLia.Windows.Controller
{
    /// <summary>
    /// Diagnostic heartbeat: while armed, it posts a no-op to the UI dispatcher
    /// at Input priority every 100 ms and logs how long it waited — a
    /// phase=ui_stall line for any wait above 50 ms, plus a phase=ui_stall_summary
    /// line every minute with the sample count, stall count, p95, and worst value.
    /// Armed only while the log is on. Stop it with Dispose.
    /// </summary>
    internal sealed class UiStallProbe : IDisposable
    {
        /// <summary>Threshold for a logged stall, milliseconds.</summary>
        internal const double StallMilliseconds = 50.0;

        /// <summary>Heartbeat cadence.</summary>
        private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(100);

        /// <summary>Summary window.</summary>
        private static readonly TimeSpan SummaryInterval = TimeSpan.FromSeconds(60);

        /// <summary>UI dispatcher.</summary>
        private readonly Dispatcher dispatcher;

        /// <summary>Fires the next heartbeat.</summary>
        private readonly System.Threading.Timer timer;

        /// <summary>0 when no heartbeat is pending, 1 while one is outstanding.</summary>
        private int pending;

        /// <summary>Set by Dispose; stops the heartbeats.</summary>
        private bool disposed;

        /// <summary>Guards the accumulators.</summary>
        private readonly object sync = new();

        /// <summary>Wait times since the last summary.</summary>
        private readonly List<double> waits = new();

        /// <summary>Start of the current summary window.</summary>
        private long summaryStarted = Stopwatch.GetTimestamp();

        private UiStallProbe(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
            // First tick after one interval, not at once, so no sample exists for the first 100
            // ms.
            timer = new System.Threading.Timer(_ => Post(), null, Interval, Interval);
        }

        /// <summary>
        /// Starts the heartbeat when the log is on and returns null otherwise.
        /// </summary>
        internal static UiStallProbe? StartIfLogging(Dispatcher dispatcher)
        {
            return !DebugLog.IsEnabled ? null : new(dispatcher);
        }

        /// <summary>Posts one no-op, unless one is already outstanding.</summary>
        private void Post()
        {
            // The exchange lets at most one no-op be queued at a time: during a long stall ticks
            // are dropped rather than piling up, so one stall yields one long sample, not many.
            if (Volatile.Read(ref disposed) || Interlocked.Exchange(ref pending, 1) == 1)
            {
                return;
            }

            // Captured before queueing, so the measured span covers the whole
            // backlog ahead of the no-op.
            var posted = Stopwatch.GetTimestamp();
            try
            {
                // A straggler after shutdown fails to queue and is caught.
                dispatcher.InvokeAsync(() =>
                {
                    double wait = Stopwatch.GetElapsedTime(posted).TotalMilliseconds;
                    // Cleared before recording so the next tick can post even if logging is slow.
                    Volatile.Write(ref pending, 0);
                    Record(wait);
                }, DispatcherPriority.Input);
            }
            catch (Exception e) when (e is InvalidOperationException or TaskCanceledException)
            {
                // A post that failed to queue must release the flag, or no heartbeat would ever
                // post again.
                Volatile.Write(ref pending, 0);
            }
        }

        /// <summary>
        /// Logs a wait above the stall threshold, and a summary once per window.
        /// </summary>
        private void Record(double wait)
        {
            if (wait > StallMilliseconds)
            {
                DebugLog.Benchmark(() => $"phase=ui_stall wait_ms={FormatMilliseconds(wait)}");
            }

            double[]? summary = null;
            lock (sync)
            {
                waits.Add(wait);
                // The window closes only when a sample arrives, so a long stall stretches it past
                // 60 s.
                if (Stopwatch.GetElapsedTime(summaryStarted) >= SummaryInterval)
                {
                    summary = waits.ToArray();
                    waits.Clear();
                    summaryStarted = Stopwatch.GetTimestamp();
                }
            }

            if (summary is null)
            {
                return;
            }

            Array.Sort(summary);
            // Nearest-rank p95: with 600 samples, ceil(570)-1 gives index 569; with 1 sample,
            // index 0. The array is never empty because the current wait was just added.
            var p95 = summary[Math.Min(summary.Length - 1, (int)Math.Ceiling(summary.Length * 0.95) - 1)];
            var stalls = summary.Count(value => value > StallMilliseconds);
            DebugLog.Benchmark(() => "phase=ui_stall_summary " +
                $"count={summary.Length} stalls={stalls} p95_ms={FormatMilliseconds(p95)} " +
                $"max_ms={FormatMilliseconds(summary[^1])}");
        }

        /// <summary>
        /// Stops the heartbeat. Already-queued operations still drain.
        /// </summary>
        public void Dispose()
        {
            // The flag stops new posts from a tick already running; disposing the timer alone
            // would not.
            Volatile.Write(ref disposed, true);
            timer.Dispose();
        }

        /// <summary>Milliseconds with one decimal, culture-invariant.</summary>
        internal static string FormatMilliseconds(double value)
        {
            return value.ToString("F1", CultureInfo.InvariantCulture);
        }
    }
}
