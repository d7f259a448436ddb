using QuareLia.Cloud;

namespace QuareLia.Windows.Controller;

/// <summary>
/// The condition behind the account attention window plus its content.
/// </summary>
internal sealed record AttentionCase(
    AttentionKind Kind,
    DateTimeOffset? ResetsAt = null,
    string? EventId = null,
    string? Message = null,
    bool? Monthly = null)
{
    /// <summary>Signed out.</summary>
    internal static AttentionCase SessionExpired { get; } = new(AttentionKind.SessionExpired);

    /// <summary>Entitled, but no statement is accepted yet.</summary>
    internal static AttentionCase LegalConsentNeeded { get; } = new(AttentionKind.LegalConsentNeeded);

    /// <summary>Past the grace period (a grace period is a condition, not this case).</summary>
    internal static AttentionCase SubscriptionInactive { get; } = new(AttentionKind.SubscriptionInactive);

    // The monthly component marks the subscriber case. It is derived from the same
    // reading as <see cref="ResetsAt"/>, never a second poll.
    internal static AttentionCase QuotaReached(DateTimeOffset? resetsAt, bool? monthly = null) =>
        new(AttentionKind.QuotaReached, ResetsAt: resetsAt, Monthly: monthly);

    /// <summary>
    /// The event id becomes part of the key, so each distinct limit event is its own case for
    /// withholding; two readings with different ids never count as the same window.
    /// </summary>
    internal static AttentionCase FreeQuotaReached(string eventId, string message) =>
        new(AttentionKind.FreeQuotaReached, EventId: eventId, Message: message);

    /// <summary>
    /// State identity for withholding and re-presentation. Quota deliberately does not
    /// key on the reset time: the remaining time is polled metadata displayed while the
    /// window is open, and withholding must bind the window, not every refresh of its
    /// countdown. The monthly qualifier does key.
    /// </summary>
    internal string Key => Kind switch
    {
        AttentionKind.SessionExpired => "sessionExpired",
        AttentionKind.LegalConsentNeeded => "legalConsentNeeded",
        AttentionKind.SubscriptionInactive => "subscriptionInactive",
        AttentionKind.QuotaReached => Monthly == true ? "quotaReached:monthly" : "quotaReached",
        AttentionKind.FreeQuotaReached => "freeQuotaReached:" + EventId,
        _ => throw new ArgumentOutOfRangeException(nameof(Kind)),
    };

    /// <summary>True for the conditions that follow from the account's plan.</summary>
    internal bool DependsOnPlan => Kind is AttentionKind.SubscriptionInactive
        or AttentionKind.QuotaReached
        or AttentionKind.FreeQuotaReached;
}

/// <summary>Which account condition the attention window is about.</summary>
internal enum AttentionKind
{
    SessionExpired,
    LegalConsentNeeded,
    SubscriptionInactive,
    QuotaReached,
    FreeQuotaReached,
}
