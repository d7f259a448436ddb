namespace QuareLia.Windows.Controller;

/// <summary>
/// Whether the title-bar session indicator needs to show an attention state.
/// Pure, so the order of the checks is unit-testable.
/// </summary>
static class MenuBarAttention
{
    /// <param name="sessionExpired">The session has expired.</param>
    /// <param name="isSignedIn">Credentials are installed.</param>
    /// <param name="isPro">The account is on the paid plan.</param>
    /// <param name="capActive">The usage allowance has been used up.</param>
    /// <param name="onboardingComplete">The first-run guide is finished.</param>
    /// <param name="modelUnavailable">The assessment model is not available.</param>
    /// <param name="hasStoredSession">A session was held before this launch.</param>
    /// <param name="legalConsentNeeded">The signed-in user has not yet agreed to the legal terms.</param>
    /// <param name="entitlementKnown">An entitlement read has succeeded for this credential.</param>
    /// <param name="entitlementReadFailed">The last entitlement read was refused without an answer.</param>
    /// <param name="reconnecting">A reconnect of a held session is pending or failed.</param>
    /// <param name="freeQuotaUnverified">The free usage allowance could not be verified.</param>
    internal static bool NeedsAttention(bool sessionExpired, bool isSignedIn, bool isPro, bool capActive,
        bool onboardingComplete = false, bool modelUnavailable = false, bool hasStoredSession = true,
        bool legalConsentNeeded = false,
        bool entitlementKnown = true, bool entitlementReadFailed = false,
        bool reconnecting = false, bool freeQuotaUnverified = false) =>
        sessionExpired
        // Signed in but the legal terms are not yet agreed.
        || (isSignedIn && legalConsentNeeded)
        // The first-launch no-token reminder, once onboarding is done.
        || (onboardingComplete && !isSignedIn && !hasStoredSession)
        // A held session that is being reconnected.
        || (onboardingComplete && !isSignedIn && reconnecting)
        // The assessment model is not available, whatever the sign-in state.
        || modelUnavailable
        // The free-plan upgrade remedy only once the plan is known.
        || (isSignedIn && !isPro && entitlementKnown)
        // The plan could not be read at all.
        || (isSignedIn && !entitlementKnown && entitlementReadFailed)
        || (isSignedIn && freeQuotaUnverified)
        || (isSignedIn && capActive);
}
