using System.Text.Json.Serialization;

namespace QuareLia.Windows.Controller;

/// <summary>
/// A paused continuation's save-file record: where it ends, and how to tell whether
/// that time has arrived.
/// </summary>
public readonly record struct PauseUntil
{
    [JsonConstructor]
    public PauseUntil(DateTimeOffset? deadline)
    {
        Deadline = deadline;
    }

    public DateTimeOffset? Deadline { get; init; }

    /// <summary>
    /// Paused until turned off.
    /// </summary>
    public static PauseUntil Indefinite { get; } = new(null);

    /// <summary>Paused until the given moment.</summary>
    public static PauseUntil Until(DateTimeOffset deadline) => new(deadline);

    /// <summary>Whether the pause holds at <paramref name="now"/>.</summary>
    public bool IsActive(DateTimeOffset now) => Deadline is not { } deadline || deadline > now;

    /// <summary>
    /// The pause as words for a panel label, read relative to <paramref name="now"/>: "indefinitely",
    /// "until midnight", or "until 4:30 PM" (with a date, when the moment is not today).
    /// </summary>
    public string StatusDescription(DateTimeOffset now)
    {
        if (Deadline is not { } deadline)
        {
            return "indefinitely";
        }

        var local = deadline.ToLocalTime();
        // Any deadline at local 00:00 reads as midnight, whatever its date.
        if (local.Hour == 0 && local.Minute == 0)
        {
            return "until midnight";
        }

        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // The date is shown only when the deadline falls on a different local day from now.
        string when = local.Date == now.ToLocalTime().Date
            ? local.ToString(culture.DateTimeFormat.ShortTimePattern, culture)
            : local.ToString($"{culture.DateTimeFormat.ShortDatePattern}, {culture.DateTimeFormat.ShortTimePattern}", culture);
        return $"until {when}";
    }
}

/// <summary>
/// The pause durations as moments, fixed when the pause starts.
/// </summary>
public static class PauseDurations
{
    /// <summary>Where a pause of this length, started <paramref name="now"/>, runs out.</summary>
    public static PauseUntil Resolve(this PauseDuration duration, DateTimeOffset now) =>
        duration switch
        {
            PauseDuration.Indefinite => PauseUntil.Indefinite,
            PauseDuration.OneHour => PauseUntil.Until(now.AddHours(1)),
            PauseDuration.Today => PauseUntil.Until(NextLocalMidnight(now)),
            _ => PauseUntil.Indefinite,
        };

    private static DateTimeOffset NextLocalMidnight(DateTimeOffset now)
    {
        var local = now.ToLocalTime();
        // Starts at local midnight under today's offset, then moves forward a day.
        var midnight = new DateTimeOffset(local.Date, local.Offset).AddDays(1);
        var zone = TimeZoneInfo.Local;
        // The offset is taken again at the new midnight, since a daylight saving change may fall
        // on that day; on 23- or 25-hour days the result still falls on local 00:00.
        return new DateTimeOffset(midnight.DateTime, zone.GetUtcOffset(midnight.DateTime));
    }
}

/// <summary>The pause lengths the menus offer.</summary>
public enum PauseDuration
{
    OneHour,
    Today,
    Indefinite,
}
