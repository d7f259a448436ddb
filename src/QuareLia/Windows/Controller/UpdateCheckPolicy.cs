using System;

namespace QuareLia.Windows.Controller;

/// <summary>
/// Pure decisions for update checks and offers; callers hold all state and clock readings.
/// </summary>
internal static class UpdateCheckPolicy
{
    /// <summary>
    /// Whether a check is due, given when the last check succeeded and when the last one failed. Pure: a negative gap (a clock stepped
    /// backwards) does not count as waiting. Absent both stamps, the check is due.
    /// </summary>
    internal static bool IsDue(DateTimeOffset? lastSuccess, DateTimeOffset? lastFailure, DateTimeOffset now,
        TimeSpan recheckAfter, TimeSpan retryAfterFailure)
    {
        static bool Waiting(DateTimeOffset? stamp, DateTimeOffset now, TimeSpan wait) =>
            stamp is { } at && now - at is { } gap && gap >= TimeSpan.Zero && gap < wait;

        // Both waits must have ended: with recheck 24 h and retry 1 h, a failure 30 min ago blocks
        // even when the last success was 2 days ago.
        return !Waiting(lastSuccess, now, recheckAfter) && !Waiting(lastFailure, now, retryAfterFailure);
    }

    /// <summary>
    /// What a re-check should do with its answer.
    /// </summary>
    internal enum OfferAfterCheck
    {
        None,
        Unchanged,
        Offer,
    }

    /// <summary>
    /// What a re-check does with its answer: nothing when nothing is published, the offer was refused, or the published build is
    /// withdrawn; unchanged when that build is already shown; otherwise a new offer.
    /// </summary>
    internal static OfferAfterCheck OfferAfter(
        (int Build, string Sha256)? published, bool refused, (int Build, string Sha256)? withdrawn, (int Build, string Sha256)? offered)
    {
        // Refusal blocks every build, not just the refused one; a withdrawal blocks only the exact
        // build and checksum pair.
        if (published is not var (build, sha256) || refused || IsWithdrawn(build, sha256, withdrawn))
        {
            return OfferAfterCheck.None;
        }

        return IsShown(build, sha256, offered) ? OfferAfterCheck.Unchanged : OfferAfterCheck.Offer;
    }

    /// <summary>
    /// Whether a re-check takes a showing offer down first — not while an install is running.
    /// </summary>
    internal static bool TakesDownOffer(bool offerShowing, bool installing) => offerShowing && !installing;

    /// <summary>
    /// Whether turning automatic updates on installs an offer already on screen: only on the off-to-on change, with an offer showing
    /// and no install already running.
    /// </summary>
    internal static bool InstallsOnOptIn(bool wasOn, bool isOn, bool offerShowing, bool installing) =>
        isOn && !wasOn && offerShowing && !installing;

    /// <summary>
    /// Whether updating is stuck: the offer was refused and at least three distinct builds failed to install.
    /// </summary>
    internal static bool IsStuck(bool refused, int distinctFailedBuilds) => refused && distinctFailedBuilds >= 3;

    /// <summary>
    /// Whether the app may update: only while neither the app nor the model is on probation.
    /// </summary>
    internal static bool MayUpdateApp(bool appOnProbation, bool modelOnProbation) => !appOnProbation && !modelOnProbation;

    /// <summary>Whether the given build and checksum are the withdrawn ones.</summary>
    internal static bool IsWithdrawn(int build, string sha256, (int Build, string Sha256)? withdrawn) =>
        IsSameOffer(build, sha256, withdrawn);

    /// <summary>Whether the given build and checksum are the ones already shown.</summary>
    internal static bool IsShown(int build, string sha256, (int Build, string Sha256)? shown) =>
        IsSameOffer(build, sha256, shown);

    private static bool IsSameOffer(int build, string sha256, (int Build, string Sha256)? offer) =>
        offer is var (offeredBuild, offeredSha256) && offeredBuild == build
        && string.Equals(offeredSha256, sha256, StringComparison.OrdinalIgnoreCase);
}
