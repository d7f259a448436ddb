using System.Globalization;

using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Controller;

/// <summary>A single in-product line for the account menu and dialog: a heading and what it means.</summary>
/// <param name="Title">The short, present-tense heading.</param>
/// <param name="Detail">What the line means, written as a complete sentence.</param>
internal sealed record AccountNotice(string Title, string Detail);

/// <summary>One feature's position against its cap, e.g. <c>3/10</c>.</summary>
internal sealed record AccountUsage(string Feature, int Used, int Limit, bool Paused)
{
    /// <summary>Title case for display, from the wire's lower-case name.</summary>
    internal string Title => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(Feature);

    /// <summary>The bare <c>used/limit</c> ratio; the row says what that amounts to.</summary>
    internal string Count => $"{Used}/{Limit}";

    /// <summary>The share of the cap used, clamped to a meter's span.</summary>
    internal double Fraction => Limit <= 0 ? 1 : Math.Clamp((double)Used / Limit, 0, 1);

    /// <summary>How loaded the feature is: full when paused or at the cap, high from 80 percent.</summary>
    internal AccountUsageLevel Level =>
        Paused || Used >= Limit ? AccountUsageLevel.Full
        : Used * 5 >= Limit * 4 ? AccountUsageLevel.High
        : AccountUsageLevel.Normal;
}

/// <summary>Who the account menu shows for one account, and which commands it offers.</summary>
/// <param name="Initials">The avatar's one or two capitals.</param>
/// <param name="PlanLine">The status the control names, e.g. Free plan · resets in 7 days.</param>
/// <param name="Badge">Pro, Free, Trial or Expired; null when the plan is unknown or could not be checked.</param>
/// <param name="Notice">Why suggestions are paused, as its own statement; null when they are not.</param>
/// <param name="Usage">Every capped feature's position on a checked Free plan; empty otherwise.</param>
/// <param name="OffersUpgrade">The plan action reads Upgrade to Pro; false turns it into billing.</param>
/// <param name="CapNotice">Suggestions paused under fair use; null when there is no such pause.</param>
internal sealed record AccountSummary(
    string Initials,
    string PlanLine,
    string? Badge,
    AccountNotice? Notice,
    IReadOnlyList<AccountUsage> Usage,
    bool OffersUpgrade,
    AccountNotice? CapNotice = null)
{
    /// <summary>The status strip's action — Upgrade to Pro on Free, billing on a paid plan.</summary>
    internal string PlanAction => OffersUpgrade ? "Upgrade to Pro" : "Billing";

    /// <summary>The banner's statement: the cap notice first, otherwise the paused notice, with
    /// whether it is the latter.</summary>
    internal (AccountNotice Notice, bool Paused)? Banner =>
        CapNotice is { } cap ? (cap, false) : Notice is { } pausedPage ? (pausedPage, true) : null;

    /// <summary>Builds the summary the control and the dialog show from what the sign-in session
    /// carries.</summary>
    internal static AccountSummary Build(
        AuthSession auth,
        DateTimeOffset now,
        CultureInfo culture,
        TimeZoneInfo zone,
        CapInfo? cap = null) =>
        Build(auth.Plan, auth.Quota, auth.FirstName, auth.LastName, auth.Email, now, culture, zone, cap, auth.FreeQuotaUnverified);

    /// <summary>Builds the summary the control and the dialog show from plan facts.</summary>
    /// <param name="quotaUnverified">A Free plan whose meters could not be trusted — the design's
    /// plan-check failure state: no badge, and neither the stale bar nor a paused verdict from it.</param>
    internal static AccountSummary Build(
        AccountPlan plan,
        FreeQuota? quota,
        string? firstName,
        string? lastName,
        string? email,
        DateTimeOffset now,
        CultureInfo culture,
        TimeZoneInfo zone,
        CapInfo? cap = null,
        bool quotaUnverified = false)
    {
        // Only a checked Free plan shows its quota: one that could not be read or cross-checked is
        // the failure state, with neither the stale bar nor a paused verdict from those meters.
        var shown = plan == AccountPlan.Free && !quotaUnverified && quota is { IsFree: true } ? quota : null;
        // A Free plan whose quota is unverified gets no badge, the same as Checking, Unreadable or
        // None.
        var badge = plan switch { AccountPlan.Pro => "Pro", AccountPlan.Free when !quotaUnverified => "Free", AccountPlan.Trial => "Trial", AccountPlan.Expired => "Expired", _ => (string?)null };

        // The local fair-usage bar; a checked Free plan is also pointed at the upgrade.
        var capNotice = plan is AccountPlan.Free or AccountPlan.Trial or AccountPlan.Pro && cap != null
            ? CapNoticeOf(cap, plan == AccountPlan.Free && !quotaUnverified, now, culture, zone)
            : null;

        // A checked Free plan names its paused features unless the cap notice already explains
        // the pause; without an active plan suggestions are off.
        var notice = plan switch
        {
            AccountPlan.Free when shown is { IsFree: true } sh && capNotice == null => PausedNotice(sh, culture, zone),
            AccountPlan.Expired or AccountPlan.None => new AccountNotice(
                "Suggestions are off",
                "QuareLia needs an active plan to make suggestions."),
            _ => null,
        };

        // Plan line, upgrade offer and usage rows all read quotaUnverified, so a Free plan that
        // failed its check shows the Unreadable line, no meters and no upgrade.
        return new AccountSummary(
            Initials: InitialsOf(firstName, lastName, email),
            PlanLine: PlanLineOf(plan == AccountPlan.Free && quotaUnverified ? AccountPlan.Unreadable : plan, shown?.ResetDate, now, zone),
            Badge: badge,
            Notice: notice,
            Usage: shown == null ? [] : Usages(shown),
            OffersUpgrade: plan == AccountPlan.Free && !quotaUnverified || plan is AccountPlan.Expired or AccountPlan.None,
            capNotice);
    }

    /// <summary>The local fair-usage pause as a statement the banner can carry, naming when
    /// suggestions resume; on a checked Free plan it also names the upgrade.</summary>
    private static AccountNotice? CapNoticeOf(CapInfo cap, bool free, DateTimeOffset now, CultureInfo culture, TimeZoneInfo zone) =>
        cap.ResetsAt <= now
            ? null
            : new AccountNotice(
                AttentionPresentation.CapTitle(cap.ResetsAt, cap.IsMonthly, now),
                $"Suggestions are paused under our fair usage policy.{(free ? " Upgrade to Pro for higher limits." : "")} They come back {AttentionPresentation.ResetPhrase(cap.ResetsAt, now, culture, zone)}.");

    /// <summary>The avatar's initials from the account's name, falling back to the local part of
    /// the e-mail, then to nothing.</summary>
    private static string InitialsOf(string? firstName, string? lastName, string? email)
    {
        var first = Initial(firstName);
        var last = Initial(lastName);
        // Initials come from the name only when one of the two names has a usable character;
        // otherwise the e-mail's local part gives one letter, and with nothing usable the result
        // is the empty string.
        return (first is null && last is null)
            ? Initial(email?.Split('@')[0]) ?? ""
            : first + last;
    }

    /// <summary>The first letter or digit of <paramref name="text"/>, capitalised.</summary>
    private static string? Initial(string? text)
    {
        var value = text ?? "";
        for (var index = 0; index < value.Length; index++)
        {
            var ch = value[index];
            if (char.IsLetterOrDigit(ch))
            {
                // Upper-casing uses the invariant culture so initials do not change with the
                // user's locale.
                return char.ToUpperInvariant(ch).ToString();
            }
        }

        return null;
    }

    /// <summary>
    /// Rows follow FreeQuota.FeatureOrder rather than the dictionary's order, and features with a
    /// missing or null entry are skipped.
    /// </summary>
    private static List<AccountUsage> Usages(FreeQuota quota) =>
        FreeQuota.FeatureOrder
            .Where(feature => quota.Features.GetValueOrDefault(feature) != null)
            .Select(feature => new AccountUsage(feature, quota.Features[feature].Used, quota.Features[feature].Limit, quota.IsPaused(feature)))
            .ToList();

    /// <summary>The status the account menu names: plans by name, the Free plan with its reset
    /// countdown — <c>Free plan · resets in 7 days</c>, <c>Free plan · resets tomorrow</c>,
    /// <c>Free plan · resets today</c> — and neutral words while a plan is being checked or could
    /// not be.</summary>
    private static string PlanLineOf(AccountPlan plan, DateTimeOffset? reset, DateTimeOffset now, TimeZoneInfo zone) => plan switch
    {
        AccountPlan.Pro => "Pro plan",
        AccountPlan.Trial => "Pro trial",
        AccountPlan.Expired => "Subscription expired",
        AccountPlan.None => "No active plan",
        AccountPlan.Checking => "Checking your plan…",
        AccountPlan.Unreadable => "Couldn't check your plan",
        _ => reset is not { } resetAt || resetAt <= now
            ? "Free plan"
            : (TimeZoneInfo.ConvertTime(resetAt, zone).Date - TimeZoneInfo.ConvertTime(now, zone).Date).Days switch
            {
                1 => "Free plan · resets tomorrow",
                > 1 and var days => $"Free plan · resets in {days} days",
                _ => "Free plan · resets today",
            },
    };

    /// <summary>The paused page's line, exactly one statement: which features are paused, and
    /// when they come back.</summary>
    private static AccountNotice? PausedNotice(FreeQuota quota, CultureInfo culture, TimeZoneInfo zone)
    {
        // With no paused feature there is nothing to say, so the Free case leaves Notice null.
        var paused = quota.PausedFeatures;
        if (paused.Count == 0)
        {
            return null;
        }

        // Comparing against the FeatureOrder count treats "every listed feature paused" as all
        // suggestions paused.
        var which = paused.Count == FreeQuota.FeatureOrder.Length
            ? "All suggestions are paused"
            : $"{FreeQuota.CapitalizedList(paused)} suggestions are paused";
        // Here the reset date is not compared with now, so a reset already past is still named by
        // its date.
        var when = quota.ResetDate is { } reset
            ? "on " + TimeZoneInfo.ConvertTime(reset, zone).ToString(MonthDayPattern(culture), culture)
            : "at your next reset";
        // Example: with a reset on 5 March in en-US, the detail reads "They come back Mar 5, or
        // right away with Pro."
        return new AccountNotice(which, $"They come back {when}, or right away with Pro.");
    }

    /// <summary>The culture's month-day pattern with the month name abbreviated.</summary>
    internal static string MonthDayPattern(CultureInfo culture) =>
        culture.DateTimeFormat.MonthDayPattern.Replace("MMMM", "MMM");
}

/// <summary>How close one feature is to its cap, as its meter colours it.</summary>
internal enum AccountUsageLevel
{
    Normal,
    High,
    Full,
}
