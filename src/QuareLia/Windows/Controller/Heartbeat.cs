using System.Globalization;
using System.Text;
using System.Threading;

namespace QuareLia.Windows.Controller;

/// <summary>
/// The beat the app leaves in a temp file while its UI thread answers, for the crash watchdog
/// twin to read: "pid uptime", the uptime in milliseconds at which the UI thread last ran a posted
/// callback. A beat that stops moving is how the twin tells a frozen app from a busy one.
/// </summary>
internal static class Heartbeat
{
    private const string Prefix = "quarelia-beat-";
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

    /// <summary>The beat file of the process with this id.</summary>
    internal static string PathFor(int pid)
        => Path.Combine(Path.GetTempPath(), Prefix + pid.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Milliseconds since the system started: one clock for the app and its twin, which a change of
    /// the wall clock does not move.
    /// </summary>
    internal static long UptimeNow() => Environment.TickCount64;

    /// <summary>Deletes the beat files of processes that no longer exist.</summary>
    internal static void SweepOrphans()
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(Path.GetTempPath(), Prefix + "*"))
            {
                if (int.TryParse(Path.GetFileName(file).AsSpan(Prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var pid)
                    && !ProcessTable.Exists(pid))
                {
                    AppUpdater.TryDelete(file);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Starts beating for this process: every second a callback is posted to the UI thread, and
    /// the time it last ran is written to <see cref="PathFor"/>. Dispose stops it and removes the file.
    /// </summary>
    internal static IDisposable Start(SynchronizationContext ui) => new Writer(ui, PathFor(Environment.ProcessId));

    private sealed class Writer : IDisposable
    {
        private readonly SynchronizationContext ui;
        private readonly string path;
        private readonly Timer timer;
        private long answeredAt = UptimeNow();
        private bool stopped;

        internal Writer(SynchronizationContext ui, string path)
        {
            this.ui = ui;
            this.path = path;
            timer = new Timer(_ => Tick(), null, TimeSpan.Zero, Interval);
        }

        private void Tick()
        {
            if (Volatile.Read(ref stopped))
            {
                return;
            }

            // The file carries the last time the UI thread answered, not the time of this tick: a
            // frozen UI thread leaves it where it was.
            ui.Post(_ => Volatile.Write(ref answeredAt, UptimeNow()), null);
            var line = Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + " "
                + Volatile.Read(ref answeredAt).ToString(CultureInfo.InvariantCulture);
            try
            {
                using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                file.Write(Encoding.ASCII.GetBytes(line));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        public void Dispose()
        {
            Volatile.Write(ref stopped, true);
            timer.Dispose();
            AppUpdater.TryDelete(path);
        }
    }
}
