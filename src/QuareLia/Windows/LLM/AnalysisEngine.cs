namespace QuareLia.Windows.LLM;
using System;

// Reset countdown formatting and recheck scheduling, split out as pure functions.
internal static class CapReset
{
    internal enum Unit { Minutes, Hours, Days }

    /// <summary>Largest unit that keeps the count readable: "20 days" not "480 hours". Rounds to nearest, floor 1.</summary>
    internal static (int Count, Unit Unit) Countdown(DateTimeOffset resetsAt, DateTimeOffset now)
    {
        double seconds = (resetsAt - now).TotalSeconds;
        // A reset already passed, or due now, still reads as one minute so the countdown never
        // shows zero or a negative count.
        if (seconds <= 0) return (1, Unit.Minutes);
        if (seconds < 3600)
        {
            int minutes = Math.Max(1, Round(seconds / 60));
            // Rounding can lift the count to 60, for example 3590 seconds gives 60 minutes, which
            // is shown as one hour instead.
            return minutes < 60 ? (minutes, Unit.Minutes) : (1, Unit.Hours);
        }
        if (seconds < 86400)
        {
            int hours = Round(seconds / 3600);
            // Likewise 86000 seconds rounds to 24 hours and is promoted to one day.
            return hours < 24 ? (hours, Unit.Hours) : (1, Unit.Days);
        }
        return (Math.Max(1, Round(seconds / 86400)), Unit.Days);
    }

    /// <summary>Recheck half a second past the reset; never sooner than half a second, capped at one minute.</summary>
    internal static TimeSpan RecheckDelay(DateTimeOffset resetsAt, DateTimeOffset now)
        => TimeSpan.FromSeconds(Math.Min(60, Math.Max(0.5, (resetsAt - now).TotalSeconds + 0.5)));

    /// <summary>
    /// Away-from-zero rounding sends halves upward, so 90 seconds reads as two minutes rather than
    /// banker's rounding down.
    /// </summary>
    private static int Round(double value) => (int)Math.Round(value, MidpointRounding.AwayFromZero);
}

/// <summary>Which cap the provider reported, and when it resets.</summary>
internal sealed record CapInfo(string Kind, DateTimeOffset ResetsAt)
{
    /// <summary>
    /// Exact, case-sensitive match; any other Kind string counts as not monthly.
    /// </summary>
    internal bool IsMonthly => Kind == "monthly";
}
