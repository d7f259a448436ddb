using System.ComponentModel;
using System.Runtime.CompilerServices;
using QuareLia.Windows.LLM;
using PIIMasker;

namespace QuareLia.Windows.Controller;

/// The person-visible state of getting the privacy model onto this PC.
/// Shared is the instance every consumer observes.
internal sealed class ModelInstall : INotifyPropertyChanged
{
    internal enum Phase { Idle, Installing, Error, Complete }

    /// Why the install failed, so the failure screen can say something a
    /// person can act on instead of one message for every cause.
    internal enum Failure { Offline, Unreachable, Corrupted, Misconfigured, NeedsSpace, StoreUnwritable, Refused, Unloadable }

    internal const string DownloadUrl = "https://quarelia.example";

    private const string Subsystem = "model-install";
    private const double DownloadFloor = 0.04;
    private const double DownloadCeiling = 0.82;

    private readonly Func<ModelPin, ModelInstaller> installerFactory;
    private readonly Func<ModelPin?> pinSource;
    private readonly Func<bool> installedSource;
    private readonly bool installedSourceInjected;
    private readonly Func<CancellationToken, Task<bool>> hostRefuses;
    private readonly Func<bool> installedToRoot;
    private readonly Func<ModelRollback> rollbackSource;
    private readonly Func<string, CancellationToken, Task<ModelProbeResult>> probe;
    private readonly Func<bool> appOnProbation;
    private readonly Func<bool> autoInstall;
    private readonly Func<CancellationToken, Task<bool>> meteredConnection;
    private readonly Action? modelChanged;
    private readonly JudgeInstallPlan? judge;

    private bool judgePending;
    private CancellationTokenSource? running;
    private Phase phase;
    private Failure? failure;
    private double progress;
    private Task? inFlight;
    private bool claimed;
    private bool refreshing;
    private bool silent;
    private bool forceRequested;
    private bool settleOwed;
    private bool verifying;
    private bool verifyOwed;
    private bool? owedRequest;
    private bool proving;
    private int refreshFailures;
    private long? refreshRetryAt;
    private double privacyShare = 1.0;
    private string activity = "Preparing…";
    private readonly object gate = new();

    // -----------------------------------------------------------------------
    // Publishing
    // -----------------------------------------------------------------------

    internal static ModelInstall Shared { get; } = new(
        modelChanged: () =>
        {
            _ = MaskerFactory.Following.WarmUpAsync();
            MaskerFactory.StartGpuCheck();
        },
        judge: JudgeInstallPlan.Production());

    // -----------------------------------------------------------------------
    // State
    // -----------------------------------------------------------------------

    internal ModelInstall(Func<ModelPin?>? pinSource = null, Func<ModelPin, ModelInstaller>? installerFactory = null,
        Func<bool>? installedSource = null, Func<CancellationToken, Task<bool>>? hostRefuses = null,
        Func<bool>? installedToRoot = null, Func<ModelRollback>? rollbackSource = null,
        Func<string, CancellationToken, Task<ModelProbeResult>>? probe = null, Func<bool>? appOnProbation = null,
        Func<bool>? autoInstall = null, Func<CancellationToken, Task<bool>>? meteredConnection = null,
        Action? modelChanged = null, JudgeInstallPlan? judge = null)
    {
        this.modelChanged = modelChanged;
        this.judge = judge;
        this.pinSource = pinSource ?? (() => MaskerFactory.DistributionPin);
        this.installerFactory = installerFactory
            ?? (pin => new ModelInstaller(MaskerFactory.InstallRoot, pin, MaskerFactory.DistributionClient));
        this.installedSource = installedSource ?? (() => IsInstalled);
        installedSourceInjected = installedSource != null;
        this.hostRefuses = hostRefuses ?? (token =>
        {
            var manifest = BackendConfig.Current.ManifestUri;
            return manifest is null
                ? Task.FromResult(false)
                : DistAccess.HostRefusesAsync(manifest, MaskerFactory.DistributionClient, token);
        });
        this.installedToRoot = installedToRoot ?? InstalledToTheInstallersStore;
        // With an injected installer and no injected rollback, a detached in-memory rollback keeps
        // tests off real storage.
        this.rollbackSource = rollbackSource
            ?? (installerFactory is null ? () => MaskerFactory.Rollback() : Detached());
        this.probe = probe ?? MaskerFactory.ProbeAsync;
        this.appOnProbation = appOnProbation ?? AppIsOnProbation;
        this.autoInstall = autoInstall ?? (() => UpdatePreferences.AutoInstall);
        this.meteredConnection = meteredConnection ?? (token => NetworkCost.IsExpensiveAsync(null, token));
    }

    /// True when the install store holds a complete copy of the pinned
    /// model — the strict check (ModelInstaller.IsCompleteModelDir).
    private bool InstalledToTheInstallersStore()
    {
        try
        {
            return pinSource() is { } pin
                && installerFactory(pin).CurrentModelDir is { } dir
                && ModelInstaller.IsCompleteModelDir(dir);
        }
        catch (Exception exception)
        {
            DevelopmentDiagnostics.ErrorLineFor(Subsystem,
                $"could not read the model store: {exception.GetType().Name}");
            return false;
        }
    }

    /// True when there is a judge plan and its model is missing.
    private bool JudgeMissing
        => judge is { } plan && plan.IsMissing;

    /// The rollback a test seam gets when no rollback store is injected: it
    /// keeps its records in memory under a throwaway temp root, so nothing
    /// touches real storage.
    private static Func<ModelRollback> Detached()
    {
        var records = new MemoryRecords();
        // A fresh GUID per Detached call keeps separate instances from sharing a root.
        var root = Path.Combine(Path.GetTempPath(), "quarelia-detached-model-" + Guid.NewGuid().ToString("N"));
        return () => new ModelRollback(root, records, ModelRollback.SettingsKeys.Default);
    }

    /// True when the app's own update is still on probation. A read that
    /// cannot be trusted is read as on probation.
    private static bool AppIsOnProbation()
    {
        try
        {
            return new UpdateRollback().IsPending;
        }
        catch (UpdateStore.UnavailableException)
        {
            // An unreadable update store counts as on probation, so no model refresh runs on top
            // of an app update that may still roll back.
            return true;
        }
    }

    /// An in-memory rollback store for Detached.
    private sealed class MemoryRecords : IRollbackStore
    {
        private readonly Dictionary<string, string> values = new();

        public string? Read(string key)
        {
            lock (values) return values.GetValueOrDefault(key);
        }

        public void Write(string key, string? value)
        {
            lock (values)
            {
                if (value is null) values.Remove(key);
                else values[key] = value;
            }
        }
    }

    // -----------------------------------------------------------------------

    public event PropertyChangedEventHandler? PropertyChanged;

    internal Phase CurrentPhase
    {
        get => phase;
        private set => Set(ref phase, value);
    }

    /// The classified failure behind the current Error phase. The failure
    /// screen writes its headline and body from this via FailureTitle and
    /// FailureBody.
    internal Failure? CurrentFailure
    {
        get => failure;
        private set => Set(ref failure, value);
    }

    /// The latest observed progress fraction in [0, 1].
    internal double Progress
    {
        get => progress;
        private set => Set(ref progress, value);
    }

    /// The progress value as a whole-number percentage.
    internal int ProgressPercent => (int)Math.Round(Progress * 100);

    internal string Activity
    {
        get => activity;
        private set => Set(ref activity, value);
    }

    // -----------------------------------------------------------------------
    // Work
    // -----------------------------------------------------------------------

    /// Maps one ModelInstaller transport report onto user-facing progress. The
    /// privacy model's part of the bar is privacyShare; a judge install pending
    /// after it fills the rest.
    private void Advance(ModelInstaller.Progress report)
    {
        switch (report)
        {
            case ModelInstaller.Progress.Checking:
                Activity = "Checking for the latest version…";
                // Bar layout for the privacy share: checking at 4%, download spans 4%–82%, verify
                // at 82%, unpack at 90%, done at 100%.
                Progress = privacyShare * DownloadFloor;
                break;
            case ModelInstaller.Progress.Downloading downloading:
                Activity = "Downloading…";
                Progress = privacyShare * (DownloadFloor +
                    (DownloadCeiling - DownloadFloor) * Math.Clamp(downloading.Fraction, 0, 1));
                break;
            case ModelInstaller.Progress.Verifying:
                Activity = "Verifying…";
                Progress = privacyShare * DownloadCeiling;
                break;
            case ModelInstaller.Progress.Installing:
                Activity = "Unpacking…";
                Progress = privacyShare * 0.9;
                break;
            case ModelInstaller.Progress.Installed or ModelInstaller.Progress.UpToDate:
                if (judgePending)
                {
                    // The bar never moves backwards.
                    Activity = "Downloading…";
                    // Max keeps the bar from dropping if a later report already moved it past the
                    // privacy share.
                    Progress = Math.Max(Progress, privacyShare);
                }
                else
                {
                    Activity = "Installed";
                    Progress = 1;
                }
                break;
        }
    }

    private void ReportProgress(ModelInstaller.Progress report)
        => Report(() => Advance(report), final: false);

    /// True when there is a usable privacy model on this PC. MaskerFactory
    /// does the probing.
    internal static bool IsInstalled => MaskerFactory.FindModelDirectory() is not null;

    /// True when this PC has a model problem worth showing a startup dialog
    /// about while nothing is installing: the model store reports the model
    /// unusable, or the last attempt ended but the model is not there.
    internal bool NeedsRepair => NeedsRepairFor(CurrentPhase, IsInstalled, ModelStore.CurrentState == ModelStore.State.Unloadable);

    internal static bool NeedsRepairFor(Phase phase, bool modelAvailable, bool modelUnusable)
    {
        // A retry or the launch refresh is already running — do not stack a
        // second dialog on top of it.
        if (phase == Phase.Installing) return false;
        // An unusable model needs repair even when the last pass reported Complete or Idle.
        if (modelUnusable) return true;
        return phase is Phase.Error or Phase.Complete && !modelAvailable;
    }

    /// Starts the guided install.
    internal Task StartAsync() => Task.Run(() => Run(silentRun: false, force: false));

    /// The same fetch, forced past the "already installed" check. Also
    /// forgets the versions this PC refused: an explicit Try again is a person
    /// choosing one more attempt.
    internal Task RetryAsync()
        => Task.Run(() =>
        {
            try
            {
                // Failing to clear the blocklist is logged but does not stop the retry.
                rollbackSource().ClearBlocklist();
            }
            catch (Exception exception)
            {
                DevelopmentDiagnostics.ErrorLineFor(Subsystem,
                    $"could not clear the refused versions: {exception.Message}");
            }
            return Run(silentRun: false, force: true);
        });

    /// The launch / focus entry: a silent refresh of an installed model,
    /// skipped while backing off after failures, when nothing is in our store,
    /// when automatic installs are off (unless the judge is missing), and while
    /// the app itself is on probation.
    internal Task RefreshIfOutdatedAsync()
    {
        try
        {
            lock (gate)
            {
                // Within the back-off window the launch and focus refresh is a no-op.
                if (refreshRetryAt is { } retryAt && Environment.TickCount64 < retryAt)
                    return Task.CompletedTask;
            }
            if (!installedToRoot())
                // No model in our store: there is nothing a background refresh
                // can put right.
                return Task.CompletedTask;
            // A judge-missing install pulls even with AutoInstall off; the
            // probation guard still applies.
            if (!JudgeMissing && !autoInstall() || appOnProbation())
                return Task.CompletedTask;
        }
        catch (Exception exception)
        {
            DevelopmentDiagnostics.ErrorLineFor(Subsystem, $"model refresh skipped: {exception.Message}");
            return Task.CompletedTask;
        }
        return Run(silentRun: true, force: false);
    }

    /// Reports a model that is present but unusable. A run in progress or a
    /// failure already on screen is respected.
    internal void ReportUnloadable()
    {
        lock (gate)
        {
            // An Installing pass will report its own outcome, and an Error already on screen keeps
            // its more specific cause.
            if (CurrentPhase is Phase.Installing or Phase.Error) return;
            Fail(Failure.Unloadable);
        }
    }

    /// True while a freshly installed model is on probation.
    internal bool IsProving
    {
        get { lock (gate) return proving; }
    }

    private Task Run(bool silentRun, bool force)
    {
        lock (gate)
        {
            // A visible request joining a silent refresh takes over that pass instead of starting
            // a second one: the pass turns visible, the screen resets to Installing, and
            // settleOwed makes Release finish the screen if the silent pass ends without a final
            // report.
            if (!silentRun && refreshing)
            {
                silent = false;
                // Or-ed so a forced request is never downgraded by a later unforced one.
                forceRequested |= force;
                settleOwed = true;
                CurrentFailure = null;
                Progress = 0;
                Activity = "Preparing…";
                CurrentPhase = Phase.Installing;
                return inFlight ?? Task.CompletedTask;
            }
            // Only one pass holds the claim at a time; other callers get the running task, or a
            // completed task when inFlight was not recorded.
            if (claimed)
            {
                // A visible request landing during a probation pass is recorded
                // and replayed from Release once the pass is done.
                if (verifying && !silentRun)
                {
                    // Force is or-ed into any earlier deferred request so two deferred calls
                    // replay as one, forced if either was.
                    owedRequest = (owedRequest ?? false) | force;
                    CurrentFailure = null;
                    Progress = 0;
                    Activity = "Preparing…";
                    CurrentPhase = Phase.Installing;
                }
                return inFlight ?? Task.CompletedTask;
            }
            // The flags are reset here, inside the lock, so state left by a previous pass cannot
            // leak into this one.
            claimed = true;
            refreshing = silentRun;
            silent = silentRun;
            forceRequested = false;
            settleOwed = false;
        }
        // Assigned before the try so a Begin that throws still Releases.
        Task? run = null;
        // Begin returns null when it decided without starting work; the finally then frees the
        // claim, as it also does when Begin throws.
        try { run = Begin(silentRun, force); }
        catch (Exception exception)
        {
            DevelopmentDiagnostics.ErrorLineFor(Subsystem, $"model install could not start: {exception.GetType().Name}");
            Report(() => Fail(Failure.Unreachable));
        }
        finally { if (run is null) Release(); }
        return run ?? Task.CompletedTask;
    }

    private Task? Begin(bool silentRun, bool force)
    {
        bool installedToRootNow = installedToRoot();
        bool judgeMissing = JudgeMissing;
        if (!silentRun && !force && installedToRootNow && !judgeMissing)
        {
            Report(() =>
            {
                Progress = 1;
                Activity = "Installed";
                CurrentPhase = Phase.Complete;
            });
            return null;
        }
        // A silent refresh waits while the installed model is on probation.
        if (silentRun && !force && installedToRootNow && ModelOnProbation())
        {
            return null;
        }
        var pin = pinSource();
        // No pin: a real install cannot start — say so when a person asked.
        if (pin is null)
        {
            if (silentRun) return null;
            // Without a pin a model found by the looser IsInstalled check still counts as done for
            // an unforced request.
            if (!force && installedSource())
            {
                Report(() =>
                {
                    Progress = 1;
                    Activity = "Installed";
                    CurrentPhase = Phase.Complete;
                });
                return null;
            }
            Report(() => Fail(Failure.Misconfigured));
            return null;
        }
        // A missing judge with no source could never complete, so it is reported rather than
        // downloading the privacy model first and then failing.
        if (judge is { IsMissing: true } plan && plan.Source() is null)
        {
            if (silentRun) return null;
            DevelopmentDiagnostics.ErrorLineFor(Subsystem,
                "judge model install: no distribution base configured");
            Report(() => Fail(Failure.Misconfigured));
            return null;
        }
        CancellationToken token;
        Task task;
        lock (gate)
        {
            // The previous source is disposed only here, under the gate; Cancel therefore
            // tolerates ObjectDisposedException.
            running?.Dispose();
            running = new CancellationTokenSource();
            token = running.Token;
        }
        Report(() =>
        {
            CurrentFailure = null;
            Progress = 0;
            Activity = "Preparing…";
            CurrentPhase = Phase.Installing;
        }, final: false);
        task = RunAsync(pin, force, silentRun, token);
        // Stored only while running; a task that already finished must not linger as inFlight
        // after its own Release cleared it.
        lock (gate) { if (!task.IsCompleted) inFlight = task; }
        return task;
    }

    /// Ends a pass: frees the claim, then settles whatever was owed while it
    /// ran — a visible request that joined a silent refresh, a request
    /// deferred during a probation pass, and a probation check that found the
    /// claim taken.
    private void Release()
    {
        bool owedSettlement;
        bool? deferredForce;
        bool proveOwed;
        lock (gate)
        {
            // Each owed item is read and cleared under the lock together with the claim, so a
            // request arriving right after sees a free claim instead of being lost.
            owedSettlement = settleOwed;
            settleOwed = false;
            deferredForce = owedRequest;
            owedRequest = null;
            proveOwed = verifyOwed;
            verifyOwed = false;
            claimed = false;
            refreshing = false;
            silent = false;
            proving = false;
            verifying = false;
            inFlight = null;
        }
        if (owedSettlement) _ = SettlePromotionAsync();
        if (deferredForce is { } force)
            Task.Run(() => Run(silentRun: false, force));
        if (proveOwed)
            Task.Run(VerifyProbationIfPendingAsync);
    }

    /// Applies a state change unless the pass is silent. Returns whether it
    /// was published.
    private bool Report(Action apply, bool final = true)
    {
        lock (gate)
        {
            if (silent) return false;
            // A final report means the pass settled the screen itself, so no settlement is owed.
            if (final) settleOwed = false;
            apply();
            return true;
        }
    }

    private async Task SettlePromotionAsync()
    {
        try
        {
            // Only a screen still showing Installing needs settling; anything else was already
            // resolved by a report.
            if (CurrentPhase != Phase.Installing) return;
            if (TakePendingForce())
            {
                // Phase goes to Idle first so the forced Run below is not treated as the same
                // pending screen.
                CurrentPhase = Phase.Idle;
                await Run(silentRun: false, force: true).ConfigureAwait(false);
                return;
            }
            if (installedToRoot())
            {
                Progress = 1;
                Activity = "Installed";
                CurrentPhase = Phase.Complete;
                return;
            }
            // Keeps any failure already classified; otherwise the joined silent pass ended without
            // a visible outcome and is shown as Unreachable.
            Fail(CurrentFailure ?? Failure.Unreachable);
        }
        catch (Exception exception)
        {
            DevelopmentDiagnostics.ErrorLineFor(Subsystem,
                $"could not settle the install: {exception.GetType().Name}");
        }
    }

    /// Finishes a model probation left pending by an earlier launch. When the
    /// model is rolled back, the store is invalidated and listeners are told.
    internal async Task VerifyProbationIfPendingAsync()
    {
        lock (gate)
        {
            // A pass already holds the claim; the check is replayed by Release once it ends, so
            // probation is never verified while an install changes the store.
            if (claimed) { verifyOwed = true; return; }
            claimed = true;
            verifying = true;
        }
        try
        {
            var rollback = rollbackSource();
            if (!rollback.IsPending) return;
            lock (gate) proving = true;
            // CancellationToken.None: this check is not tied to an install and Cancel must not
            // abort a verdict midway.
            var verdict = await rollback.VerifyAsync(probe, CancellationToken.None).ConfigureAwait(false);
            DevelopmentDiagnostics.NoticeLineFor(Subsystem,
                $"model on probation from an earlier launch: {verdict}");
            if (verdict != ModelRollback.Verdict.RolledBack) return;
            ModelStore.Invalidate();
            modelChanged?.Invoke();
        }
        catch (Exception exception)
        {
            DevelopmentDiagnostics.ErrorLineFor(Subsystem,
                $"could not verify the model on probation: {exception.Message}");
        }
        finally
        {
            Release();
        }
    }

    /// Whether the installed model is still on probation. Fails safe (true)
    /// when the record cannot be read.
    private bool ModelOnProbation()
    {
        try { return rollbackSource().IsPending; }
        catch (Exception exception)
        {
            DevelopmentDiagnostics.ErrorLineFor(Subsystem,
                $"could not read the model's probation: {exception.Message}");
            // An unreadable record is treated as pending so no silent refresh replaces a model
            // whose probation is unknown.
            return true;
        }
    }

    // A visible request can turn a silent pass visible while it runs, so the
    // flag is re-read each time it matters.
    private bool SilentNow() { lock (gate) return silent; }
    private bool TakePendingForce()
    {
        lock (gate)
        {
            bool requested = forceRequested;
            forceRequested = false;
            return requested;
        }
    }

    private void BackOffRefresh()
    {
        lock (gate)
        {
            refreshFailures++;
            TimeSpan delay = TimeSpan.FromMinutes(
                10 * Math.Pow(2, Math.Min(refreshFailures - 1, 6)));
            if (delay > TimeSpan.FromHours(12)) delay = TimeSpan.FromHours(12);
            // TickCount64 is monotonic, so clock changes cannot shorten or extend the wait.
            refreshRetryAt = Environment.TickCount64 + (long)delay.TotalMilliseconds;
        }
    }

    private async Task RunAsync(ModelPin pin, bool force, bool silentRun, CancellationToken token)
    {
        bool failed = false;
        try
        {
            var installer = installerFactory(pin);
            var rollback = rollbackSource();
            string? installedVersion = installedSourceInjected
                ? (installedSource() ? pin.Version : null)
                : installer.InstalledVersion();
            bool modelDue = force
                || !IsCurrentVersionInstalled(installedSource(), installedVersion, pin.Version);
            bool judgeDue = JudgeMissing;
            bool downloadDue = modelDue | judgeDue;
            lock (gate)
            {
                judgePending = judgeDue;
                // Splits the bar by download size. Example: a 300 MB privacy model and a 100 MB
                // judge give privacyShare 0.75, so the privacy download spans 0.75 × (0.04…0.82)
                // and the judge fills 0.75…1.
                privacyShare = judgeDue && judge is not null
                    ? (double)pin.Bytes / (pin.Bytes + judge.Pin.Bytes)
                    : 1.0;
            }
            // A silent refresh with nothing to download, or whose model version
            // this PC refused, does nothing.
            if (silentRun && SilentNow()
                && (!downloadDue || !judgeDue && Blocked(rollback).Contains(pin.Version)))
            {
                return;
            }
            if (silentRun && SilentNow()
                && await meteredConnection(token).ConfigureAwait(false) && SilentNow())
            {
                DevelopmentDiagnostics.NoticeLineFor(Subsystem,
                    "model refresh deferred: the connection is metered");
                return;
            }
            bool refused = downloadDue && await hostRefuses(token).ConfigureAwait(false);
            if (refused)
            {
                DevelopmentDiagnostics.ErrorLineFor(Subsystem,
                    $"model {pin.Version} refused by the distribution host — " +
                    "this build's access token is missing or rejected");
                failed = true;
                Report(() => Fail(Failure.Refused));
                return;
            }
            string? previousVersion = installer.InstalledVersion();
            var outcome = await installer.EnsureLatestAsync(
                    force, Blocked(rollback), ReportProgress, token)
                .ConfigureAwait(false);
            // A Try again that joined a silent pass sets forceRequested; when the unforced attempt
            // installed nothing, one forced attempt is made so the person's request is honoured
            // within this pass.
            if (!outcome.Installed && TakePendingForce())
            {
                outcome = await installer.EnsureLatestAsync(
                        true, Blocked(rollback), ReportProgress, token)
                    .ConfigureAwait(false);
            }
            ModelRollback.Verdict? verdict = null;
            if (outcome.Installed)
            {
                DevelopmentDiagnostics.NoticeLineFor(Subsystem,
                    $"model {pin.Version} installed");
                // Probation is armed only when a different version replaced an existing one; a
                // first install has nothing to roll back to. The directory's file name is taken as
                // the installed version, so an unchanged name arms nothing.
                bool markerArmed = previousVersion is not null
                    && previousVersion != Path.GetFileName(outcome.Directory!);
                // proving is raised before Invalidate so observers reacting to the store change
                // already see the model as on probation.
                if (markerArmed)
                    lock (gate) proving = true;
                ModelStore.Invalidate();
                if (markerArmed)
                {
                    try
                    {
                        rollback.Arm(Path.GetFileName(outcome.Directory!), previousVersion);
                        verdict = await rollback.VerifyAsync(probe, token).ConfigureAwait(false);
                        DevelopmentDiagnostics.NoticeLineFor(Subsystem,
                            $"model {pin.Version} probation: {verdict}");
                    }
                    catch (UpdateStore.UnavailableException exception)
                    {
                        DevelopmentDiagnostics.ErrorLineFor(Subsystem,
                            $"model {pin.Version} could not be put on probation: {exception.Message}");
                    }
                    finally
                    {
                        lock (gate) proving = false;
                    }
                    // A rollback swaps the directory back, so the store is invalidated a second
                    // time to drop the rejected model that the first invalidate exposed.
                    if (verdict == ModelRollback.Verdict.RolledBack)
                        ModelStore.Invalidate();
                }
                modelChanged?.Invoke();
            }
            // Any pass that reaches here counts as a success for back-off, including a rollback,
            // since the network and host answered.
            lock (gate)
            {
                refreshFailures = 0;
                refreshRetryAt = null;
            }
            if (verdict == ModelRollback.Verdict.RolledBack)
            {
                Report(() => Fail(Failure.Corrupted));
                return;
            }
            if (judgeDue && judge is { IsMissing: true })
                await InstallJudgeAsync(judge, token).ConfigureAwait(false);
            lock (gate) judgePending = false;
            if (Report(() =>
                {
                    Progress = 1;
                    Activity = "Installed";
                    CurrentPhase = Phase.Complete;
                }))
            {
                DevelopmentDiagnostics.NoticeLineFor(Subsystem, $"model {pin.Version} ready");
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            Report(() => CurrentPhase = Phase.Idle);
        }
        catch (ModelInstaller.InstallException exception)
        {
            failed = true;
            if (!Report(() => Fail(Translate(exception.Kind))))
                DevelopmentDiagnostics.ErrorLineFor(Subsystem,
                    $"model {pin.Version} refresh failed, keeping the installed model: {exception.Kind}");
            else
                DevelopmentDiagnostics.ErrorLineFor(Subsystem,
                    $"model {pin.Version} install failed: {exception.Kind}");
        }
        catch (Exception exception)
        {
            failed = true;
            if (!Report(() => Fail(Translate(ModelInstaller.ClassifyFailure(exception)))))
                DevelopmentDiagnostics.ErrorLineFor(Subsystem,
                    $"model {pin.Version} refresh failed, keeping the installed model: {exception.GetType().Name}");
            else
                DevelopmentDiagnostics.ErrorLineFor(Subsystem,
                    $"model {pin.Version} install failed: {exception.GetType().Name}");
        }
        finally
        {
            // Reset in finally so a failed or cancelled pass cannot leave the next one scaled to a
            // stale share or reporting a pending judge.
            lock (gate) { judgePending = false; privacyShare = 1.0; }
            // Only silent failures back off; a visible failure is shown and the person decides
            // when to retry.
            if (failed && silentRun) BackOffRefresh();
            // Release runs last so owed settlements and deferred requests see the claim already
            // freed.
            Release();
        }
    }

    /// Fetches the judge model into its own directory after the privacy
    /// model. Its progress fills the bar from the privacy model's share to the
    /// end.
    private async Task InstallJudgeAsync(JudgeInstallPlan plan, CancellationToken token)
    {
        Uri source = plan.Source()
            ?? throw new ModelInstaller.InstallException(
                ModelInstaller.FailureKind.Misconfigured,
                "no judge model source", null);
        double share;
        lock (gate) share = privacyShare;
        var installer = new JudgeModelInstaller(plan.Root, plan.Pin, source);
        await installer.EnsureInstalledAsync(false,
            fraction => Report(() =>
            {
                Activity = "Downloading…";
                CurrentPhase = Phase.Installing;
                // Judge progress maps onto the remainder: with a share of 0.75, a fraction of 0.5
                // shows 0.875.
                Progress = share + fraction * (1.0 - share);
            }, final: false),
            token).ConfigureAwait(false);
        DevelopmentDiagnostics.NoticeLineFor(Subsystem,
            $"judge model {plan.Pin.Version} installed");
    }

    /// The versions this PC refused: empty when the store cannot be read.
    private static IReadOnlySet<string> Blocked(ModelRollback rollback)
    {
        try { return rollback.BlockedVersions; }
        catch (UpdateStore.UnavailableException) { return new HashSet<string>(); }
    }

    /// Whether a model is present and its recorded version is the pinned one.
    internal static bool IsCurrentVersionInstalled(
        bool modelPresent,
        string? installedVersion,
        string pinnedVersion) =>
        modelPresent && string.Equals(installedVersion, pinnedVersion, StringComparison.Ordinal);

    /// Maps an installer failure kind onto the failure screen's classification.
    internal static Failure Translate(ModelInstaller.FailureKind kind) => kind switch
    {
        ModelInstaller.FailureKind.Offline => Failure.Offline,
        ModelInstaller.FailureKind.IntegrityMismatch => Failure.Corrupted,
        ModelInstaller.FailureKind.Misconfigured => Failure.Misconfigured,
        ModelInstaller.FailureKind.Corrupted => Failure.Corrupted,
        ModelInstaller.FailureKind.NotEnoughSpace => Failure.NeedsSpace,
        ModelInstaller.FailureKind.StoreUnwritable => Failure.StoreUnwritable,
        _ => Failure.Unreachable,
    };

    /// The failure screen's retry action is offered for every failure except
    /// those a retry cannot fix.
    internal static bool IsRetryable(Failure failure)
        => failure is not (Failure.Misconfigured or Failure.Refused);

    /// The failure screen's headline.
    internal static string FailureTitle(Failure failure) => failure switch
    {
        Failure.Offline => "No internet connection",
        Failure.Unreachable => "Can’t reach QuareLia",
        Failure.Corrupted => "Download didn’t complete",
        Failure.Misconfigured => "Setup unavailable",
        Failure.NeedsSpace => "Not enough storage",
        Failure.StoreUnwritable => "Couldn’t save the model",
        Failure.Refused => "This version is out of date",
        Failure.Unloadable => "Couldn’t open the privacy model",
        _ => "Setup didn’t finish",
    };

    /// The failure screen's body.
    internal static string FailureBody(Failure failure) => failure switch
    {
        Failure.Offline
            => "QuareLia needs to connect to finish setting up. Check your connection and try again.",
        Failure.Unreachable
            => "We couldn’t reach QuareLia’s servers to finish setup. This is usually temporary. Please try again in a moment.",
        Failure.Corrupted
            => "The download was interrupted before it finished. Try again to get a fresh copy.",
        Failure.Misconfigured
            => "This copy of QuareLia isn’t fully configured. Reinstall the latest version from quarelia.example to finish setup.",
        Failure.NeedsSpace
            => "There isn’t enough free space to finish setting up. Free up some space on your PC and try again.",
        Failure.StoreUnwritable
            => "QuareLia couldn’t write to its data folder. Check that the folder is writable, then try again.",
        Failure.Refused
            => "This version of QuareLia is no longer authorized to download. Get the current version from quarelia.example.",
        Failure.Unloadable
            => "The privacy model on this PC couldn’t be opened, so suggestions are paused. Try again to get a fresh copy.",
        _ => "Setup could not finish. Please try again.",
    };

    /// The failure screen's action label. Failures without an in-place retry
    /// send the person to the latest version instead.
    internal static string FailureActionLabel(Failure failure)
        => IsRetryable(failure) ? "Try again" : "Download the latest version";

    /// Cancels an in-flight install. Safe to call when nothing is running.
    internal void Cancel()
    {
        try { running?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    // -----------------------------------------------------------------------

    private void Fail(Failure kind)
    {
        CurrentFailure = kind;
        CurrentPhase = Phase.Error;
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise no event, which keeps repeated progress reports from flooding
        // listeners.
        if (Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        // The percentage is a view of Progress, not a second store: one write
        // updates both.
        if (name == nameof(Progress))
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProgressPercent)));
        }
    }
}
