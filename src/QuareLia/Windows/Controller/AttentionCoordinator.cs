using System.Windows.Threading;
using QuareLia.Cloud;
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.Controller;

/// <summary>The account attention window as the coordinator drives it.</summary>
internal interface IAttentionWindowPresenting
{
    /// <summary>Raised with the action the user chose, including closing the window.</summary>
    Action<AttentionActionKind>? OnAction { get; set; }

    void Show(AttentionContent content);

    void Hide();
}

/// <summary>
/// Decides what the account window shows — first what is presented, then what that
/// presentation means.
/// <para>The decision is one pure function of the account's own reads: there is no
/// separate "has this case been shown before" state to drift. The controller only feeds
/// it. One piece of the presentation is user intent rather than account state: a case
/// that stayed on screen is withheld until its condition ends. Withheld-ness is delegated
/// to the <see cref="AttentionPolicy"/> so the re-entry rule cannot be bypassed.</para>
/// </summary>
internal sealed class AttentionCoordinator
{
    // How long after the user stops typing the free quota window may appear.
    // Two seconds reads as a pause; less than that risks a flash under the
    // user's hands.
    internal static readonly TimeSpan QuietPause = TimeSpan.FromSeconds(2);
    // A claim not acknowledged within this time is dropped.
    internal static readonly TimeSpan ClaimLifetime = TimeSpan.FromSeconds(50);
    // A dropped claim is not re-claimed before this time has passed since it was made.
    internal static readonly TimeSpan ClaimHold = TimeSpan.FromSeconds(60);
    private sealed class SettleWindow(int generation, string account)
    {
        internal int Generation { get; } = generation;
        internal string Account { get; } = account;
        internal bool Expired { get; set; }
    }

    private readonly AttentionPolicy policy = new();
    private readonly AuthSession auth;
    private readonly IAttentionWindowPresenting window;
    private readonly Func<DateTimeOffset?> capResetsAt;
    // The cap's positive rhythm answer, at presentation time: whether the cap lifts
    // when the month ends (null when unknown).
    private readonly Func<bool?> capMonthly;
    // Presentation-time quiet check, injected so the quiet pause is
    // unit-testable without sleeping. Production reads the keystroke hook directly.
    private readonly Func<bool> isQuietForFreePopup;
    private (string EventId, string Token, DateTimeOffset? ClaimedAt)? freeClaim;
    private bool claimingFreePopup;
    private bool quietRetryScheduled;
    private bool claimRetryScheduled;
    private AttentionCase? showing;
    // The key of the case a shown Free cap window covers, if any.
    private string? coveredCap;
    // A Free cap window that closed before its claim landed: the claim is dismissed
    // when it arrives.
    private string? closedUnclaimed;
    private bool isSuppressed;
    private readonly TimeSpan settleLimit;
    private readonly Action<TimeSpan, Action> schedule;
    private readonly Func<DateTimeOffset> now;
    private bool restorePending;
    private SettleWindow? settleWindow;
    // Which account the window's Plan cards already answered for. The token is
    // identity alone: which user those decisions were made for.
    private string? planCardsAccount;

    internal AttentionCoordinator(IAttentionWindowPresenting window, AuthSession auth,
        Func<DateTimeOffset?> capResetsAt, Func<bool>? isQuietForFreePopup = null,
        TimeSpan? settleLimit = null, Action<TimeSpan, Action>? schedule = null,
        Func<DateTimeOffset>? now = null, Func<bool?>? capMonthly = null)
    {
        this.window = window;
        this.auth = auth;
        this.capResetsAt = capResetsAt;
        this.isQuietForFreePopup = isQuietForFreePopup
            ?? (() => QuareLia.Windows.Monitoring.KeystrokeInterceptor.SinceLastKeyDown
                > QuietPause);
        this.settleLimit = settleLimit ?? TimeSpan.FromSeconds(3);
        // The dispatcher is the one current where the coordinator is built.
        this.schedule = schedule ?? OnDispatcherAfter(Dispatcher.CurrentDispatcher);
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        this.capMonthly = capMonthly ?? (() => null);
        // The window reports every account action back here; the controller does not wire
        // the actions itself, so the action set cannot drift.
        window.OnAction = Handle;
    }

    /// <summary>
    /// True while presentation is suppressed. Entering suppression ends the current
    /// presentation and closes the window; while suppressed, cases are only observed.
    /// </summary>
    internal bool IsSuppressed
    {
        get => isSuppressed;
        set
        {
            var wasSuppressed = isSuppressed;
            isSuppressed = value;
            if (!value || wasSuppressed) return;
            policy.PresentationEnded();
            Hide();
        }
    }

    /// <summary>
    /// A session end awaiting restore: the account decision settles for its duration.
    /// </summary>
    internal void HoldForRestore() => restorePending = true;

    internal void RestoreFinished() => restorePending = false;

    /// <summary>The condition behind the visible window.</summary>
    internal AttentionCase? CurrentCase => CaseWith(capResetsAt());

    /// <summary>
    /// The condition for a specific reading of the cap's reset time.
    /// </summary>
    private AttentionCase? CaseWith(DateTimeOffset? capResetsAt) =>
        AttentionPresentation.CurrentCase(
            sessionExpired: auth.SessionExpired,
            isSignedIn: auth.IsSignedIn,
            isPro: auth.IsPro,
            capResetsAt: capResetsAt,
            now: now(),
            needsLegalConsent: auth.NeedsLegalConsent,
            freeQuota: auth.Quota,
            entitlementKnown: auth.EntitlementKnown,
            legalStatusKnown: auth.LegalStatusKnown || (settleWindow?.Expired ?? false),
            capMonthly: capMonthly(),
            freeQuotaUnverified: auth.FreeQuotaUnverified);

    /// <summary>
    /// A sign-in without a decided legal status stays unjudged for a bounded moment:
    /// the account decision waits for that fetch, within <c>settleLimit</c>, after which
    /// the status is treated as known.
    /// </summary>
    private bool IsSettling()
    {
        // The hold is armed by the session end itself (HoldForRestore) whatever the
        // current states say: its own fetch has not answered yet.
        var holding = restorePending;
        if (!holding && (!auth.IsSignedIn || auth.LegalStatusKnown))
        {
            settleWindow = null;
            return false;
        }
        // A window left expired by another account does not speak for this one.
        if (settleWindow is { Expired: true } stale && stale.Account != auth.UserId) settleWindow = null;
        if (settleWindow is null)
        {
            // The generation ties each scheduled expiry to the window that armed it; a timer left
            // over from a cleared or replaced window finds a different generation and does
            // nothing.
            var generation = ++settleGeneration;
            settleWindow = new SettleWindow(generation, auth.UserId);
            schedule(settleLimit, () =>
            {
                if (settleWindow is not { } current || current.Generation != generation) return;
                current.Expired = true;
                Reevaluate();
            });
        }
        // Returns true until settleLimit passes (three seconds by default), after which CaseWith
        // treats legal status as known even if the fetch never answered.
        return !settleWindow.Expired;
    }

    // Signed in without a known entitlement while the policy holds a plan card:
    // observe, say nothing.
    private bool IsUndecided(AttentionCase? current) => current is null && auth.IsSignedIn
        && !auth.EntitlementKnown
        && policy.HoldsPlanCard;

    // An undecided read observes without releasing the re-entry hold; any other
    // read is evaluated as already rendered.
    private void Observe(AttentionCase? current)
    {
        if (!IsUndecided(current)) policy.Evaluate(current, presentationBlocked: true);
    }

    private int settleGeneration;

    internal void Reevaluate()
    {
        // A held claim stays valid only while the quota still reports a limit notice for the same
        // event id; a new event or a lifted limit drops it.
        if (freeClaim is (var eventId, _, _) && (auth.Quota?.HasLimitNotice != true || auth.Quota.LimitEventId != eventId))
        {
            freeClaim = null;
            // A claim that is no longer true stops announcing within the poll: close the
            // window this run opened the moment the account stops being exhausted.
            if (showing?.Kind is AttentionKind.FreeQuotaReached)
            {
                Hide();
                policy.PresentationEnded();
            }
        }
        if (auth.UserId != planCardsAccount)
        {
            planCardsAccount = auth.UserId;
            // Plan cards answered for the previous user no longer apply; any window they produced,
            // or a covering cap window, closes before the new account is judged.
            if (policy.ForgetPlanCards() || coveredCap is not null) Hide();
        }
        if (isSuppressed)
        {
            // While suppressed nothing is shown, but the policy still tracks the case so its
            // withholding stays current when suppression lifts.
            if (!IsSettling()) Observe(CurrentCase);
            return;
        }
        if (IsSettling()) return;
        var current = CurrentCase;
        // Returning here keeps the policy's plan-card hold in place until the entitlement answer
        // arrives.
        if (IsUndecided(current)) return;
        // A window open over a covered cap must not outlive the read behind it.
        var key = coveredCap;
        if (key is not null && showing is { } shown)
        {
            if (current?.Key == shown.Key)
            {
                // The cap is the window: the announcement already happened, and a
                // fresh read of the same cap must not print it twice.
                policy.WillPresent(shown);
                coveredCap = null;
            }
            else if (current?.Key == key && CaseWith(capResetsAt: null)?.Key == shown.Key)
            {
                // The covered case still stands and the shown cap still explains it.
                Observe(current);
                return;
            }

            else
            {
                Hide();
            }
        }
        // A first cross still goes through Evaluate(); a case that
        // stayed on screen stays withdrawn until it leaves.
        switch (policy.Evaluate(current, presentationBlocked: false))
        {
            case AttentionTransition.Show(var attentionCase):
                Present(attentionCase);
                break;
            case AttentionTransition.Dismiss:
                Hide();
                break;
        }
    }

    internal void PresentFreeLimitExplanation()
    {
        // Derived from the current state, not from where it was when the write was blocked.
        var current = CurrentCase;
        if (current is null) return;
        // A quota case read without its reset time may turn out to be the Free cap,
        // which is the truth about the plan.
        var attentionCase = current.Kind is AttentionKind.QuotaReached
            ? CaseWith(capResetsAt: null) ?? current
            : current;
        if (attentionCase.Kind is not AttentionKind.FreeQuotaReached) return;
        // A claim that was fetched but not acknowledged within ClaimLifetime (50 s) is dropped
        // here so a stale token is not acknowledged.
        if (freeClaim is (_, _, { } claimedAt) && now() - claimedAt >= ClaimLifetime)
            freeClaim = null;
        var covering = attentionCase != current;
        if (covering)
        {
            policy.PresentationEnded();
        }
        else
        {
            policy.WillPresent(attentionCase);
        }
        Show(attentionCase, covering ? current.Key : null);
        // A claim fetched earlier is acknowledged now that its window is on screen, so no second
        // claim is made.
        if (freeClaim is (var lingering, var lingeringToken, not null))
        {
            Acknowledge(lingering, lingeringToken);
            return;
        }
        // Only one claim request is in flight at a time, and none while a retry after an expired
        // claim is pending.
        if (covering && freeClaim is null && !claimingFreePopup && !claimRetryScheduled)
        {
            // A user gesture against the real cap: claim the announcement for the
            // window now on screen.
            claimingFreePopup = true;
            ClaimForShownFreeAsync(attentionCase);
        }
    }

    private async Task ClaimForShownFreeAsync(AttentionCase free)
    {
        try
        {
            // A null result from the service means no claim was granted; the window already shown
            // stays open unacknowledged.
            if (await auth.ClaimFreePopupAsync() is (var eventId, var ackToken)) Land((eventId, ackToken), free, shown: true);
        }
        finally
        {
            claimingFreePopup = false;
        }
    }

    /// <summary>
    /// A cap's claim in hand. A window open under the same exhaustion acknowledges it; one
    /// closed before the claim arrived dismisses it; otherwise the claim is not landed.
    /// </summary>
    private bool Land((string EventId, string Token) claim, AttentionCase free, bool shown = false)
    {
        if (free.Kind is not AttentionKind.FreeQuotaReached || free.EventId != claim.EventId) return false;
        var open = showing?.Key == free.Key;
        // A window closed before the claim arrived dismisses it, so the service does not keep the
        // notice pending.
        if (!open && closedUnclaimed == free.Key)
        {
            closedUnclaimed = null;
            auth.DismissFreePopupAsync(claim.EventId, claim.Token);
        }

        else if (open | shown)
        {
            Acknowledge(claim.EventId, claim.Token);
        }

        else
        {
            return false;
        }

        return true;
    }

    private void Acknowledge(string eventId, string token)
    {
        freeClaim = (eventId, token, null);
        auth.AcknowledgeFreePopupAsync(eventId, token);
    }

    private void Present(AttentionCase attentionCase)
    {
        if (attentionCase.Kind is AttentionKind.FreeQuotaReached
            && freeClaim is (_, _, var claimedAt)
            && claimedAt is not null)
        {
            var elapsed = now() - claimedAt.Value;
            if (elapsed >= ClaimLifetime)
            {
                freeClaim = null;
                // Between ClaimLifetime and ClaimHold the event is not claimed again. Example:
                // claimed 52 s ago, the retry runs after 60 − 52 + 0.5 = 8.5 s.
                if (elapsed < ClaimHold)
                {
                    policy.PresentationEnded();
                    if (claimRetryScheduled) return;
                    claimRetryScheduled = true;
                    schedule(ClaimHold - elapsed + TimeSpan.FromMilliseconds(500), () =>
                    {
                        claimRetryScheduled = false;
                        Reevaluate();
                    });
                    return;
                }
            }
        }
        if (attentionCase.Kind is AttentionKind.FreeQuotaReached
            && freeClaim is null)
        {
            // Without a claim the window is not shown: the claim is made first, and the
            // case is presented once it lands.
            policy.PresentationEnded();
            if (showing is not null) Hide();
            // Guarding on both flags keeps a single claim attempt alive even when Reevaluate runs
            // repeatedly during the poll.
            if (claimingFreePopup || claimRetryScheduled) return;
            claimingFreePopup = true;
            ClaimThenPresentAsync(attentionCase);
            return;
        }
        // A claim with no timestamp has been acknowledged; the window is still held back until
        // typing pauses for QuietPause.
        if (attentionCase.Kind is AttentionKind.FreeQuotaReached
            && freeClaim is (_, _, null)
            && !isQuietForFreePopup())
        {
            // An acknowledged claim waits for the user to stop typing: the popup holds
            // until the edit goes quiet.
            policy.PresentationEnded();
            if (showing is not null) Hide();
            ScheduleQuietRetry();
            return;
        }

        policy.WillPresent(attentionCase);
        Show(attentionCase);
        // Acknowledging after Show records the claim as shown; the timestamp is cleared so the
        // lifetime check no longer applies.
        if (attentionCase.Kind is AttentionKind.FreeQuotaReached
            && freeClaim is (var eventId, var ackToken, _))
        {
            Acknowledge(eventId, ackToken);
        }
    }

    private void ScheduleQuietRetry()
    {
        if (quietRetryScheduled) return;
        quietRetryScheduled = true;
        schedule(QuietPause, () =>
        {
            quietRetryScheduled = false;
            Reevaluate();
        });
    }

    // Claim and announce. Nothing already on screen is touched while the claim flies.
    private async Task ClaimThenPresentAsync(AttentionCase attentionCase)
    {
        try
        {
            // Quiet is checked before claiming so the claim's lifetime is not spent while the user
            // is still typing.
            if (!isQuietForFreePopup())
            {
                ScheduleQuietRetry();
                return;
            }

            if (await auth.ClaimFreePopupAsync() is not (var eventId, var ackToken) claim) return;
            // A claim that landed on a window is settled there; one that did not is kept
            // only while the condition it was fetched for still stands.
            if (Land(claim, attentionCase) || CurrentCase != attentionCase) return;
            // An unlanded claim is kept with its time, so Present can apply ClaimLifetime and
            // ClaimHold to it.
            freeClaim = (eventId, ackToken, now());
            if (!IsSuppressed) Present(attentionCase);
        }
        finally
        {
            claimingFreePopup = false;
        }
    }

    private void Show(AttentionCase attentionCase, string? coveringCap = null)
    {
        showing = attentionCase;
        coveredCap = coveringCap;
        window.Show(AttentionPresentation.Content(attentionCase, now(),
            free: auth.Plan is AccountPlan.Free && !auth.FreeQuotaUnverified));
    }

    private void Hide()
    {
        showing = null;
        coveredCap = null;
        window.Hide();
    }

    private void Handle(AttentionActionKind kind)
    {
        switch (kind)
        {
            // Both actions hand off (sign-in to the browser, upgrade to the account's
            // plan page), so the window has nothing left to present.
            case AttentionActionKind.SignIn: auth.SignIn(); break;
            case AttentionActionKind.OpenUpgrade: auth.OpenPlanManagement(); break;
        }

        Finish();
    }

    private void Finish()
    {
        // Closing a claimed Free cap window dismisses the claim. An unclaimed one is
        // remembered, so its claim is dismissed when it arrives.
        if (freeClaim is (var eventId, var token, _))
        {
            // Only a Free cap window on screen dismisses the held claim; closing some other case
            // keeps it for later.
            if (showing?.Kind is AttentionKind.FreeQuotaReached)
            {
                freeClaim = null;
                auth.DismissFreePopupAsync(eventId, token);
            }
        }
        else if (showing?.Kind is AttentionKind.FreeQuotaReached) closedUnclaimed = showing.Key;

        // A covering window is the user's answer to one specific cap: closing it
        // dismisses the current case only while it is the shown or the covered one.
        if (coveredCap is null)
        {
            policy.UserDismissed();
        }
        else if (CurrentCase is { } current && (current.Key == showing?.Key || current.Key == coveredCap))
        {
            policy.WillPresent(current);
            policy.UserDismissed();
        }

        Hide();
    }

    /// <summary>
    /// The production <see cref="schedule"/>: run the action on the owner's dispatcher
    /// after the delay.
    /// </summary>
    private static Action<TimeSpan, Action> OnDispatcherAfter(Dispatcher dispatcher) =>
        (delay, action) => Task.Delay(delay)
            .ContinueWith(_ => dispatcher.BeginInvoke(action), TaskScheduler.Default);
}
