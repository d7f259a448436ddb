using System.Globalization;
using System.Web;
using QuareLia.Stubs.Backend;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;
using Xunit;

namespace QuareLia.Tests;

/// <summary>
/// The account side against the stand-in server on a loopback port: browser sign-in, the
/// computer limit, restore and refresh, sign-out, the Free quota, pauses, the attention case and
/// the tray's account lines.
/// </summary>
public sealed class AccountTests : IAsyncLifetime
{
    private readonly string folder = Directory.CreateTempSubdirectory("quarelia-account-").FullName;
    private BackendStub stub = null!;

    private FileTokenStore Tokens => new(Path.Combine(folder, "refresh-token"));

    public async Task InitializeAsync()
    {
        // A stand-in of its own per test, as the tests change its plan, limits and sessions.
        stub = await BackendStub.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await stub.DisposeAsync();
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public async Task BrowserSignInKeepsTheExchangedSession()
    {
        // BackendConfig takes plain http only from this machine, as this development build is stamped to.
        Assert.True(BackendConfig.IsTransportSecure(stub.RestApiUri));
        Assert.False(BackendConfig.IsTransportSecure(new Uri("http://quarelia.example/")));
        Uri? login = null;
        var session = Session(open: uri => login = uri);
        session.SignIn();

        var query = HttpUtility.ParseQueryString(login!.Query);
        Assert.Equal("/login", login.AbsolutePath);
        Assert.Equal("quarelia://auth", query["redirect_uri"]);
        Assert.Equal(43, query["code_challenge"]!.Length);
        Assert.True(session.IsAwaitingSignInCallback);

        // A callback for a sign-in this copy never started is refused before anything is exchanged.
        await session.HandleCallbackAsync(new Uri("quarelia://auth?code=forged&state=forged"));
        Assert.Equal(SignInFailure.NoMatchingAttempt, session.Failure);
        Assert.False(session.IsSignedIn);

        // The stand-in redeems the code only for the verifier whose challenge the login page got.
        await session.HandleCallbackAsync(await BrowserAsync(login));
        Assert.True(session.IsSignedIn);
        Assert.Null(session.Failure);
        Assert.Equal("stub-user", session.UserId);
        Assert.Equal(AccountPlan.Pro, session.Plan);
        Assert.NotNull(Tokens.Load());
        Assert.Equal([query["install_id"]], stub.State.Devices);
    }

    [Fact]
    public async Task ASignInWithoutItsCallbackFinishesByPolling()
    {
        Uri? login = null;
        var finished = new TaskCompletionSource();
        var session = new AuthSession(stub.RestApiUri, Tokens, new HttpClient(),
            stub.WebAppUri, openUri: uri => login = uri,
            identityStore: new SignedInIdentityStore(Path.Combine(folder, "identities.bin")),
            owner: new SynchronizationContext(), signInPollInterval: TimeSpan.FromMilliseconds(20));
        session.PolledSignInFinished += (_, _) => finished.TrySetResult();
        session.SignIn();

        // The browser finishes on the web page, but the quarelia:// link never reaches the app.
        await BrowserAsync(login!);
        await finished.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.True(session.IsSignedIn);
        Assert.NotNull(Tokens.Load());
    }

    [Fact]
    public async Task TheComputerLimitRefusesASignInOnAnotherComputer()
    {
        stub.State.DeviceLimit = 1;
        Assert.True((await SignedInAsync()).IsSignedIn);

        var otherTokens = new FileTokenStore(Path.Combine(folder, "other-token"));
        var other = await SignedInAsync("other-install", otherTokens);

        Assert.False(other.IsSignedIn);
        Assert.Equal(SignInFailure.DeviceLimitReached, other.Failure);
        Assert.True(OnboardingFlow.OffersAccount(other.IsFinishingSignIn, other.Failure));
        Assert.Null(otherTokens.Load());
        Assert.Single(stub.State.Devices);
    }

    [Fact]
    public async Task ALaunchRestoresTheSessionAndRenewsARejectedAccessToken()
    {
        await SignedInAsync();
        var signedInWith = Tokens.Load();

        var restored = Session();
        await restored.RestoreAsync();
        Assert.True(restored.IsSignedIn);
        Assert.Equal(AccountPlan.Pro, restored.Plan);
        var rotated = Tokens.Load();
        Assert.NotEqual(signedInWith, rotated);

        // The server stops taking the access token: the next check renews it from the stored token.
        stub.State.ExpireAccessTokens();
        await restored.RecheckAsync();
        Assert.True(restored.IsSignedIn);
        Assert.False(restored.SessionExpired);
        Assert.NotEqual(rotated, Tokens.Load());
    }

    [Fact]
    public async Task SignOutEndsTheSessionHereAndOnTheServer()
    {
        var session = await SignedInAsync();
        await session.SignOutAsync();

        Assert.False(session.IsSignedIn);
        Assert.False(session.SessionExpired);
        Assert.Null(Tokens.Load());
        Assert.Empty(stub.State.Devices);
    }

    [Fact]
    public async Task AFreeQuotaPausesItsFeatureAndLetsTheFinalSuggestionThrough()
    {
        stub.State.Plan = "free";
        stub.State.Used["completion"] = 49;
        var session = await SignedInAsync();
        Assert.Equal(AccountPlan.Free, session.Plan);
        using var proxy = new LLMProxy(stub.RestApiUri, new HttpClient(), session.AccessTokenAsync,
            authorize: session.AuthorizeSuggestionAsync, receiveQuota: session.ApplyQuota, allowsResult: session.AllowsResult);
        var completion = new SuggestionRequest("completion", Draft: "See you at");

        // The last completion of the month is delivered; the next is refused before it is asked for.
        Assert.NotNull((await proxy.SuggestOutcomeAsync(completion, default)).Item1);
        await session.RefreshQuotaAsync();
        Assert.False(session.IsAllowedToUse("completion"));
        Assert.True(session.IsAllowedToUse("rephrase"));
        var (reply, failure) = await proxy.SuggestOutcomeAsync(completion, default);
        Assert.Null(reply);
        Assert.Null(failure);

        // The suggestion that spends the account's last unit blocks it, and is the one still let through.
        stub.State.Used["proactive"] = stub.State.Used["correction"] = 20;
        stub.State.Used["rephrase"] = 19;
        var final = (await proxy.SuggestOutcomeAsync(new SuggestionRequest("rephrase", Draft: "Could you send it"), default)).Item1;
        Assert.NotNull(final?.SuggestionId);
        await session.RefreshQuotaAsync();
        Assert.False(session.IsAllowedToUseAI);
        Assert.False(session.AllowsResult(final.SuggestionId));
        // The refusal naming it, as the proxy hands a 402 envelope on.
        session.ApplyQuota(session.Quota!, final.SuggestionId);
        Assert.True(session.CanKeepAssistantSession);
        Assert.True(session.AllowsResult(final.SuggestionId));
        Assert.False(session.AllowsResult("sug-other"));
        Assert.False(session.AllowsResult(null));
    }

    [Fact]
    public void ASitePauseForOneHourCoversItsSubdomainsUntilItRunsOut()
    {
        var now = new DateTimeOffset(2026, 3, 2, 9, 0, 0, TimeSpan.Zero);
        var path = Path.Combine(folder, "gating.json");
        var gating = new GatingStore(persistence: new GatingPersistence(path, () => now), now: () => now);
        var chrome = new AppIdentity("chrome", "Chrome") { BrowserHost = "old.reddit.com" };
        var current = new PauseMenuModel.AppIdentityRef("chrome", "Chrome");
        gating.Pause(PauseScope.Site("www.Reddit.com"), PauseDuration.OneHour);

        now = now.AddMinutes(59);
        Assert.True(gating.IsPaused("chrome", "old.reddit.com"));
        Assert.False(gating.IsPaused("chrome", "news.ycombinator.com"));
        Assert.False(gating.IsEnabled(AssistFeature.Completion, chrome));
        var row = Assert.IsType<PauseMenuModel.Item.Resume>(gating.PauseMenu(current, "old.reddit.com", isBrowser: true, allowlisted: true)[0]);
        Assert.Equal(PauseScope.Site("reddit.com"), row.Target.Scope);
        // The pause is kept across a restart until its hour is up.
        Assert.True(new GatingStore(persistence: new GatingPersistence(path, () => now), now: () => now).IsPaused("chrome", "old.reddit.com"));

        now = now.AddMinutes(1);
        Assert.False(gating.IsPaused("chrome", "old.reddit.com"));
        Assert.IsType<PauseMenuModel.Item.PauseSubmenu>(gating.PauseMenu(current, "old.reddit.com", isBrowser: true, allowlisted: true)[0]);
        gating.PruneExpiredPauses();
        Assert.Empty(gating.PausedRows());
    }

    [Fact]
    public async Task ARejectedStoredSessionIsTheSessionExpiredCase()
    {
        var session = await SignedInAsync();
        var stale = new FileTokenStore(Path.Combine(folder, "stale-token"));
        stale.Save(Tokens.Load()!);
        await session.RefreshAsync();

        // A launch still holding the refresh token the server rotated away.
        var launch = Session(store: stale);
        await launch.RestoreAsync();
        Assert.False(launch.IsSignedIn);
        Assert.True(launch.SessionExpired);
        Assert.Null(stale.Load());

        var now = DateTimeOffset.UtcNow;
        var current = AttentionPresentation.CurrentCase(launch.SessionExpired, launch.IsSignedIn, launch.IsPro,
            capResetsAt: null, now, launch.NeedsLegalConsent, launch.Quota, launch.EntitlementKnown, launch.LegalStatusKnown);
        Assert.Equal(AttentionCase.SessionExpired, current);
        var policy = new AttentionPolicy();
        Assert.Equal(new AttentionTransition.Show(current!), policy.Evaluate(current));
        Assert.Equal(AttentionActionKind.SignIn, AttentionPresentation.Content(current!, now).Primary.Kind);
        // Dismissed, it stays down while the session stays expired.
        policy.UserDismissed();
        Assert.Same(AttentionTransition.Nothing, policy.Evaluate(current));
    }

    [Fact]
    public async Task TheTrayShowsAFreePlanNearItsLimitWithItsMetersAndTheUpgrade()
    {
        stub.State.Plan = "free";
        stub.State.Used["completion"] = 45;
        var session = await SignedInAsync();

        var (lines, includeCaps) = TrayAccountMenu.Build(session, cap: null, DateTimeOffset.UtcNow, authSettled: true);

        Assert.Equal(["Proactive: 0/20", "Completion: 45/50", "Correction: 0/20", "Rephrase: 0/20", "Upgrade to Pro…", ""],
            lines.Select(line => line.Text));
        Assert.Equal(TrayCommand.Upgrade, lines[4].Command);
        Assert.DoesNotContain(lines, line => line.Alert);
        Assert.True(includeCaps);
        var summary = AccountSummary.Build(session, DateTimeOffset.UtcNow, CultureInfo.InvariantCulture, TimeZoneInfo.Utc);
        Assert.Equal("Free", summary.Badge);
        Assert.Equal(AccountUsageLevel.High, summary.Usage.Single(usage => usage.Feature == "completion").Level);
    }

    private AuthSession Session(string install = "install", ITokenStore? store = null, Action<Uri>? open = null)
        => new(stub.RestApiUri, store ?? Tokens, new HttpClient(),
            stub.WebAppUri, openUri: open ?? (_ => { }),
            identityStore: new SignedInIdentityStore(Path.Combine(folder, "identities.bin")),
            installIdentity: new InstallIdentity(new FileTokenStore(Path.Combine(folder, install))));

    /// <summary>Signs in the way a user does: the login page in the browser, then its callback.</summary>
    private async Task<AuthSession> SignedInAsync(string install = "install", ITokenStore? store = null)
    {
        Uri? login = null;
        var session = Session(install, store, uri => login = uri);
        session.SignIn();
        await session.HandleCallbackAsync(await BrowserAsync(login!));
        return session;
    }

    /// <summary>The browser's visit to the login page: where it is sent back to.</summary>
    private static async Task<Uri> BrowserAsync(Uri login)
    {
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var response = await browser.GetAsync(login);
        return response.Headers.Location!;
    }

    /// <summary>The token store over a file, as the DPAPI store is on Windows.</summary>
    private sealed class FileTokenStore(string path) : ITokenStore
    {
        public TokenRead Read() => File.Exists(path) ? TokenRead.Token(File.ReadAllText(path)) : TokenRead.Absent;

        public void Save(string token) => File.WriteAllText(path, token);

        public void Clear() => File.Delete(path);
    }
}
