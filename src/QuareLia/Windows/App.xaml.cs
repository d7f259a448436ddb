using System.Windows;
using System.Windows.Threading;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;
using QuareLia.Windows.UI;

namespace QuareLia.Windows;

/// <summary>The tray application: creates the app's services on the UI thread and disposes them on exit.</summary>
public partial class App : Application
{
    private static readonly TimeSpan RecheckAfter = TimeSpan.FromHours(24);
    private static readonly TimeSpan RetryAfterFailure = TimeSpan.FromHours(1);

    private readonly Uri? launchCallback;
    private WindowsTheme? theme;
    private AuthSession? auth;
    private WritingAssistantController? controller;
    private AttentionCoordinator? attention;
    private TrayIcon? tray;
    private IDisposable? heartbeat;
    private DispatcherTimer? recheck;
    private DispatcherTimer? updates;
    private DateTimeOffset? lastUpdateCheck;
    private DateTimeOffset? lastUpdateFailure;
    private (int Build, string Sha256)? offered;
    private bool installing;

    internal App(Uri? launchCallback = null) => this.launchCallback = launchCallback;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        theme = new WindowsTheme();
        AppAppearance.Use(theme);
        ShortcutIcons.Follow(theme);
        var gating = new GatingStore();
        var state = new PauseState(gating);
        auth = AuthSession.CreateDefault();
        auth.ResumeSavedSignIns();
        _ = auth.RestoreAsync();
        // The session throttles its own rechecks; the timer only gives it the chance.
        recheck = new DispatcherTimer(TimeSpan.FromMinutes(5), DispatcherPriority.Background, (_, _) => _ = auth.RefreshIfStaleAsync(), Dispatcher);
        var window = new MainWindow(state, auth, gating, theme);
        window.AutomaticUpdatesTurnedOn += () => _ = CheckForUpdateAsync(force: true);
        var renderer = new GhostRenderer();
        renderer.Prepare();
        controller = new WritingAssistantController(window, state, auth, gating, renderer);
        window.ShowCap(() => Cap);
        attention = new AttentionCoordinator(new AttentionWindowController { Theme = theme }, auth,
            capResetsAt: () => Cap?.ResetsAt, capMonthly: () => Cap?.IsMonthly);
        auth.Changed += (_, _) => attention.Reevaluate();
        controller.CapChanged += attention.Reevaluate;
        OnboardingWindow.OpenChanged += (_, _) => attention.IsSuppressed = OnboardingWindow.IsOpen;
        tray = new TrayIcon(theme, auth, gating, state, () => Cap, attentionElsewhere: () => ModelInstall.Shared.NeedsRepair)
        {
            Foreground = () => controller.ForegroundApplication is { } app
                ? (new(app.Id, app.Name), app.BrowserHost, AppAllowlist.IsBrowser(app.Id), gating.Policy.Allowlist.IsAllowed(app.Id))
                : null,
        };
        controller.CapChanged += () => tray.Repaint(null, EventArgs.Empty);
        // The badge reads NeedsRepair, which moves with the install's phase, not its download progress.
        ModelInstall.Shared.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ModelInstall.CurrentPhase))
                Dispatcher.BeginInvoke(() => tray.Repaint(null, EventArgs.Empty));
        };
        tray.SettingsRequested += window.ShowFromTray;
        tray.AccountRequested += window.ShowAccount;
        tray.AboutFreeLimitRequested += attention.PresentFreeLimitExplanation;
        tray.QuitRequested += Shutdown;
        StartOnboarding();
        LlamaJudgeEngine.PrewarmBackend();
        attention.Reevaluate();
        heartbeat = Heartbeat.Start(SynchronizationContext.Current!);
        DevelopmentProtocolRegistration.Register();
        LaunchAtLogin.ApplyOptIn();
        updates = new DispatcherTimer(TimeSpan.FromHours(1), DispatcherPriority.Background, (_, _) => _ = CheckForUpdateAsync(), Dispatcher);
        _ = CheckForUpdateAsync();
        if (launchCallback is { } callback) HandleCallback(callback);
    }

    /// <summary>The usage cap in force, as the suggestion engine last reported it.</summary>
    private CapInfo? Cap => controller?.CapInfo;

    /// <summary>
    /// First run: the onboarding window, or silent completion when there is nothing left to show;
    /// later runs: the model repair window, which starts the repair, when the privacy model is unusable, else
    /// a model refresh. Each launch first settles a model probation an earlier launch left pending.
    /// </summary>
    private void StartOnboarding()
    {
        var install = ModelInstall.Shared;
        _ = Task.Run(install.VerifyProbationIfPendingAsync);
        if (OnboardingState.Shared.IsNeeded)
        {
            if (OnboardingFlow.CompletesWithoutWindow(OnboardingWindow.IsOpen, ModelInstall.IsInstalled, auth!.IsSignedIn))
                OnboardingState.Shared.MarkComplete();
            else
                ShowOnboarding(new OnboardingWindow(auth, _ => attention?.Reevaluate()));
        }
        else if (install.NeedsRepair)
        {
            ShowOnboarding(new OnboardingWindow(auth!, _ => attention?.Reevaluate(), recoveryOnly: true));
            _ = install.RetryAsync();
        }
        else
        {
            _ = install.RefreshIfOutdatedAsync();
        }
    }

    private void ShowOnboarding(OnboardingWindow onboarding)
    {
        AppAppearance.Follow(onboarding);
        ThemeIconResources.Follow(onboarding, theme!);
        onboarding.Show();
    }

    /// <summary>A <c>quarelia://</c> hand-back from the browser, at launch or from a later launch.</summary>
    internal void HandleCallback(Uri callback) => _ = auth?.HandleCallbackAsync(callback);

    /// <summary>
    /// Checks the feed when <see cref="UpdateCheckPolicy"/> says a check is due and, with automatic
    /// updates on, installs a release it may offer and quits for the relaunch helper.
    /// </summary>
    private async Task CheckForUpdateAsync(bool force = false)
    {
        var now = DateTimeOffset.Now;
        var rollback = new UpdateRollback();
        if (installing
            || !force && !UpdateCheckPolicy.IsDue(lastUpdateCheck, lastUpdateFailure, now, RecheckAfter, RetryAfterFailure)
            || !UpdateCheckPolicy.MayUpdateApp(rollback.IsPending, ModelInstall.Shared.IsProving))
        {
            return;
        }
        try
        {
            var release = await AppUpdater.CheckAsync(CancellationToken.None);
            lastUpdateCheck = DateTimeOffset.Now;
            // With automatic updates on, the offer is taken as it is made: nothing refuses it.
            if (release is null || !UpdatePreferences.AutoInstall
                || UpdateCheckPolicy.OfferAfter((release.Build, release.Sha256), refused: false, rollback.Withdrawn(release.Build), offered)
                    != UpdateCheckPolicy.OfferAfterCheck.Offer)
            {
                return;
            }
            offered = (release.Build, release.Sha256);
            installing = true;
            if (await AppUpdater.InstallAsync(release, null, CancellationToken.None))
            {
                Shutdown();
            }
        }
        catch (Exception error) when (error is AppUpdater.UpdateException or HttpRequestException or IOException or InvalidOperationException)
        {
            lastUpdateFailure = DateTimeOffset.Now;
            DevelopmentDiagnostics.ErrorLineFor("update", "update check failed: " + error.Message);
        }
        finally
        {
            installing = false;
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        recheck?.Stop();
        updates?.Stop();
        heartbeat?.Dispose();
        controller?.Dispose();
        tray?.Dispose();
        theme?.Dispose();
        CrashWatchdog.MarkCleanShutdown();
        DevelopmentDiagnostics.CloseLog();
        base.OnExit(e);
    }
}
