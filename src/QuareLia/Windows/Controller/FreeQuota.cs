/*
 * Holds one server-reported usage snapshot for the Free plan and derives from it which features
 * are paused, whether to warn, whether a limit notice applies, and the text shown to the user.
 * Supersedes decides whether a newly received snapshot should replace the one already held.
 * AbbreviatedDateTime formats the reset moment with a shortened form of the culture's long date
 * pattern. FreeQuotaStore keeps the latest snapshot as JSON per environment and user, plus a
 * sidecar file holding the last dismissed limit event id. Storage failures are swallowed: Load
 * returns null and Dismissed returns false.
 */
using System.IO;
using System.Text.Json;

namespace QuareLia.Windows.Controller;

/// Server-authoritative Free usage.
internal sealed record FreeQuota(
    string AccountId,
    string Plan,
    bool CanGenerate,
    string? Reason,
    string PolicyVersion,
    string? PeriodId,
    DateTimeOffset? PeriodStart,
    DateTimeOffset? PeriodEnd,
    DateTimeOffset ServerTime,
    Dictionary<string, FreeMeter> Features,
    bool Blocked,
    string Scope,
    string? TriggerFeature,
    DateTimeOffset? BlockedAt,
    int Revision,
    int EntitlementRevision,
    string? LimitEventId,
    string? FinalSuggestionId)
{
    /// <summary>
    /// A payload without features throws JsonException during deserialization instead of leaving a
    /// null dictionary, and Load turns that into null.
    /// </summary>
    public Dictionary<string, FreeMeter> Features { get; init; } = Features ?? throw new JsonException("The quota has no features.");

    /// <summary>
    /// This order sets the order of meter lines and paused lists, and its length is the count
    /// MessageFor treats as all features.
    /// </summary>
    internal static readonly string[] FeatureOrder = ["proactive", "completion", "correction", "rephrase"];
    internal bool IsFree => Plan is "free";
    /// <summary>
    /// Only Free quotas pause. A feature with no meter is never paused, and the meter's own flag
    /// wins, falling back to the quota-wide Blocked when that flag is null.
    /// </summary>
    internal bool IsPaused(string feature) => IsFree && Features.GetValueOrDefault(feature) is { } meter && (meter.Paused ?? Blocked);
    internal IReadOnlyList<string> PausedFeatures => [.. FeatureOrder.Where(IsPaused)];
    /// <summary>
    /// A notice needs an event id and either a full block or a paused trigger feature.
    /// </summary>
    internal bool HasLimitNotice => LimitEventId is not null && (Blocked || TriggerFeature is { } feature && IsPaused(feature));
    internal bool PermitsFinalDelivery => IsFree && Blocked && Reason is null or "FREE_MONTHLY_LIMIT_REACHED";
    /// <summary>
    /// Warns at 80% without division: with a limit of 50, 40 used gives 200 &gt;= 200 and warns,
    /// while 39 gives 195 and does not.
    /// </summary>
    internal bool Warning => IsFree && !Blocked && FeatureOrder.Any(feature => !IsPaused(feature) && Features.GetValueOrDefault(feature) is { } meter && meter.Used * 5 >= meter.Limit * 4);

    /// <summary>
    /// Entitlement revision decides first. Within one period, the revision decides next, and an
    /// unblocked Free snapshot cannot replace a blocked one of equal revision. Otherwise the server
    /// time decides, and equal times accept the newer snapshot.
    /// </summary>
    internal bool Supersedes(FreeQuota? previous)
    {
        if (previous is null) return true;
        if (EntitlementRevision != previous.EntitlementRevision) return EntitlementRevision > previous.EntitlementRevision;
        if (PeriodId == previous.PeriodId)
        {
            if (Revision != previous.Revision) return Revision > previous.Revision;
            if (previous.Blocked && IsFree && !Blocked) return false;
        }
        return ServerTime >= previous.ServerTime;
    }

    internal DateTimeOffset? ResetDate => PeriodEnd;
    /// Portable meter lines.
    internal IEnumerable<string> MeterLines() => Meters().Select(meter => meter.Line);

    internal IEnumerable<(string Line, bool Paused)> Meters()
    {
        foreach (var key in FeatureOrder)
            if (Features.GetValueOrDefault(key) is { } meter)
            {
                var paused = IsPaused(key);
                // A paused completion meter at 12 of 50 yields "Completion: 12/50 · Paused".
                yield return ($"{char.ToUpperInvariant(key[0]) + key[1..]}: {meter.Used}/{meter.Limit}{(paused ? " · Paused" : "")}", paused);
            }
    }

    internal string Message => MessageFor(System.Globalization.CultureInfo.CurrentCulture, TimeZoneInfo.Local);

    internal string MessageFor(System.Globalization.CultureInfo culture, TimeZoneInfo zone)
    {
        var paused = PausedFeatures;
        if (!Blocked && paused.Count == 0) return Warning ? "Each Free limit pauses only its own feature." : "Your monthly Free allowance";
        var all = Blocked || paused.Count == FeatureOrder.Length;
        // Only a server-supplied trigger can speak for every pause.
        var focus = TriggerFeature is { } trigger && (all || paused.Contains(trigger)) ? trigger : all ? "writing" : paused[^1];
        // Falls back to 0 when Features has no entry under the focus name.
        var limit = Features.GetValueOrDefault(focus)?.Limit ?? 0;
        // English text with culture-owned date inflection and calendar.
        var reset = ResetDate is { } date ? AbbreviatedDateTime.Format(date, culture, zone) : "your next reset";
        return $"You used all {limit} {focus} suggestions. {(all ? "All four writing features are paused" : PausedSentence(paused))} until {reset}. Upgrade to Pro to continue now.";
    }

    internal static string PausedSentence(IReadOnlyList<string> paused)
    {
        var text = CapitalizedList(paused);
        // Given correction and rephrase, this gives "Correction and rephrase are paused", and an
        // empty list gives an empty string.
        return text.Length == 0 ? "" : text + (paused.Count > 1 ? " are paused" : " is paused");
    }

    internal static string CapitalizedList(IReadOnlyList<string> features)
    {
        var text = List(features);
        return text.Length == 0 ? "" : char.ToUpperInvariant(text[0]) + text[1..];
    }

    private static string List(IReadOnlyList<string> features) => features.Count switch
    { 0 => "", 1 => features[0], _ => string.Join(", ", features.Take(features.Count - 1)) + " and " + features[^1] };
}

/// The localized long-date pattern carries its own separator; the weekday name
/// and a trailing separator are removed, month and day are abbreviated.
internal static class AbbreviatedDateTime
{
    internal static string Format(DateTimeOffset value, System.Globalization.CultureInfo culture, TimeZoneInfo zone)
    {
        // Converting first makes both the date and the time read in the given zone.
        var local = TimeZoneInfo.ConvertTime(value, zone);
        return local.ToString(DatePattern(culture), culture) + " at " + local.ToString("t", culture);
    }

    /// <summary>
    /// For the pattern "dddd, MMMM d, yyyy" the weekday and its separator become a space, leaving
    /// "MMMM d, yyyy", then "MMM d, yyyy".
    /// </summary>
    internal static string DatePattern(System.Globalization.CultureInfo culture) =>
        Abbreviate(System.Text.RegularExpressions.Regex.Replace(culture.DateTimeFormat.LongDatePattern, @"\s*dddd[,.]?\s*", " ").Trim()).Trim(' ', ',');

    internal static string Abbreviate(string pattern) =>
        System.Text.RegularExpressions.Regex.Replace(pattern.Replace("MMMM", "MMM"), @"(?<!d)dd(?!d)", "d");
}

/// Small serialized snapshot of the latest FreeQuota, one file per environment and user.
internal sealed class FreeQuotaStore(string environment, string userId, string? scheme = null)
{
    /// <summary>
    /// The name is the hex SHA-256 of environment and user id joined by a newline, so each pair
    /// maps to one file without the raw ids appearing in the path.
    /// </summary>
    private readonly string path = AppPaths.Combine("Quota", scheme ?? AppURLScheme.Current,
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{environment}\n{userId}"))) + ".json");

    internal string FilePath => path;

    internal FreeQuota? Load()
    {
        try { return JsonSerializer.Deserialize<FreeQuota>(File.ReadAllText(path)); } catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    internal void Save(FreeQuota quota)
    {
        // A failed write leaves any older snapshot in place.
        try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, JsonSerializer.Serialize(quota)); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    internal bool Dismissed(string eventId)
    {
        // Only the last dismissed id is kept, so a different event id makes the notice eligible
        // again.
        try { return File.ReadAllText(path + ".dismissed") == eventId; } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    internal void Dismiss(string eventId)
    {
        try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path + ".dismissed", eventId); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
