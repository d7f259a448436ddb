namespace QuareLia.Windows.Controller;

using System;
using System.Globalization;

/// <summary>The flyout contents of one case (AttentionFlyout.md "The flyout").</summary>
internal sealed record AttentionContent(
    string Symbol,
    string Title,
    string Message,
    AttentionAction Primary,
    AttentionAction? Secondary,
    string? Caption,
    bool ActivatesApp = true);

/// <summary>What an attention flyout's button asks for.</summary>
internal enum AttentionActionKind
{
    SignIn,
    OpenUpgrade,
    Dismiss,
}

/// <summary>One button of an attention flyout, and what it asks Core to do.</summary>
internal sealed record AttentionAction(string Label, AttentionActionKind Kind);

/// <summary>
/// When the attention flyout is shown and when it is not (AttentionFlyout.md "Dismissal
/// and unblocking").
///
/// The rules:
/// <list type="bullet">
/// <item><description>A case is shown once when it arrives.</description></item>
/// <item><description>Dismissing it hides it without changing the case.</description></item>
/// <item><description>While that case remains live, neither a later status push nor
/// another observation brings it back.</description></item>
/// <item><description>When it ends or changes, the flyout is hidden - this is what
/// dismisses the session-expired flyout once the user signs in - and a new
/// case is shown once.</description></item>
/// <item><description>The flyout is not shown while presentation is blocked.</description></item>
/// </list>
///
/// This type owns that decision and its memory. It is a pure state machine over <see cref="AttentionCase"/>
/// values so it can carry the unit tests that cover a behaviour which is otherwise visual.
/// </summary>
internal sealed class AttentionPolicy
{
    /// <summary>The case whose flyout is on screen, if any.</summary>
    private AttentionCase? presented;

    /// <summary>The case the user dismissed - remembered so a push or a poll while that
    /// case is still live does not reopen the flyout (AttentionFlyout.md "While that
    /// case remains live, neither a later status push nor another observation brings
    /// it back").
    ///
    /// Cleared when the case ends or changes (a new case is shown once), and when the
    /// case ends while hidden - so a case that comes back later is new and is shown
    /// once more (AttentionFlyout.md "quota comes back after a later spend" and
    /// "expiry followed by another one").
    /// </summary>
    private AttentionCase? dismissed;

    /// <summary>True while the case on screen - or, when none is, the dismissed one -
    /// depends on the plan.</summary>
    internal bool HoldsPlanCard
    {
        get
        {
            // With no flyout on screen, a dismissed plan-dependent case still counts, so the plan
            // card stays held while the user has only closed the flyout.
            var current = this.presented ?? this.dismissed;
            return current is { DependsOnPlan: true };
        }
    }

    /// <summary>
    /// Forget the shown and the dismissed case where they depend on the plan.
    /// </summary>
    /// <returns>Whether the case on screen depended on the plan and was forgotten.</returns>
    internal bool ForgetPlanCards()
    {
        // The dismissal is dropped whatever the presented case is, so a plan change lets the same
        // case be shown again; only the on-screen case decides the return value.
        if (this.dismissed?.DependsOnPlan == true)
        {
            this.dismissed = null;
        }
        if (this.presented?.DependsOnPlan != true)
        {
            return false;
        }
        this.presented = null;
        return true;
    }

    /// <summary>
    /// What the flyout should do about the current situation now.
    /// </summary>
    /// <param name="current">The case the latest status and local observations imply, or
    /// <see langword="null"/> when nothing warrants the flyout.</param>
    /// <param name="presentationBlocked">True while another surface on screen leaves the
    /// flyout no room to appear.</param>
    internal AttentionTransition Evaluate(AttentionCase? current, bool presentationBlocked = false)
    {
        // Cases are compared by Key rather than by instance, so a repeated push of the same case
        // with a new object is still "the same case".
        var key = current?.Key;

        // A different (or absent) case supersedes what was dismissed, so the next one of
        // that kind is new and shown once (AttentionFlyout.md "quota comes back after a
        // later spend" and "expiry followed by another one").
        if (this.dismissed?.Key != key)
        {
            // This runs before the blocked check on purpose: a case that ends while presentation
            // is blocked still clears its dismissal, so it is shown again if it returns later.
            this.dismissed = null;
        }

        if (presentationBlocked)
        {
            // While blocked, presented is left untouched, so a flyout already on screen is neither
            // hidden nor re-shown; the next unblocked evaluation decides.
            return AttentionTransition.Nothing;
        }

        if (current is null)
        {
            // The case ended: hide its flyout (dismissing the session-expired flyout when
            // the user signs in) and forget both, so a case that comes back is new.
            var wasPresenting = this.presented is not null;
            // Only presented is cleared here; dismissed was already cleared above, because a null
            // case never matches a dismissed key.
            this.presented = null;
            return wasPresenting ? AttentionTransition.Dismissal : AttentionTransition.Nothing;
        }

        // Still in the case on screen or the one the user dismissed: hold the flyout down.
        if (key == this.presented?.Key || key == this.dismissed?.Key)
        {
            // Matching the dismissed key keeps a closed flyout down across pushes and polls;
            // matching the presented key avoids showing the same flyout twice.
            return AttentionTransition.Nothing;
        }

        // A case arrived (or changed): show it once.
        this.presented = current;
        return new AttentionTransition.Show(current);
    }

    /// <summary>Records that the user dismissed the flyout without changing the case.</summary>
    internal void UserDismissed()
    {
        // Calling this with nothing presented sets dismissed to null, which also forgets any
        // earlier dismissal.
        this.dismissed = this.presented;
        this.presented = null;
    }

    /// <summary>Records that the flyout is being shown for <paramref name="current"/>, clearing
    /// a dismissal of that same case.</summary>
    internal void WillPresent(AttentionCase current)
    {
        this.presented = current;
        // Presenting a case explicitly overrides a dismissal of that same key; a dismissal of a
        // different key is kept until Evaluate sees that key change.
        if (this.dismissed?.Key == current.Key)
        {
            this.dismissed = null;
        }
    }

    /// <summary>Records that the flyout's presentation ended for some other reason - it was
    /// resolved or replaced - so the policy does not believe it is still on screen.</summary>
    internal void PresentationEnded()
    {
        this.presented = null;
    }
}

/// <summary>
/// Deciding whether a case is on screen, and what each kind says
/// (AttentionFlyout.md "Status pushes", "The flyout", "The flyout and its page pair").
/// </summary>
internal static class AttentionPresentation
{
    /// <summary>
    /// The attention case the latest state calls for, or nothing when there is no failing
    /// feature to explain.
    ///
    /// Session expiry wins. For a signed-in user whose legal status is not yet known,
    /// nothing is shown; then legal consent (a signed-in user awaiting agreement). Nothing
    /// is shown while signed out or while the entitlement is unknown. A user who is not Pro
    /// and has no Free plan quota gets SubscriptionInactive. Otherwise the per-user quota
    /// is presented only while its reset time is still ahead, so an absent or past time
    /// means the flyout stays down (AttentionFlyout.md "a quota ends").
    ///
    /// A Free plan quota that carries a limit notice with an event id is shown only when it
    /// is verified (AttentionFlyout.md "a confirmation against Core fails").
    ///
    /// <paramref name="capMonthly"/> decides which named limit leads.
    /// </summary>
    internal static AttentionCase? CurrentCase(
        bool sessionExpired,
        bool isSignedIn,
        bool isPro,
        DateTimeOffset? capResetsAt,
        DateTimeOffset now,
        bool needsLegalConsent = false,
        FreeQuota? freeQuota = null,
        bool entitlementKnown = true,
        bool legalStatusKnown = true,
        bool? capMonthly = null,
        bool freeQuotaUnverified = false)
    {
        if (sessionExpired)
        {
            return AttentionCase.SessionExpired;
        }

        // A signed-in user with unknown legal status gets nothing, even with a known quota or
        // plan, so no lower-priority flyout appears before consent is known.
        if (isSignedIn && !legalStatusKnown)
        {
            return null;
        }

        if (isSignedIn && needsLegalConsent)
        {
            return AttentionCase.LegalConsentNeeded;
        }

        // Legal consent is checked before this, so it is shown even when the entitlement is still
        // unknown; everything after this needs a signed-in user with a known entitlement.
        if (!isSignedIn || !entitlementKnown)
        {
            return null;
        }

        // A Free plan quota counts only for non-Pro users; a Pro user's freeQuota is ignored
        // entirely.
        var freePlanCap = !isPro && freeQuota is { IsFree: true } ? freeQuota : null;
        if (!isPro && freePlanCap is null)
        {
            // A non-Pro user without a Free plan quota has no entitlement at all, so this wins
            // over any per-user cap.
            return AttentionCase.SubscriptionInactive;
        }

        // A reset time equal to now counts as past, so the flyout stays down from that instant on.
        if (capResetsAt is { } reset && reset > now)
        {
            return AttentionCase.QuotaReached(reset, capMonthly);
        }

        // The limit notice needs an event id; one without an id is not shown, and an unverified
        // quota is never shown here.
        if (!freeQuotaUnverified && freePlanCap is { HasLimitNotice: true, LimitEventId: { } eventId })
        {
            return AttentionCase.FreeQuotaReached(eventId, freePlanCap.Message);
        }

        return null;
    }

    /// <summary>The flyout's contents for one case, wording from
    /// AttentionFlyout.md "The flyout", using the system culture and zone for any
    /// reset time (AttentionFlyout.md "The moment").</summary>
    /// <param name="free">True when the account is on the Free plan - the
    /// quota-reached wording then names Pro as the way to get more
    /// (QuotaState.md "The attention flyout's wording").</param>
    internal static AttentionContent Content(AttentionCase attentionCase, DateTimeOffset now, bool free = false) =>
        Content(attentionCase, now, CultureInfo.CurrentCulture, TimeZoneInfo.Local, free);

    /// <summary>Testable seam - culture and zone injected, never read from ambient state here.</summary>
    internal static AttentionContent Content(
        AttentionCase attentionCase,
        DateTimeOffset now,
        CultureInfo culture,
        TimeZoneInfo zone,
        bool free = false) => attentionCase.Kind switch
    {
        AttentionKind.SessionExpired => new AttentionContent(
            Symbol: "person.crop.circle",
            Title: "Session expired",
            Message: "You've been signed out. Sign back in to keep QuareLia running.",
            Primary: new AttentionAction("Sign in", AttentionActionKind.SignIn),
            Secondary: new AttentionAction("Later", AttentionActionKind.Dismiss),
            Caption: "Opens in your browser."),

        AttentionKind.LegalConsentNeeded => new AttentionContent(
            Symbol: "person.crop.circle",
            Title: "Agreement needed",
            Message: "QuareLia can't run until you accept our latest terms. Sign in to read them and agree.",
            Primary: new AttentionAction("Sign in", AttentionActionKind.SignIn),
            Secondary: null,
            Caption: "Opens in your browser."),

        AttentionKind.FreeQuotaReached => new AttentionContent(
            Symbol: "sparkles",
            Title: "You reached your monthly Free limit",
            Message: attentionCase.Message ?? "",
            Primary: new AttentionAction("Upgrade to Pro", AttentionActionKind.OpenUpgrade),
            Secondary: new AttentionAction("Not now", AttentionActionKind.Dismiss),
            Caption: null,
            ActivatesApp: false),

        AttentionKind.SubscriptionInactive => new AttentionContent(
            Symbol: "creditcard",
            Title: "Subscription needed",
            Message: "QuareLia needs an active subscription to make suggestions. Subscribe to turn it on.",
            Primary: new AttentionAction("Subscribe", AttentionActionKind.OpenUpgrade),
            Secondary: null,
            Caption: "Opens in your browser."),

        AttentionKind.QuotaReached => new AttentionContent(
            Symbol: "hourglass",
            Title: CapTitle(attentionCase.ResetsAt, attentionCase.Monthly, now),
            Message: "Our fair usage policy restricts excessive AI usage. Each account has a daily and monthly allowance. "
                     + (free ? "Upgrade to Pro for higher limits. " : "")
                     + "It resets " + ResetPhrase(attentionCase.ResetsAt, now, culture, zone) + ".",
            Primary: free
                ? new AttentionAction("Upgrade to Pro", AttentionActionKind.OpenUpgrade)
                : new AttentionAction("Got it", AttentionActionKind.Dismiss),
            Secondary: free
                ? new AttentionAction("Not now", AttentionActionKind.Dismiss)
                : null,
            Caption: null),

        _ => throw new ArgumentOutOfRangeException(nameof(attentionCase))
    };

    /// <summary>
    /// The title for the per-user quota limit (AttentionFlyout.md "The flyout"): the
    /// controller names which limit it met - the monthly wording only for the monthly
    /// limit. When Core does not name it, the reset date decides - within a
    /// day of now it is the daily limit.
    /// </summary>
    internal static string CapTitle(DateTimeOffset? resetsAt, bool? monthly, DateTimeOffset now)
    {
        // An explicit monthly flag always wins. Without it and without a reset time the title is
        // daily. Example: a reset 25 hours out is monthly, 23 hours out is daily, and exactly 24
        // hours is still daily, since the comparison is strict.
        var isMonthly = monthly ?? resetsAt is { } reset && reset - now > TimeSpan.FromDays(1);
        return isMonthly ? "You've hit this month's limit" : "You've hit today's limit";
    }

    /// <summary>
    /// The reset phrase: "today at 9:00 p.m.", "tomorrow at 9:00 p.m." or, further out,
    /// "on October 31 at 9:00 p.m." - the system's abbreviated month-and-day pattern
    /// (AttentionFlyout.md "The flyout"). The first day is judged by the calendar date in
    /// the injected zone - never by a 24-hour span that only names tomorrow while it
    /// falls before midnight.
    /// </summary>
    internal static string ResetPhrase(
        DateTimeOffset? resetsAt, DateTimeOffset now, CultureInfo culture, TimeZoneInfo zone)
    {
        // A missing reset time, or one at or before now, reads as "soon" rather than a past time.
        if (resetsAt is not { } reset || reset <= now)
        {
            return "soon";
        }

        // Both instants go into the same zone before their dates are compared; comparing raw
        // offsets could put them on different calendar days.
        var localReset = TimeZoneInfo.ConvertTime(reset, zone);
        var localNow = TimeZoneInfo.ConvertTime(now, zone);
        return ResetDay(localReset, localNow, culture) + " at "
               + localReset.ToString("t", culture);
    }

    private static string ResetDay(DateTimeOffset reset, DateTimeOffset now, CultureInfo culture)
    {
        // Example: at 23:30 a reset at 00:15 reads "tomorrow at 12:15 a.m." even though it is
        // under an hour away, and a reset 30 hours out at 05:00 two days later reads "on" with a
        // date.
        if (reset.Date == now.Date)
        {
            return "today";
        }

        if (reset.Date == now.Date.AddDays(1))
        {
            return "tomorrow";
        }

        // The system's month-and-day pattern, abbreviated, behind "on "
        // (AttentionFlyout.md "The flyout").
        return "on " + reset.ToString(MonthDayPattern(culture), culture);
    }

    /// <summary>The culture's month-and-day pattern, abbreviated.</summary>
    internal static string MonthDayPattern(CultureInfo culture) =>
        AbbreviatedDateTime.Abbreviate(culture.DateTimeFormat.MonthDayPattern);
}
