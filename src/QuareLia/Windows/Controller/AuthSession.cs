using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Controller;

/// <summary>Owns one QuareLia Windows install's account and restores it when it starts.</summary>
internal sealed partial class AuthSession
{
    /// <summary>
    /// A sign-in that is currently pending: the callback must carry what was stored.
    /// </summary>
    /// <param name="Pkce">The verifier and the state.</param>
    /// <param name="StartedAt">Wall-clock start, compared against the attempt lifetime.</param>
    /// <param name="StartedTicks">Monotonic start in milliseconds, so a changed clock cannot stretch the lifetime.</param>
    internal sealed record SignInAttempt(PkcePair Pkce,
                                         DateTimeOffset StartedAt,
                                         long StartedTicks);

    /// <summary>How long a started sign-in may still be answered.</summary>
    internal static readonly TimeSpan AttemptLifetime = TimeSpan.FromMinutes(15);

    /// <summary>How old the last allowance read may be before a suggestion asks again.</summary>
    internal static readonly TimeSpan QuotaRefreshInterval = TimeSpan.FromSeconds(60);

    private const int MaximumAttempts = 3;

    private readonly ITokenStore tokenStore;
    private readonly BackendClient? client;
    private readonly Uri? webAppUri;
    private readonly Action<Uri> openUri;
    private readonly InstallIdentity? installIdentity;
    private readonly ProfileNameStore? profileNames;
    private string? installId;
    private readonly Func<DateTimeOffset> now;
    private readonly Func<long> ticks;
    private readonly TimeSpan entitlementLifetime;
    private readonly TimeSpan outageRetryInterval;
    private readonly SignedInIdentityStore identityStore;
    private readonly Action<string>? clearUsageCap;
    private readonly Thread ownerThread = Thread.CurrentThread;
    private readonly Lock refreshSync = new();
    private Task? inFlightRefresh;
    private string? accessToken;

    /// <summary>The last transient refresh failure reported, so a sustained outage logs once.</summary>
    private string? refreshFailure;
    private bool outageRetryLogged;
    private bool tokenUnreadable;
    private DateTimeOffset lastOutageRetry = DateTimeOffset.MinValue;
    private DateTimeOffset? lastSignInRequest;
    private int refreshing;
    private int loadingProfile;
    private int exchangesInFlight;
    private int signInGeneration;
    private int signInRequests;
    private string? completedSignInState;
    private DateTimeOffset lastQuotaCheck = DateTimeOffset.MinValue;
    private DateTimeOffset lastTermsReread = DateTimeOffset.MinValue;
    private bool rereadingTerms;

    internal event EventHandler? Changed;

    /// <summary>Raised on the owner thread after polling started outside this process completes.</summary>
    internal event EventHandler? PolledSignInFinished;

    /// <summary>The last allowance read for the signed-in account.</summary>
    internal FreeQuota? Quota { get; private set; }

    /// <summary>The allowance that gates suggesting: none for a paid plan that still carries a free record.</summary>
    private FreeQuota? GatingQuota => IsPro && Quota?.IsFree == true ? null : Quota;

    /// <summary>
    /// What suggesting needs, for display. The server answers for the free tier; a paid plan
    /// without a gating allowance is allowed outright.
    /// </summary>
    internal bool IsAllowedToUseAI
        => IsSignedIn && !NeedsLegalConsent
            && (GatingQuota is null ? IsPro : quotaVerified && GatingQuota.CanGenerate);

    /// <summary>
    /// A free account whose allowance has not been read back yet: the assistant stays off,
    /// but the allowance reads as unknown rather than as zero.
    /// </summary>
    internal bool FreeQuotaUnverified
        => IsSignedIn && EntitlementKnown && !IsPro && Quota?.IsFree == true && !quotaVerified;

    /// <summary>Whether a feature may run: allowed overall and not paused for this feature.</summary>
    internal bool IsAllowedToUse(string feature)
        => IsAllowedToUseAI && Quota?.IsPaused(feature) != true;

    /// <summary>
    /// Whether an assistant session may continue: allowed, or the allowance still permits
    /// delivering the final suggestion.
    /// </summary>
    internal bool CanKeepAssistantSession => IsAllowedToUseAI
        || (IsSignedIn && !NeedsLegalConsent && (Quota?.PermitsFinalDelivery == true) && quotaVerified);

    /// <summary>Accepts any result while allowed, otherwise only the final suggestion the allowance names.</summary>
    internal bool AllowsResult(string? id)
        => IsAllowedToUseAI
            || (CanKeepAssistantSession && id is not null && id == finalSuggestionId && id == Quota?.FinalSuggestionId);

    /// <summary>
    /// One front door for a quota answer, from anywhere: it marshals to the owner thread
    /// and rethrows a failure there.
    /// </summary>
    internal void ApplyQuota(FreeQuota quota, string? suggestionId = null)
    {
        if (OnOwner) { ApplyQuotaOnOwner(quota, suggestionId); return; }
        // Send blocks the caller until the owner has applied the quota. A failure on the owner is
        // re-posted and rethrown there, so it surfaces on the owner's context rather than in the
        // caller's thread.
        owner!.Send(static state =>
        {
            var (session, q, id) = ((AuthSession, FreeQuota, string?))state!;
            try { session.ApplyQuotaOnOwner(q, id); }
            catch (Exception error) { var failure = ExceptionDispatchInfo.Capture(error); session.owner!.Post(_ => failure.Throw(), null); }
        }, (this, quota, suggestionId));
    }

    private void ApplyQuotaOnOwner(FreeQuota quota, string? suggestionId)
    {
        // A quota answer for another account, or one arriving after sign-out, is ignored.
        if (!IsSignedIn || quota.AccountId != UserId) { return; }
        // A repeat of the refusal already held keeps its final suggestion even when it does not supersede.
        if (quota.Blocked && suggestionId is not null && suggestionId == quota.FinalSuggestionId
            && Quota?.Blocked == true && Quota.FinalSuggestionId == suggestionId
            && Quota.EntitlementRevision == quota.EntitlementRevision)
        {
            finalSuggestionId = suggestionId;
        }
        // Until one answer has been applied for this account, the held Quota is one loaded from
        // disk. Passing null lets the first live answer win regardless of ordering.
        if (!quota.Supersedes(quotaOrderingEstablished ? Quota : null)) { return; }
        // An unverified email ends the session as expired and clears the stored token. None of
        // this answer is stored.
        if (quota.Reason == "EMAIL_VERIFICATION_REQUIRED")
        {
            DevelopmentDiagnostics.NoticeLine("quota says the email is unverified; marking session expired");
            EndSession(expired: true);
            return;
        }
        Quota = quota;
        quotaVerified = true;
        quotaOrderingEstablished = true;
        lastQuotaCheck = now();
        // The final suggestion id is kept only when this answer names it. Any answer that is not
        // blocked clears it, so AllowsResult stops passing it.
        if (quota.Blocked && suggestionId == quota.FinalSuggestionId) { finalSuggestionId = suggestionId; }
        if (!quota.Blocked) { finalSuggestionId = null; }
        IsPro = quota.Plan is "pro" or "trial";
        PlanAnswered();
        // The answer is written under the REST origin and account, so Adopt can show it before the
        // next read on a later sign-in.
        new FreeQuotaStore(quotaEnvironment, UserId!).Save(quota);
        FireChanged();
        RereadTermsIfQuotaDisagrees(quota);
    }

    /// <summary>Reads the legal status again when the quota's reason contradicts the held consent answer.</summary>
    private void RereadTermsIfQuotaDisagrees(FreeQuota quota)
    {
        var consentRequired = quota.Reason == "LEGAL_CONSENT_REQUIRED";
        var consentNotRequired = quota.Reason is null || quota.Reason.StartsWith("FREE_", StringComparison.Ordinal);
        // A reread happens only on a contradiction: a consent-required reason while none is held,
        // or a null or FREE_ reason while consent is held. Rereads are at most one at a time and
        // at least outageRetryInterval apart (30 seconds by default).
        if (!(consentRequired && !NeedsLegalConsent || consentNotRequired && NeedsLegalConsent)
            || rereadingTerms || now() - lastTermsReread < outageRetryInterval) { return; }
        lastTermsReread = now();
        rereadingTerms = true;
        _ = RereadTermsAsync();
    }

    private async Task RereadTermsAsync()
    {
        try { await RefreshLegalConsentAsync(); }
        finally { rereadingTerms = false; }
    }

    /// <summary>Reads the allowance, sharing a read already in flight for the same token.</summary>
    internal Task<QuotaRead> RefreshQuotaAsync() => RefreshQuotaAsync(renewing: true);

    private Task<QuotaRead> RefreshQuotaAsync(bool renewing)
    {
        lock (refreshSync)
        {
            // A read is shared only if it was started with the current token. After a token change
            // a fresh read starts, because an answer for the old token would be dropped by
            // IsCurrent anyway.
            if (quotaRefresh is not null && quotaRefreshToken == accessToken) { return quotaRefresh; }
            if (client is null || accessToken is not { } token || UserId is not { } identity)
            {
                return Task.FromResult(QuotaRead.NotSent);
            }
            quotaRefreshToken = token;
            // The task is published under the lock before it runs, because
            // PerformQuotaRefreshAndClearAsync yields first. That yield keeps the lock from being
            // held across the network call.
            return quotaRefresh = PerformQuotaRefreshAndClearAsync(client, token, identity, renewing);
        }
    }

    private async Task<QuotaRead> PerformQuotaRefreshAndClearAsync(BackendClient client, string token, string identity, bool renewing)
    {
        await Task.Yield();
        try
        {
            FreeQuota quota;
            try
            {
                quota = await client.GetQuotaAsync(token);
            }
            catch (BackendException error) when (error.IsUnauthorized && renewing && !renewingForQuota && !RefreshInFlight)
            {
                // A rejected token is renewed once and the read asked again under the new one.
                if (!IsCurrent(identity, token)) { return QuotaRead.NotSent; }
                lock (refreshSync)
                {
                    // The shared slot is cleared before renewing, so the follow-up read starts a
                    // new task instead of getting this one back.
                    if (quotaRefreshToken == token) { quotaRefresh = null; }
                }
                renewingForQuota = true;
                try { await RenewOrEndSessionAsync(); }
                finally { renewingForQuota = false; }
                // If renewal left a different account, no token, or the same token, a second read
                // would not help, so the original error is reported.
                if (UserId != identity || accessToken is null || accessToken == token)
                {
                    return QuotaReadFailed(error, token, identity);
                }
                return await RefreshQuotaAsync(renewing: false);
            }
            catch (Exception error)
            {
                return QuotaReadFailed(error, token, identity);
            }
            if (!IsCurrent(identity, token)) { return QuotaRead.NotSent; }
            ApplyQuota(quota);
            return QuotaRead.Answered;
        }
        finally
        {
            lock (refreshSync)
            {
                if (quotaRefreshToken == token) { quotaRefresh = null; }
            }
        }
    }

    private QuotaRead QuotaReadFailed(Exception error, string token, string identity)
    {
        if (!IsCurrent(identity, token)) { return QuotaRead.NotSent; }
        // After a failed read only a paid account stays verified, so a free account goes back to
        // unverified and IsAllowedToUseAI turns false. A 404 is reported as the account having no
        // free tier.
        quotaVerified = IsPro;
        FireChanged();
        return error is BackendException { StatusCode: HttpStatusCode.NotFound } ? QuotaRead.NoFreeTier : QuotaRead.Failed;
    }

    /// <summary>
    /// Decides whether a suggestion may run, reading the allowance first when the cached answer
    /// cannot be trusted or is stale.
    /// </summary>
    internal Task<bool> AuthorizeSuggestionAsync(bool cached, string? feature = null) => OnOwnerAsync(async () =>
    {
        bool Allowed() => feature is null ? IsAllowedToUseAI : IsAllowedToUse(feature);

        // A cached free decision is always read again before use. Otherwise the read happens only
        // once the last one is at least 60 seconds old.
        if (cached && !IsPro)
        {
            await RefreshQuotaAsync();
        }
        else if (now() - lastQuotaCheck >= QuotaRefreshInterval)
        {
            // Already allowed: refresh in the background rather than holding the suggestion.
            if (Quota is not null && Allowed()) { _ = RefreshQuotaAsync(); }
            else { await RefreshQuotaAsync(); }
        }
        return Allowed();
    });

    /// <summary>Claims the free-limit notice once, returning its event id and claim token.</summary>
    internal async Task<(string Id, string Claim)?> ClaimFreePopupAsync()
    {
        // The claim is attempted only for a notice that has not been dismissed on this machine. It
        // returns null on any failure or missing precondition.
        if (Quota is not { HasLimitNotice: true } quota || quota.LimitEventId is not { } id ||
            UserId is not { } identity || client is null || accessToken is null ||
            new FreeQuotaStore(quotaEnvironment, identity).Dismissed(id)) { return null; }
        string? claim;
        try { claim = (await client.PopupAsync(id, null, accessToken)).ClaimToken; }
        catch { return null; }
        // The account or the limit event may have changed while the claim was out. A claim for a
        // superseded event is discarded.
        if (claim is null || UserId != identity || Quota?.LimitEventId != id || Quota?.HasLimitNotice != true) { return null; }
        return (id, claim);
    }

    internal async Task AcknowledgeFreePopupAsync(string id, string claim)
    {
        if (client is null || accessToken is null || Quota?.LimitEventId != id) { return; }
        try { await client.PopupAsync(id, claim, accessToken); }
        catch { }
    }

    internal async Task DismissFreePopupAsync(string id, string claim)
    {
        if (UserId is null || client is null || accessToken is null) { return; }
        // The dismissal is stored locally before the server call, so the notice stays dismissed
        // even if the call fails.
        new FreeQuotaStore(quotaEnvironment, UserId).Dismiss(id);
        try { await client.PopupAsync(id, claim, accessToken); }
        catch { }
    }

    internal async Task RecordForegroundAsync()
    {
        if (client is null || accessToken is null) { return; }
        try { await client.RecordForegroundAsync(accessToken); }
        catch { }
    }

    /// <summary>The synchronization context the session's state belongs to.</summary>
    private readonly SynchronizationContext? owner;

    private readonly SignInAttemptStore? attemptStore;

    /// <summary>Smallest pause before polling again; the slow intervals come from doubling it.</summary>
    private readonly TimeSpan signInPollInterval;

    /// <summary>The last few attempts this session started. Each may still complete with the
    /// code it got. Kept on disk too, so opening this again redeems that code instead of abandoning it.</summary>
    private readonly List<SignInAttempt> attempts = [];

    /// <summary>The currently running poll per started sign-in: remote completions are
    /// polled without cancelling earlier attempts.</summary>
    private readonly Dictionary<string, CancellationTokenSource> signInPolls = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> lastPolledCodes = new(StringComparer.Ordinal);

    /// <summary>Where answers are written, derived from the REST API origin;
    /// kept so clearing the account can find the right file.</summary>
    private readonly string quotaEnvironment;

    /// <summary>Whether the allowance was read for this account, whether its answers are ordered,
    /// and the final suggestion a refusal still lets through.</summary>
    private bool quotaVerified;
    private bool quotaOrderingEstablished;
    private string? finalSuggestionId;

    /// <summary>The read already in progress, shared with anything asking meanwhile.</summary>
    private Task<QuotaRead>? quotaRefresh;
    private bool renewingForQuota;

    /// <summary>The token the in-flight read asked with: a read for another token cannot stand in for it.</summary>
    private string? quotaRefreshToken;

    /// <summary>Shown when sign-in is refused at the account's computer limit.</summary>
    internal const string DeviceLimitMessage
        = "This account is signed in on the maximum number of computers. Remove one in your account to sign in on this PC.";

    /// <summary>
    /// One allowance read in plain terms: answered, no free tier for the account, failed,
    /// or not sent because the read no longer applied.
    /// </summary>
    internal enum QuotaRead { Answered, NoFreeTier, Failed, NotSent }

    internal AuthSession(Uri? restApiUri,
                         ITokenStore tokenStore,
                         HttpClient http,
                         Uri? webAppUri = null,
                         Action<Uri>? openUri = null,
                         Func<DateTimeOffset>? now = null,
                         TimeSpan? entitlementLifetime = null,
                         TimeSpan? outageRetryInterval = null,
                         SignedInIdentityStore? identityStore = null,
                         Action<string>? clearUsageCap = null,
                         Func<long>? ticks = null,
                         SynchronizationContext? owner = null,
                         SignInAttemptStore? attemptStore = null,
                         TimeSpan? signInPollInterval = null,
                         SessionMarker? sessionMarker = null,
                         InstallIdentity? installIdentity = null,
                         ProfileNameStore? profileNames = null)
    {
        this.profileNames = profileNames;
        this.installIdentity = installIdentity;
        this.sessionMarker = sessionMarker;
        this.signInPollInterval = signInPollInterval ?? TimeSpan.FromSeconds(1);
        this.owner = owner;
        this.ticks = ticks ?? (() => Environment.TickCount64);
        // This value keys the quota, profile-name and dismissal files. Two backends therefore
        // never share records, and with no API configured everything lands under one fixed key.
        quotaEnvironment = restApiUri?.AbsoluteUri ?? "unconfigured";
        this.tokenStore = tokenStore;
        client = restApiUri is null ? null : new BackendClient(restApiUri, http);
        this.webAppUri = webAppUri;
        this.openUri = openUri ?? OpenWithShell;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        this.entitlementLifetime = entitlementLifetime ?? TimeSpan.FromSeconds(60);
        this.outageRetryInterval = outageRetryInterval ?? TimeSpan.FromSeconds(30);
        this.identityStore = identityStore ?? SignedInIdentityStore.Shared;
        this.clearUsageCap = clearUsageCap;
        this.attemptStore = attemptStore;
        // This runs from the constructor, so a previous run's attempts are live before
        // ResumeSavedSignIns can poll them.
        RestoreAttempts();
    }

    /// <summary>Takes over the attempts a previous run left on disk, dropping the expired ones.</summary>
    private void RestoreAttempts()
    {
        if (attemptStore is null) { return; }
        var stored = attemptStore.Load();
        attempts.AddRange(stored);
        ReplaceAttemptsWithLive();
        // The store is rewritten only when expiry actually dropped something.
        if (attempts.Count != stored.Count) { SaveAttempts(); }
        // This restores the time of the latest attempt, so a stray callback soon after a restart
        // still reports NoMatchingAttempt.
        if (attempts.Count != 0) { lastSignInRequest = attempts.Max(attempt => attempt.StartedAt); }
    }

    private void SaveAttempts() => attemptStore?.Save(attempts);

    internal static HttpClient CreateHttpClient() => SharedHttp.CreateClient(TimeSpan.FromSeconds(60));

    internal static AuthSession CreateDefault()
    {
        var config = BackendConfig.Current;
        var capStore = new CapStore(null);
        return new AuthSession(config.RestApiUri,
                               new DpapiTokenStore(null),
                               CreateHttpClient(),
                               config.WebAppUri,
                               clearUsageCap: userId =>
                               {
                                   // The cap record is cleared for every account, but disk
                                   // completions are cleared only for a non-empty id.
                                   capStore.Save(userId, null, false);
                                   if (!string.IsNullOrEmpty(userId)) { DiskCompletionCache.ClearAccount(userId, null); }
                               },
                               owner: SynchronizationContext.Current,
                               attemptStore: new SignInAttemptStore(null),
                               sessionMarker: new SessionMarker(null),
                               installIdentity: InstallIdentity.CreateDefault(),
                               profileNames: new ProfileNameStore(null));
    }

    /// <summary>This computer's install id, read once.</summary>
    private string? CurrentInstallId() => installId ??= installIdentity?.Current();

    // Why sign-in failed, so the UI can say so.
    internal SignInFailure? Failure { get; private set; }

    /// <summary>The session ended because its credentials stopped working, not by signing out.</summary>
    internal bool SessionExpired { get; private set; }

    /// <summary>Set while a session is held, cleared on sign-out or expiry.</summary>
    private readonly SessionMarker? sessionMarker;

    /// <summary>A session is stored locally.</summary>
    internal bool HasStoredSession { get; private set; }

    /// <summary>Whether startup's restore has finished, whatever it found.</summary>
    internal bool IsRestored { get; private set; }

    /// <summary>
    /// A session exists locally but this copy is not running it yet.
    /// </summary>
    internal bool IsReconnecting => !IsSignedIn && HasStoredSession;

    // Whether this account is shown in its paid state.
    internal bool IsPro { get; private set; }

    // The signed-in account. Profile details (name, email) are not in the auth response, so
    // they load separately once signed in.
    internal bool IsSignedIn { get; private set; }
    internal string? UserId { get; private set; }
    internal string? Email { get; private set; }
    internal string? FirstName { get; private set; }
    internal string? LastName { get; private set; }

    // The trial-status fields: live subscription status and whether the
    // server has ever recorded this account entering the trial.
    internal string? SubscriptionStatus { get; private set; }
    internal bool HasUsedTrial { get; private set; }

    /// <summary>Whether the account must accept the latest legal terms before suggesting.</summary>
    internal bool NeedsLegalConsent { get; private set; }

    /// <summary>False until the legal status has been read for this session.</summary>
    internal bool LegalStatusKnown { get; private set; }

    internal bool EntitlementKnown { get; private set; }
    internal bool EntitlementReadFailed { get; private set; }

    /// <summary>When the entitlement was last read, and when a failed read may be retried.</summary>
    private DateTimeOffset lastEntitlementCheck = DateTimeOffset.MinValue;
    private DateTimeOffset? entitlementRetryAfter;
    private readonly FailureTransitionTracker entitlementFailures = new();

    internal bool IsConfigured => client is not null && webAppUri is not null;

    /// <summary>
    /// A browser is on its way to answer a sign-in this session began and that has not
    /// expired or been abandoned.
    /// </summary>
    internal bool IsAwaitingSignInCallback
    {
        get
        {
            return LiveAttempts().Count != 0;
        }
    }

    /// <summary>
    /// A callback arrived and its code is being exchanged.
    /// </summary>
    internal bool IsFinishingSignIn => exchangesInFlight > 0;

    /// <summary>
    /// Where this account stands, as one answer: trial, pro, free, never subscribed, expired,
    /// or still being checked.
    /// </summary>
    internal AccountPlan Plan
    {
        get
        {
            if (!IsSignedIn) { return AccountPlan.None; }
            if (!EntitlementKnown) { return EntitlementReadFailed ? AccountPlan.Unreadable : AccountPlan.Checking; }
            return IsPro ? (SubscriptionStatus?.Equals("TRIALING", StringComparison.OrdinalIgnoreCase) == true ? AccountPlan.Trial : AccountPlan.Pro)
                : Quota?.IsFree == true ? AccountPlan.Free
                : (SubscriptionStatus is null && !HasUsedTrial ? AccountPlan.None : AccountPlan.Expired);
        }
    }

    /// <summary>Where "Manage plan" leads: the web app's plan and billing page, which returns
    /// to this app's billing-complete callback.</summary>
    internal Uri? UpgradeUri => webAppUri is null ? null
        : Query(new Uri(EnsureDirectory(webAppUri), "plan-and-billing"),
            ("client", "extension"),
            ("redirect_uri", AppURLScheme.Url("billing-complete")));

    /// <summary>The account settings website. Deletion and other account management live here.</summary>
    internal Uri? AccountSettingsUri => webAppUri is null
        ? null
        : new Uri(EnsureDirectory(webAppUri), "account");

    /// <summary>The web app's dashboard.</summary>
    internal Uri? DashboardUri => webAppUri is null
        ? null
        : new Uri(EnsureDirectory(webAppUri), "dashboard");

    internal void OpenAccountSettings()
    {
        if (AccountSettingsUri is { } uri) { openUri(uri); }
    }

    /// <summary>The device-limit message's action: it names the account page, so opening it is
    /// the promised way out. The refused sign-in is over, so its message is cleared.</summary>
    internal void OpenAccountForDeviceLimit()
    {
        if (Failure == SignInFailure.DeviceLimitReached)
        {
            ForgetSignIns();
            DevelopmentDiagnostics.NoticeLine(
                "sign-in refused at the computer limit; opening the account page");
            FireChanged();
        }
        OpenAccountSettings();
    }

    /// <summary>
    /// Where a lapsed account renews: the plan and billing page.
    /// </summary>
    internal void OpenPlanManagement()
    {
        if (UpgradeUri is { } uri) { openUri(uri); }
    }

    /// <summary>Opens the web app's dashboard.</summary>
    internal void OpenDashboard()
    {
        if (DashboardUri is { } uri) { openUri(uri); }
    }

    /// <summary>
    /// Restores a stored session by refreshing its tokens. An unreadable store with a session
    /// marker is retried before the session is marked expired; a session gone without a
    /// sign-out is marked expired; with nothing stored it reads as signed out.
    /// </summary>
    internal async Task RestoreAsync()
    {
        try { await RestoreStoredSessionAsync(); }
        finally { IsRestored = true; }
    }

    private async Task RestoreStoredSessionAsync()
    {
        var stored = tokenStore.Read();
        if (stored.Kind == TokenReadKind.Found && stored.Value is { } refreshToken)
        {
            HasStoredSession = true;
            FireChanged();
            DevelopmentDiagnostics.NoticeLine("refreshing stored session");
            await RefreshSessionAsync(refreshToken);
            return;
        }
        var marked = sessionMarker?.IsSet ?? false;
        // An unreadable store with the marker set is not treated as gone. It gets one retry pass
        // in RetryRestoreIfSignedOutAsync before being marked expired.
        if (marked && stored.Kind == TokenReadKind.Unavailable)
        {
            DevelopmentDiagnostics.NoticeLine("stored session unreadable; retrying before marking it expired");
            HasStoredSession = true;
            tokenUnreadable = true;
            lastOutageRetry = now();
            FireChanged();
            return;
        }
        HasStoredSession = false;
        if (marked)
            MarkSessionLost("stored session gone without a sign-out");
        else if (stored.Kind == TokenReadKind.Unavailable)
            DevelopmentDiagnostics.ErrorLine("token store unreadable; treating the session as unread, not absent");
        else
            DevelopmentDiagnostics.DebugLine("restore: no stored session");
    }

    /// <summary>
    /// Retries startup's restore when the controller came up without adopting a session, so a
    /// token store that was unavailable at launch does not leave the copy signed out until
    /// restarted. Does nothing while signed in.
    /// </summary>
    internal async Task RetryRestoreIfSignedOutAsync()
    {
        // Retries are spaced at least outageRetryInterval apart, measured from the last restore or
        // retry.
        if (IsSignedIn || now() - lastOutageRetry <= outageRetryInterval) { return; }
        var stored = tokenStore.Read();
        if (stored.Kind == TokenReadKind.Unavailable)
        {
            // Without a marker or a stored session, an unreadable store is left alone and the
            // retry continues silently.
            if (!HasStoredSession || sessionMarker?.IsSet != true) { return; }
            lastOutageRetry = now();
            // Two unreadable reads in a row, at least one interval apart, mark the session lost.
            // The first only arms tokenUnreadable.
            if (tokenUnreadable) { MarkSessionLost("stored session still unreadable"); }
            else { tokenUnreadable = true; }
            return;
        }
        tokenUnreadable = false;
        if (stored.Kind != TokenReadKind.Found || stored.Value is not { } refreshToken)
        {
            if (HasStoredSession && sessionMarker?.IsSet == true)
                MarkSessionLost("stored session gone without a sign-out");
            return;
        }
        lastOutageRetry = now();
        if (!outageRetryLogged) { outageRetryLogged = true; DevelopmentDiagnostics.NoticeLine("retrying session restore after outage"); }
        await RefreshSessionAsync(refreshToken);
    }

    /// <summary>Ends the session as expired, leaving the token store as it is.</summary>
    private void MarkSessionLost(string reason)
    {
        DevelopmentDiagnostics.NoticeLine(reason + "; marking session expired");
        EndSession(expired: true, clearingToken: false);
    }

    /// <summary>Starts web sign-in: the `auth` callback carries the code and state.</summary>
    internal void SignIn()
    {
        if (client is null || webAppUri is null)
        {
            DevelopmentDiagnostics.ErrorLine("signIn unavailable: web-server config missing");
            return;
        }

        var pkce = PKCE.Make();
        // `handoff=poll` lets the sign-in complete by polling as well as by the callback.
        var query = new List<(string Name, string Value)>
        {
            ("client", "extension"),
            ("handoff", "poll"),
            ("code_challenge", pkce.Challenge),
            ("redirect_uri", AppURLScheme.Url("auth")),
            ("state", pkce.State),
        };
        // The device identity as "install_id", so the backend can apply its computer limit.
        if (CurrentInstallId() is { } installId) { query.Add(("install_id", installId)); }
        // The install id is added before the query string is built. Without it, the backend has no
        // device to count against the computer limit.
        var loginUri = Query(new Uri(EnsureDirectory(webAppUri), "login"), [.. query]);

        Failure = null;
        completedSignInState = null;
        lastSignInRequest = now();
        ++signInRequests;
        // Only a callback matching an attempt still inside its lifetime is accepted:
        // expired attempts age out rather than accumulate. They are written to disk with
        // the verifier they hold, so an answer that arrives after this process exited
        // still has a match.
        var pending = LiveAttempts();
        // The attempt list is capped at 3. A fourth sign-in started within the lifetime drops the
        // oldest, and that attempt's poll is cancelled by PruneSignInPolls.
        pending.Add(new SignInAttempt(pkce, now(), ticks()));
        attempts.Clear();
        attempts.AddRange(pending.TakeLast(MaximumAttempts));
        SaveAttempts();
        PruneSignInPolls();
        StartSignInPolling(pkce.State);
        DevelopmentDiagnostics.NoticeLine("sign-in started");
        FireChanged();
        openUri(loginUri);
    }

    /// <summary>
    /// Handles the auth?code=…&amp;state=… and billing-complete callbacks. The state
    /// must match a live attempt before anything is redeemed.
    /// </summary>
    internal async Task HandleCallbackAsync(Uri uri)
    {
        if (!AppURLScheme.IsOurs(uri)) { return; }
        if (uri.Host.Equals("billing-complete", StringComparison.OrdinalIgnoreCase))
        {
            DevelopmentDiagnostics.NoticeLine("billing callback received");
            await HandleBillingCompleteAsync();
            return;
        }
        if (!uri.Host.Equals("auth", StringComparison.OrdinalIgnoreCase)) { return; }

        ExpireSignInAttempts();
        var query = ParseQuery(uri.Query);
        // A second arrival for the sign-in that just completed is ignored.
        if (IsSignedIn && completedSignInState is not null && query.GetValueOrDefault("state") == completedSignInState) { return; }
        SignInAttempt? want;
        if (query.TryGetValue("code", out var code) &&
            query.TryGetValue("state", out var state) &&
            (want = attempts.FirstOrDefault(attempt => attempt.Pkce.State == state)) is not null)
        {
            DevelopmentDiagnostics.NoticeLine("auth callback matched live sign-in");
            await CompleteSignInAsync(code, want.Pkce.Verifier);
            return;
        }
        // Refused before anything is exchanged, without revealing whether the state existed.
        if (lastSignInRequest is { } lastAt && now() - lastAt <= AttemptLifetime)
        {
            Failure = SignInFailure.NoMatchingAttempt;
            FireChanged();
        }
        DevelopmentDiagnostics.ErrorLine("auth callback ignored: no live sign-in matches it");
    }

    /// <summary>
    /// Exchanges an authorization code and PKCE verifier for a QuareLia session.
    /// The verifier must match the challenge sent at sign-in.
    /// </summary>
    internal Task CompleteSignInAsync(string code, string verifier)
        => CompleteSignInAsync(code, verifier, false);

    /// <summary>Finishes a sign-in exchange; a polled one also raises
    /// <see cref="PolledSignInFinished"/> once it lands or fails.</summary>
    private async Task CompleteSignInAsync(string code, string verifier, bool polled)
    {
        // Only one exchange runs at a time. A second callback or poll that arrives while one is
        // out is dropped, not queued.
        if (client is null || exchangesInFlight > 0) { return; }

        // These are snapshots taken before the await, so that afterwards the code can tell whether
        // a cancel, a newer sign-in or another sign-in happened while the exchange was out.
        var generation = signInGeneration;
        var request = signInRequests;
        var wasSignedIn = IsSignedIn;
        // The state is found by verifier before the exchange, because the attempts list is cleared
        // on success.
        var attemptState = attempts.FirstOrDefault(attempt => attempt.Pkce.Verifier == verifier)?.Pkce.State;
        var landed = false;
        var failed = false;
        ++exchangesInFlight;
        try
        {
            BackendTokens tokens;
            try
            {
                FireChanged();
                tokens = await client.ExchangeCodeAsync(code, verifier, CancellationToken.None, RequiredSignInDevice());
            }
            finally { if (generation == signInGeneration) { --exchangesInFlight; } }
            // A generation bump means CancelSignIn or ForgetSignIns ran while the exchange was
            // out. The tokens belong to nobody, so they are revoked, and the revocation is not
            // awaited.
            if (generation != signInGeneration)
            {
                // Cancelled while the exchange was out: the tokens exist server-side but
                // nobody is holding them, so they are revoked instead of adopted.
                RevokeAsync(client, tokens);
                FireChanged();
                return;
            }
            Adopt(tokens);
            if (attempts.Count != 0)
            {
                attempts.Clear();
                SaveAttempts();
            }
            // Every pending attempt is spent too: polling them again would redeem against a finished sign-in.
            StopSignInPolling();
            // Recorded so a second arrival for this same sign-in is told apart.
            completedSignInState = attemptState;
            // Best-effort and not awaited: the account work below does not wait behind it.
            _ = ConfirmSignInAsync(client, verifier);
            await RefreshAccountAsync();
            DevelopmentDiagnostics.NoticeLine($"signed in via web login (isPro={IsPro.ToString().ToLowerInvariant()})");
            landed = true;
        }
        catch (Exception error)
        {
            // A sign-in cancelled or begun since does not take this answer's verdict.
            if (generation == signInGeneration && signInRequests == request && (wasSignedIn || !IsSignedIn))
            {
                Failure = error is BackendException device && device.IsDeviceLimit
                    ? SignInFailure.DeviceLimitReached
                    : SignInFailure.ExchangeFailed;
                failed = !IsSignedIn;
            }
            DevelopmentDiagnostics.ErrorLine("code exchange failed: " + error.GetType().Name);
            FireChanged();
        }
        // A polled sign-in raises PolledSignInFinished only when it lands with a session held, or
        // fails with none. Exceptions from handlers are logged, not propagated, because this runs
        // on a fire-and-forget poll.
        if (polled && (landed && IsSignedIn || failed))
            try { PolledSignInFinished?.Invoke(this, EventArgs.Empty); }
            catch (Exception error)
            {
                DevelopmentDiagnostics.ErrorLine("returning from a polled sign-in failed: " + error.GetType().Name);
            }
    }

    /// <summary>Polls every attempt that is still able to complete.</summary>
    internal void ResumeSavedSignIns()
    {
        foreach (var attempt in LiveAttempts())
            StartSignInPolling(attempt.Pkce.State);
    }

    private void StartSignInPolling(string state)
    {
        // Polling needs an owner context, and each state gets at most one poll at a time.
        if (client is null || owner is null || signInPolls.ContainsKey(state)) { return; }
        var stop = new CancellationTokenSource();
        signInPolls[state] = stop;
        _ = PollSignInAsync(state, stop);
    }

    private async Task PollSignInAsync(string state, CancellationTokenSource stop)
    {
        var wait = signInPollInterval;
        try
        {
            while (!stop.IsCancellationRequested)
            {
                await Task.Delay(wait, stop.Token);
                var completed = await PollOnceAsync(state, stop.Token);
                if (completed is null) { return; }
                // A poll that completed (true) resets the wait to the base interval. One that did
                // not complete doubles the wait, never below the base and never above 30 seconds.
                // With a 1 second base the waits run 1, 2, 4, 8, 16, 30, 30 seconds. A null result
                // ends this poll for good.
                wait = completed.Value ? signInPollInterval
                    : TimeSpan.FromTicks(Math.Min(Math.Max(wait.Ticks * 2, signInPollInterval.Ticks), TimeSpan.FromSeconds(30).Ticks));
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        finally
        {
            // The slot is removed only if it still holds this poll's source, so a replacement poll
            // started for the same state keeps its entry.
            if (signInPolls.TryGetValue(state, out var current) && current == stop)
                signInPolls.Remove(state);
            stop.Dispose();
        }
    }

    /// <summary>
    /// One poll for a started sign-in: null once its attempt is gone, true when a code not seen
    /// before came back and was redeemed, false while the browser has not answered.
    /// </summary>
    private async Task<bool?> PollOnceAsync(string state, CancellationToken token)
    {
        ExpireSignInAttempts();
        if (client is null || attempts.FirstOrDefault(attempt => attempt.Pkce.State == state) is not { } attempt) { return null; }
        string? code;
        try { code = await client.PollSignInAsync(attempt.Pkce.Verifier, token); }
        catch (Exception) when (!token.IsCancellationRequested) { return false; }
        // A code already redeemed for this attempt is not exchanged a second time.
        if (code is null || lastPolledCodes.GetValueOrDefault(state) == code) { return false; }
        lastPolledCodes[state] = code;
        await CompleteSignInAsync(code, attempt.Pkce.Verifier, polled: true);
        return true;
    }

    private void PruneSignInPolls()
    {
        var kept = LiveAttempts().Select(attempt => attempt.Pkce.State).ToHashSet();
        foreach (var (state, stop) in signInPolls.ToList())
        {
            if (!kept.Contains(state))
            {
                stop.Cancel();
                signInPolls.Remove(state);
                lastPolledCodes.Remove(state);
            }
        }
    }

    private void StopSignInPolling()
    {
        foreach (var stop in signInPolls.Values) { stop.Cancel(); }
        signInPolls.Clear();
        lastPolledCodes.Clear();
    }

    /// <summary>
    /// Tells the backend this copy adopted the sign-in. Best-effort: a confirmation that
    /// hangs or is lost is not worth holding anything for.
    /// </summary>
    private async Task ConfirmSignInAsync(BackendClient client, string verifier)
    {
        if (accessToken is not { } token) { return; }
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try { await client.ConfirmSignInAsync(verifier, token, timeout.Token); }
        catch { }
    }

    /// <summary>Revokes tokens nobody will hold. Fire-and-forget and best-effort.</summary>
    private static async Task RevokeAsync(BackendClient client, BackendTokens tokens)
    {
        try { await client.LogoutAsync(tokens.RefreshToken, tokens.AccessToken); }
        catch { }
    }

    /// <summary>
    /// Drops everything that was in flight when cancelled - including a callback for the
    /// attempt cancelled while a sign-in was already being established.
    /// </summary>
    internal void CancelSignIn()
    {
        ForgetSignIns();
        DevelopmentDiagnostics.NoticeLine("sign-in cancelled");
        FireChanged();
    }

    private void ForgetSignIns()
    {
        // The generation bump invalidates every exchange still out. Zeroing the counter lets a new
        // sign-in start at once.
        ++signInGeneration;
        exchangesInFlight = 0;
        completedSignInState = null;
        StopSignInPolling();
        attempts.Clear();
        SaveAttempts();
        Failure = null;
        lastSignInRequest = null;
    }

    /// <summary>Signs out: clears local state, then a best-effort server logout.</summary>
    internal async Task SignOutAsync()
    {
        var access = accessToken;
        // Both tokens are captured before EndSession clears them, because the server logout needs
        // them afterwards.
        var refresh = tokenStore.Load();
        ForgetSignIns();
        // The usage cap is keyed by account, so the account is read before it is cleared.
        var departing = UserId;
        identityStore.Clear();
        EndSession();
        clearUsageCap?.Invoke(departing!);
        DevelopmentDiagnostics.NoticeLine("signed out");

        if (access is not null && refresh is not null && client is not null)
        {
            try { await client.LogoutAsync(refresh, access); }
            catch { /* best-effort: the server may already be gone */ }
        }
    }

    /// <summary>
    /// Permanently deletes the account, retrying once with a refreshed token when the first
    /// is rejected. Throws <see cref="BackendException"/> when deletion fails.
    /// </summary>
    internal async Task DeleteAccountAsync(string confirmEmail)
    {
        if (client is null) { throw new BackendException(null, null); }
        // A missing token is raised as Unauthorized, so callers handle it like a rejected one.
        var token = await AccessTokenAsync(false) ?? throw new BackendException(HttpStatusCode.Unauthorized, null);

        try { await client.DeleteAccountAsync(confirmEmail, token); }
        catch (BackendException error) when (error.IsUnauthorized)
        {
            var refreshed = await AccessTokenAsync(true);
            if (refreshed is null) { throw; }
            await client.DeleteAccountAsync(confirmEmail, refreshed);
        }
        // The name record goes with the account it was about.
        profileNames?.Remove(quotaEnvironment, UserId);
        DevelopmentDiagnostics.NoticeLine("account deleted");
    }

    /// <summary>The cached access token, without refreshing.</summary>
    internal string? CurrentAccessToken() => accessToken;

    /// <summary>
    /// A still-valid access token for an outbound request: normally the cached access token,
    /// or refreshed from the stored session - forced past the cached one when a
    /// backend call just said it was expired.
    /// </summary>
    internal Task<string?> AccessTokenAsync(bool forceRefresh) => OnOwnerAsync<string?>(async () =>
    {
        if (!forceRefresh && accessToken is not null) { return accessToken; }
        // This reads the store directly, so it works while restoring, before IsSignedIn is set.
        var stored = tokenStore.Read();
        if (stored.Kind == TokenReadKind.Found && stored.Value is { } refreshToken) { await RefreshSessionAsync(refreshToken); }
        return accessToken;
    });

    /// <summary>
    /// Refreshes the session from the stored token.
    /// Runs only while signed in and not already refreshing.
    /// </summary>
    internal async Task RefreshAsync()
    {
        if (!IsSignedIn) { return; }
        // This flag is shared with RecheckAsync, so a refresh and a recheck never run together.
        // The second caller returns without waiting.
        if (Interlocked.CompareExchange(ref refreshing, 1, 0) != 0) { return; }
        try
        {
            if (tokenStore.Load() is { } refreshToken)
            {
                DevelopmentDiagnostics.NoticeLine("refreshing session");
                await RefreshSessionAsync(refreshToken);
            }
        }
        finally
        {
            Volatile.Write(ref refreshing, 0);
        }
    }

    /// <summary>
    /// Throttled entitlement check: rechecks only while signed in, once the last check is older
    /// than the maximum age and any retry-after back off has passed.
    /// </summary>
    internal Task RefreshIfStaleAsync(TimeSpan? maximumAge = null) => OnOwnerAsync(async () =>
    {
        // No check runs while the last one is within the maximum age (60 seconds by default), or
        // while a retry-after back-off is pending.
        if (!IsSignedIn
            || now() - lastEntitlementCheck <= (maximumAge ?? entitlementLifetime)
            || entitlementRetryAfter is { } retryAfter && now() < retryAfter)
        {
            return;
        }
        await RecheckAsync();
    });

    /// <summary>
    /// Called when a billing checkout finishes in the browser: asks the backend to reconcile,
    /// then refreshes the session.
    /// </summary>
    internal async Task HandleBillingCompleteAsync()
    {
        if (!IsSignedIn || client is null || accessToken is not { } current) { return; }
        try
        {
            await client.ReconcileAsync(current);
        }
        catch (Exception error)
        {
            DevelopmentDiagnostics.Error("auth.billing", "reconcile_failed", "error=" + error.GetType().Name);
        }
        await RefreshAsync();
    }

    /// <summary>Loads email and name on first need; suppressed overlapping loads just retry.</summary>
    internal async Task LoadProfileIfNeededAsync()
    {
        if (!IsSignedIn || Email is not null || client is null || accessToken is not { } current ||
            UserId is not { } identity ||
            Interlocked.CompareExchange(ref loadingProfile, 1, 0) != 0) { return; }
        BackendUser? user = null;
        try { user = await client.GetUserAsync(current); }
        catch (Exception error)
        {
            DevelopmentDiagnostics.Error("auth.profile", "load_failed", "error=" + error.GetType().Name);
        }
        finally { Volatile.Write(ref loadingProfile, 0); }
        // If the account changed during the load, the result is discarded and the profile is
        // loaded for the new account.
        if (UserId != identity)
        {
            // A different account was signed in while the read was out: load again for it.
            await LoadProfileIfNeededAsync();
            return;
        }
        if (user is null) { return; }
        Email = user.Email;
        FirstName = user.FirstName;
        LastName = user.LastName;
        profileNames?.Record(quotaEnvironment, identity, user.FirstName, user.LastName);
        DevelopmentDiagnostics.State("auth.profile", "loaded", null);
        FireChanged();
    }

    /// <summary>Reads the subscription and allowance again, renewing the session when the
    /// paid state changed behind it.</summary>
    internal async Task RecheckAsync()
    {
        // This shares the refreshing flag with RefreshAsync. An overlapping call returns
        // immediately.
        if (client is null || accessToken is not { } token ||
            UserId is not { } identity ||
            Interlocked.CompareExchange(ref refreshing, 1, 0) != 0) { return; }
        try
        {
            var subscription = await client.GetSubscriptionAsync(token);
            // Recovery is logged once after an earlier failure, and only if the account has not
            // changed.
            if (UserId == identity && entitlementFailures.Recover("subscription-recheck"))
            {
                DevelopmentDiagnostics.State("auth.entitlement", "recovered", null);
            }
            if (!IsCurrent(identity, token)) { return; }
            SubscriptionStatus = subscription.Status;
            HasUsedTrial = subscription.HasUsedTrial ?? false;
            var isPro = subscription.IsPro;
            DevelopmentDiagnostics.State("auth.entitlement", "checked",
                $"isPro={isPro.ToString().ToLowerInvariant()} status={subscription.Status ?? "nil"}");
            var quotaRead = await RefreshQuotaAsync();
            if (!IsCurrent(identity, token)) { return; }
            // Neither endpoint gave a confirmed answer: the failure is recorded rather than applied.
            if (!isPro && !IsPro && !EntitlementKnown && quotaRead == QuotaRead.Failed && Quota?.IsFree != true)
            {
                lastEntitlementCheck = now();
                var wasUnreadable = EntitlementReadFailed;
                AllowanceUnread();
                if (!wasUnreadable) { FireChanged(); }
                return;
            }
            // An unchanged paid state just refreshes the check time. Changed is raised only the
            // first time the plan becomes known.
            if (isPro == IsPro)
            {
                var wasKnown = EntitlementKnown;
                SubscriptionRead();
                if (!wasKnown) { FireChanged(); }
                return;
            }
            // The paid state changed: with no stored session to renew, the answer is taken as is.
            if (tokenStore.Load() is not { } storedToken)
            {
                IsPro = isPro;
                SubscriptionRead();
                FireChanged();
                return;
            }
            // Otherwise renew so the session catches up, retrying on a back off.
            entitlementRetryAfter = now() + outageRetryInterval;
            await RefreshSessionAsync(storedToken);
        }
        catch (BackendException error) when (error.IsUnauthorized)
        {
            if (UserId == identity) { entitlementFailures.Recover("subscription-recheck"); }
            if (!IsCurrent(identity, token)) { return; }
            DevelopmentDiagnostics.Notice("auth.entitlement", "access_token_rejected", null);
            await RenewOrEndSessionAsync();
        }
        catch (Exception error)
        {
            if (!IsCurrent(identity, token)) { return; }
            // No answer: the stored flag stands and the retry is soon.
            SubscriptionReadFailed(outageRetryInterval);
            // One transition for a sustained outage, named rather than silenced.
            var name = error.GetType().Name;
            if (entitlementFailures.Enter("subscription-recheck", name))
                DevelopmentDiagnostics.Error("auth.entitlement", "check_failed", "error=" + name);
        }
        finally { Volatile.Write(ref refreshing, 0); }
    }

    // -- Internals ------------------------------------------------------------

    private bool RefreshInFlight
    {
        get { lock (refreshSync) { return inFlightRefresh is not null; } }
    }

    /// <summary>
    /// Refreshes the session using the stored token. Additional callers join
    /// the refresh that is already in flight.
    /// </summary>
    private Task RefreshSessionAsync(string refreshToken)
    {
        // Every caller shares one refresh. Two refreshes with the same refresh token would race,
        // and the later one may be rejected.
        lock (refreshSync) { return inFlightRefresh ??= PerformRefreshAndClearAsync(refreshToken); }
    }

    private async Task PerformRefreshAndClearAsync(string refreshToken)
    {
        await Task.Yield();
        try
        {
            await PerformRefreshAsync(refreshToken);
        }
        finally
        {
            lock (refreshSync) { inFlightRefresh = null; }
        }
    }

    private async Task PerformRefreshAsync(string refreshToken)
    {
        if (client is null) { return; }
        BackendTokens tokens;
        try
        {
            tokens = await client.RefreshAsync(refreshToken);
            // The stored token changed while this was out: the answer is about a session no longer held.
            if (tokenStore.Load() != refreshToken) { return; }
            Adopt(tokens);
            if (refreshFailure is not null || outageRetryLogged) { DevelopmentDiagnostics.State("auth.refresh", "recovered", null); }
            refreshFailure = null;
            outageRetryLogged = false;
            await RefreshAccountAsync();
            DevelopmentDiagnostics.NoticeLine($"session restored (isPro={IsPro.ToString().ToLowerInvariant()})");
        }
        catch (BackendException error) when (error.IsUnauthorized || error.StatusCode == HttpStatusCode.Forbidden)
        {
            // Only if the stored token is still the one that failed; a fresh sign-in
            // in the meantime must not be undone by this old response.
            if (TokenStoreExtensions.Load(tokenStore) == refreshToken)
            {
                DevelopmentDiagnostics.NoticeLine("refresh token rejected; marking session expired");
                EndSession(expired: true);
            }
        }
        catch (Exception error)
        {
            // A transient failure keeps the session. One line per failure kind, not per retry.
            var name = error.GetType().Name;
            // A sustained outage logs once per exception type. The success path clears this so the
            // next outage logs again.
            if (refreshFailure != name)
            {
                refreshFailure = name;
                DevelopmentDiagnostics.ErrorLine("session refresh failed (transient); keeping session: " + name);
            }
            FireChanged();
        }
    }

    /// <summary>
    /// Forced renewal after a backend call was rejected as unauthorized: tries the stored
    /// refresh token, and ends the session only when none is stored.
    /// </summary>
    private async Task RenewOrEndSessionAsync()
    {
        var stored = tokenStore.Read();
        if (stored.Kind == TokenReadKind.Found && stored.Value is { } refreshToken)
        {
            await RefreshSessionAsync(refreshToken);
        }
        // An unreadable store is not an absent session.
        else if (stored.Kind == TokenReadKind.Unavailable)
            DevelopmentDiagnostics.Error("auth.refresh", "token_store_unavailable", null);
        else if (stored.Kind == TokenReadKind.Absent && IsSignedIn)
        {
            DevelopmentDiagnostics.Error("auth.refresh", "no_refresh_token", null);
            EndSession(expired: true);
        }
    }

    /// <summary>
    /// Reads the account's entitlement, then the allowance. A not-pro answer settles only
    /// once the allowance read has answered too.
    /// </summary>
    private async Task RefreshEntitlementAsync()
    {
        if (client is null || accessToken is not { } token ||
            UserId is not { } identity) { return; }
        var notProAwaitsQuota = false;
        var wasPro = IsPro;
        QuotaRead quotaRead;
        try
        {
            var sub = await client.GetSubscriptionAsync(token);
            if (!IsCurrent(identity, token)) { return; }
            IsPro = sub.IsPro;
            SubscriptionStatus = sub.Status;
            HasUsedTrial = sub.HasUsedTrial ?? false;
            // A paid answer settles the plan at once. A not-paid answer waits for the allowance
            // read, which tells free from expired.
            if (sub.IsPro)
            {
                SubscriptionRead();
            }
            else
            {
                lastEntitlementCheck = now();
                entitlementRetryAfter = null;
                notProAwaitsQuota = true;
                // A change from paid to not paid withdraws the known plan, so Plan shows Checking
                // rather than Pro until the allowance answers.
                if (wasPro)
                {
                    // The paid answer no longer stands; the allowance read below settles it.
                    EntitlementKnown = false;
                    EntitlementReadFailed = false;
                }
            }
            DevelopmentDiagnostics.State("auth.entitlement", "loaded",
                "isPro=" + IsPro.ToString().ToLowerInvariant() + " status=" + (SubscriptionStatus ?? "nil"));
        }
        catch (BackendException error) when (error.IsUnauthorized)
        {
            if (!IsCurrent(identity, token)) { return; }
            // A rejected token also drops the paid state and retries after entitlementLifetime
            // rather than the shorter outage interval.
            if (IsPro)
            {
                EntitlementKnown = false;
            }
            IsPro = false;
            SubscriptionStatus = null;
            SubscriptionReadFailed(entitlementLifetime);
            DevelopmentDiagnostics.Error("auth.entitlement", "access_token_rejected", null);
        }
        catch (Exception error)
        {
            // The stored flag stays until a confirmed read disagrees; the retry is soon.
            if (!IsCurrent(identity, token)) { return; }
            SubscriptionReadFailed(outageRetryInterval);
            DevelopmentDiagnostics.Error("auth.entitlement", "load_failed", "error=" + error.GetType().Name);
        }
        quotaRead = await RefreshQuotaAsync();
        if (notProAwaitsQuota && IsCurrent(identity, token))
        {
            // The plan is unread only if the allowance failed, no free record is held, and the
            // plan was not known or had just been paid. Otherwise the not-paid answer stands.
            if (quotaRead == QuotaRead.Failed && Quota?.IsFree != true && (!EntitlementKnown || wasPro))
            {
                // No answer from the allowance either: the plan stays unread.
                AllowanceUnread();
            }
            else
            {
                PlanAnswered();
            }
        }
        FireChanged();
    }

    /// <summary>
    /// The device identity a sign-in is sent with: this computer's install id and name.
    /// </summary>
    private SignInDevice? RequiredSignInDevice()
        => installIdentity is { } store
            ? new SignInDevice(CurrentInstallId() ?? throw new InvalidOperationException("The install id cannot be read"), InstallIdentity.ComputerName, "windows")
            : null;

    /// <summary>
    /// Whether a result arriving for this account's identity may still act on that account.
    /// </summary>
    private bool IsCurrent(string identity, string token)
        => UserId == identity && accessToken == token;

    /// <summary>
    /// The entitlement could not be read, so what is shown is not asserted.
    /// </summary>
    private void AllowanceUnread()
    {
        EntitlementKnown = false;
        EntitlementReadFailed = true;
    }

    /// <summary>The plan has a confirmed answer.</summary>
    private void PlanAnswered()
    {
        EntitlementKnown = true;
        EntitlementReadFailed = false;
    }

    /// <summary>The plan endpoint answered.</summary>
    private void SubscriptionRead()
    {
        PlanAnswered();
        lastEntitlementCheck = now();
        entitlementRetryAfter = null;
    }

    private void SubscriptionReadFailed(TimeSpan retryIn)
    {
        EntitlementReadFailed = true;
        entitlementRetryAfter = now() + retryIn;
    }

    private async Task RefreshAccountAsync()
    {
        // The profile loads on its own; entitlement and legal consent are read together.
        _ = LoadProfileIfNeededAsync();
        // The profile is not awaited. Entitlement and consent are awaited together.
        await Task.WhenAll(RefreshEntitlementAsync(), RefreshLegalConsentAsync());
    }

    /// <summary>Checks whether the server still holds the user to the latest legal revision.</summary>
    private async Task RefreshLegalConsentAsync()
    {
        if (client is null || accessToken is not { } token ||
            UserId is not { } identity) { return; }
        try
        {
            // Any failed read keeps the previous consent answer.
            var upToDate = (await client.GetLegalStatusAsync(token)).UpToDate;
            if (!IsCurrent(identity, token)) { return; }
            NeedsLegalConsent = !upToDate;
            DevelopmentDiagnostics.State("auth.legal",
                NeedsLegalConsent ? "consent_required" : "current", null);
        }
        catch (Exception error)
        {
            if (!IsCurrent(identity, token)) { return; }
            DevelopmentDiagnostics.Error("auth.legal", "status_failed", "error=" + error.GetType().Name);
        }
        // The status counts as known even after a failed read. The held NeedsLegalConsent is kept
        // and the UI stops waiting.
        LegalStatusKnown = true;
        FireChanged();
    }

    private void Adopt(BackendTokens tokens)
    {
        accessToken = tokens.AccessToken;
        tokenStore.Save(tokens.RefreshToken);
        var persisted = tokenStore.Read();
        // HasStoredSession follows what the store reports after saving. The marker is set only
        // when the token reads back as found.
        HasStoredSession = persisted.Kind != TokenReadKind.Absent;
        if (persisted.Kind == TokenReadKind.Found) { sessionMarker?.Set(true); }
        // Re-adopting the same account keeps its profile, quota and plan. A new account, or one
        // adopted while signed out, gets its known flags reset.
        if (!IsSignedIn || UserId != tokens.UserId)
        {
            // A switched account must not show the previous account's plan or consent as known.
            EntitlementKnown = false;  // a switched account must not inherit the other's answer
            EntitlementReadFailed = false;
            LegalStatusKnown = false;
            entitlementRetryAfter = null;
        }
        if (UserId != tokens.UserId)
        {
            lastTermsReread = DateTimeOffset.MinValue;
            finalSuggestionId = null;
            quotaVerified = false;
            quotaOrderingEstablished = false;
            IsPro = false;  // a switched account must not briefly inherit the other's entitlement
            SubscriptionStatus = null;
            HasUsedTrial = false;
            NeedsLegalConsent = false;  // stale by definition across accounts
            Email = null;
            // The name recorded for this account, until the profile loads.
            var known = profileNames?.For(quotaEnvironment, tokens.UserId);
            FirstName = known?.FirstName;
            LastName = known?.LastName;
            // The allowance this machine last stored for the account, if any.
            Quota = new FreeQuotaStore(quotaEnvironment, tokens.UserId).Load();
        }
        UserId = tokens.UserId;
        IsSignedIn = true;
        SessionExpired = false;
        Failure = null;
    }

    private void EndSession(bool expired = false, bool clearingToken = true)
    {
        // Ending the session resets the outage logging, so the next session reports its first
        // failure.
        entitlementFailures.Recover("subscription-recheck");
        refreshFailure = null;
        outageRetryLogged = false;
        if (clearingToken)
        {
            tokenStore.Clear();
        }
        HasStoredSession = false;
        sessionMarker?.Set(false);
        accessToken = null;
        IsSignedIn = false;
        IsPro = false;
        Quota = null;
        quotaVerified = false;
        quotaOrderingEstablished = false;
        finalSuggestionId = null;
        UserId = null;
        Email = null;
        FirstName = null;
        LastName = null;
        SubscriptionStatus = null;
        HasUsedTrial = false;
        NeedsLegalConsent = false;
        LegalStatusKnown = false;
        EntitlementKnown = false;
        EntitlementReadFailed = false;
        entitlementRetryAfter = null;
        SessionExpired = expired;
        FireChanged();
    }

    /// <summary>
    /// An attempt is live only while both clocks agree it is younger than the lifetime. The wall
    /// clock must be under 15 minutes, and so must the monotonic ticks (under 900000 ms). Moving
    /// the system clock back therefore cannot revive or stretch an attempt. Attempts restored from
    /// disk carry ticks from an earlier process, and the tick check judges them against this
    /// process's counter.
    /// </summary>
    private List<SignInAttempt> LiveAttempts()
        => attempts.Where(attempt => now() - attempt.StartedAt < AttemptLifetime
            && ticks() - attempt.StartedTicks < (long)AttemptLifetime.TotalMilliseconds).ToList();

    /// <summary>
    /// Drops expired attempts and their polls, and reports once when the last one expired.
    /// </summary>
    internal void ExpireSignInAttempts()
    {
        var before = attempts.Count;
        ReplaceAttemptsWithLive();
        if (attempts.Count == before) { return; }
        PruneSignInPolls();
        SaveAttempts();
        // When the last attempt expires, a single Expired notice is raised.
        if (attempts.Count != 0) { return; }  // another sign-in this session is still live
        DevelopmentDiagnostics.NoticeLine("sign-in attempt expired");
        // Never overwrites a failure that already explains what happened.
        if (exchangesInFlight == 0) { Failure ??= SignInFailure.Expired; }
        FireChanged();
    }

    private void ReplaceAttemptsWithLive()
    {
        var live = LiveAttempts();
        attempts.Clear();
        attempts.AddRange(live);
    }

    private void FireChanged() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>Whether this runs on the owner thread, or no owner was given.</summary>
    private bool OnOwner => owner is null || Thread.CurrentThread == ownerThread;

    /// <summary>
    /// Off the owner thread the call is posted and the result unwrapped. Session state is then only
    /// touched on the owner.
    /// </summary>
    private Task OnOwnerAsync(Func<Task> call)
        => OnOwner ? call() : StartOnOwner(call).Unwrap();

    private Task<T> OnOwnerAsync<T>(Func<Task<T>> call)
        => OnOwner ? call() : StartOnOwner(call).Unwrap();

    private Task<T> StartOnOwner<T>(Func<T> call)
    {
        // Continuations run asynchronously, so whoever awaits from another thread does not resume
        // inline inside the owner's posted callback.
        var started = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        owner!.Post(_ =>
        {
            // The task completes with the inner task, which OnOwnerAsync unwraps, so awaiting
            // waits for the whole call on the owner.
            try { started.SetResult(call()); }
            catch (Exception error) { started.SetException(error); }
        }, null);
        return started.Task;
    }

    /// <summary>
    /// The trailing slash makes relative paths like "login" resolve beneath the web app path
    /// instead of replacing its last segment.
    /// </summary>
    private static Uri EnsureDirectory(Uri uri) => new(uri.AbsoluteUri.TrimEnd('/') + "/");

    private static Uri Query(Uri uri, params (string Name, string Value)[] values)
        => new UriBuilder(uri)
        {
            Query = string.Join('&', values.Select(value => Uri.EscapeDataString(value.Name) + "=" + Uri.EscapeDataString(value.Value))),
        }.Uri;

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            if (parts.Length != 2) { continue; }
            try
            {
                var name = Uri.UnescapeDataString(parts[0]);
                // The first value wins for a repeated name. A '+' is read as a space, and a pair
                // with bad escaping is skipped.
                if (!values.ContainsKey(name)) { values[name] = Uri.UnescapeDataString(parts[1].Replace('+', ' ')); }
            }
            catch (UriFormatException) { }
        }
        return values;
    }

    private static void OpenWithShell(Uri uri) => OpenWithShell(uri, Process.Start);

    internal static void OpenWithShell(Uri uri, Func<ProcessStartInfo, Process?> start)
    {
        // UseShellExecute hands the URL to the default browser. A launch failure is logged, never
        // thrown.
        try { start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception error)
        {
            DevelopmentDiagnostics.ErrorLine("could not open the browser: " + error.GetType().Name);
        }
    }
}
