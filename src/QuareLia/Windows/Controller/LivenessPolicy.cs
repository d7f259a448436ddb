using System.Globalization;
using System.Text;

namespace QuareLia.Windows.Controller;

/// <summary>
/// Pure judgement of the app's heartbeat for the crash watchdog: whether the app is frozen, whether
/// the watchdog itself was paused, and whether a hang restart is allowed again.
/// </summary>
internal static class LivenessPolicy
{
    /// <summary>A poll returning this many times later than asked means the watcher itself was stopped.</summary>
    private const int PauseFactor = 5;

    internal enum Verdict
    {
        /// <summary>Nothing to judge yet: still settling, suspended on purpose, or no beat to read.</summary>
        Unknown,
        Alive,
        Frozen,
    }

    /// <summary>
    /// The beat file's "pid uptime" text, or null when it is not a whole beat of this process: a
    /// beat left by another process that reused the file is no beat of this one.
    /// </summary>
    internal static Supervisor.Beat? Decode(ReadOnlySpan<byte> bytes, int pid)
    {
        var parts = Encoding.ASCII.GetString(bytes).Trim().Split(' ');
        return parts.Length == 2
            && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var beater) && beater == pid
            && long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var at)
                ? new Supervisor.Beat(at)
                : null;
    }

    /// <summary>
    /// Frozen only when the process has been watched past the settle window and its UI thread has
    /// not answered for <paramref name="frozenAfterSeconds"/>; an app that never beat is not judged.
    /// </summary>
    internal static Verdict Decide(Supervisor.Beat? beat, long now, int watchedForSeconds, bool suspended,
        int frozenAfterSeconds, int settleSeconds)
    {
        if (suspended || watchedForSeconds < settleSeconds || beat is null)
        {
            return Verdict.Unknown;
        }

        return now - beat.At >= frozenAfterSeconds * 1000L ? Verdict.Frozen : Verdict.Alive;
    }

    /// <summary>Whether a gap between two polls, in milliseconds, says the watcher was itself paused.</summary>
    internal static bool WasPaused(long gapMilliseconds, TimeSpan poll)
        => gapMilliseconds > poll.TotalMilliseconds * PauseFactor;

    /// <summary>Whether a hang restart may follow the last one, in Unix seconds; a clock set back does not count as waiting.</summary>
    internal static bool MayRestart(long? lastRestart, long now, int lockoutSeconds)
        => lastRestart is not { } at || now < at || now - at >= lockoutSeconds;
}
