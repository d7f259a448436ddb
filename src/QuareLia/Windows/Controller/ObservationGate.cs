/*
 * Turns policy and account facts into a single reason string. Checks run in a fixed priority, so
 * the first unmet condition names the result, and Allowed comes back only when every check passes.
 */
namespace QuareLia.Windows.Controller;

/// <summary>
/// The single account/consent decision for live observation.
/// </summary>
internal static class ObservationGate
{
    internal const string Allowed = "allowed";

    internal static string Reason(bool allowedByPolicy, bool configured, bool authInitialized,
        bool setupNeeded, bool signedIn, bool needsLegalConsent, bool canKeepAssistantSession)
    {
        if (!allowedByPolicy) return "outside_allowlist_or_disabled";
        if (!configured) return "backend_configuration_missing";
        if (!authInitialized) return "auth_not_restored";
        if (setupNeeded) return "setup_not_finished";
        if (!signedIn) return "signed_out";
        if (needsLegalConsent) return "legal_consent_required";
        return canKeepAssistantSession ? Allowed : "not_entitled";
    }

    /// <summary>
    /// Reads the configuration, sign-in, consent and entitlement facts from the session.
    /// </summary>
    internal static string Reason(bool allowedByPolicy, bool authInitialized, bool setupNeeded,
        AuthSession session) =>
        Reason(allowedByPolicy, session.IsConfigured, authInitialized, setupNeeded, session.IsSignedIn,
            session.NeedsLegalConsent, session.CanKeepAssistantSession);
}
