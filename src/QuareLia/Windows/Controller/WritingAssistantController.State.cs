using System.Diagnostics;
using System.Text;
using System.Windows.Threading;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Memory;
using QuareLia.Windows.Monitoring;
using QuareLia.Windows.UI;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Accessibility;

namespace QuareLia.Windows.Controller;

/// <summary>
/// The controller's state and its construction: what App hands over (the main window, whose
/// dispatcher is the UI thread, the pause state, the session, the switches and the renderer), and
/// what the controller builds and owns itself, as <see cref="Dispose"/> tears it down.
/// </summary>
internal sealed partial class WritingAssistantController : IDisposable, IShortcutHost
{
    private readonly MainWindow window;
    private readonly PauseState state;
    private readonly AuthSession auth;
    private readonly GatingStore gating;
    private readonly GhostRenderer renderer;
    private readonly InputMonitor monitor;
    private readonly KeystrokeInterceptor interceptor;
    private readonly MouseHook? mouseClicks;
    private readonly List<IDisposable> hooks = [];
    private readonly DispatcherTimer refresh;
    private readonly UiStallProbe? uiStallProbe;
    private readonly LlamaJudgeEngine judgeEngine;
    private readonly LlamaEmbeddingEngine embeddingEngine;
    private readonly JudgeWebsiteClassifier websiteClassifier;
    private readonly ProactiveDetector proactiveDetector;
    private readonly SuggestionSuppression suppression;
    private readonly ActivityWarmUp activityWarm;
    private readonly SuggestionEventRecorder suggestionEvents;
    private readonly RephraseCoachmark rephraseCoachmark = RephraseCoachmark.Shared;
    private readonly UnshownProactiveResult unshownProactive = new();
    private readonly SuspendedProactiveReplies<SuspendedReply> suspendedProactive = new();
    private readonly SendGestureChecks sendChecks = new();
    private readonly long clockOrigin = Stopwatch.GetTimestamp();

    private bool disposed;

    // The engine and its pipelines, built on first use and destroyed on an account change.
    private SuggestionEngine? engine;
    private string? engineIdentity;
    private Action<CapInfo>? engineCapChanged;
    private CompletionPipeline? completionPipeline;
    private CorrectionPipeline? correctionPipeline;
    private Task? completionWork;
    private Task? correctionWork;
    private Task? rephraseWork;
    private Task? proactiveWork;
    private Task acceptanceWork = Task.CompletedTask;
    private Task eventWork = Task.CompletedTask;
    private string? capAccount;

    /// <summary>The monthly token cap the engine last reported, for the account it belongs to.</summary>
    internal CapInfo? CapInfo { get; private set; }

    /// <summary>The engine reported a new cap, on the UI thread.</summary>
    internal event Action? CapChanged;

    /// <summary>The application (and site) of the last focused field, read or declined; the tray's pause rows act on it.</summary>
    internal AppIdentity? ForegroundApplication { get; private set; }

    // What is on screen or on its way.
    private CompletionEdit? pendingCompletion;
    private CompletionEdit? retainedCompletion;
    private ParagraphEdit? pendingEdit;
    private ProactiveEdit? pendingProactive;
    private ProactiveVariants? proactiveVariants;
    private RephraseEdit? pendingRephrase;
    private RephraseSession? rephraseSession;
    private RephraseDisplay? rephraseDisplay;
    private (RephraseSession Session, RephraseAnalysisRequest Request, CompletionResult Result, long ReadyAt)? rephraseAwaitingRead;
    private bool rephraseStarting;
    private bool manualProactiveStarting;
    private GhostKeystrokeReducer.Shown ghost = new("", "", "", false);
    private bool completionResultPending;
    private (TimeSpan Until, TimeSpan? Keystroke)? unansweredFire;

    // Proactive requests.
    private long proactiveRequestId;
    private CancellationTokenSource? proactiveCancellation;
    private string? proactiveAskedContext;
    private string proactiveAskedSurfaceKey = "";
    private TimeSpan? burstUntil;
    private (SendGesture Kind, TimeSpan When)? lastSendGesture;

    // The loading balloon.
    private CancellationTokenSource? loadingReveal;
    private CancellationTokenSource? loadingHold;
    private CancellationTokenSource? loadingHandoffWatchdog;
    private bool loadingHandoff;
    private long loadingShownAt;
    private TextSnapshot? loadingSnapshot;
    private string? loadingContext;
    private bool loadingIsProactive;

    // Typing and the idle timers.
    private IdleArmingPolicy.Arms arms;
    private readonly List<PendingKey> pendingKeys = [];
    private TimeSpan? lastKeystrokeAt;
    private WritingContext? observedInput;
    private bool keysReleased;
    private long newlineMovedCaretAt;
    private long canvasKeysSentAt;
    private long appSwitchedAt;

    // Applying an accepted suggestion.
    private volatile bool applying;
    private CancellationTokenSource? applyCancellation;
    private CancellationTokenSource? readableCanvasApplyCancellation;
    private WritingContext? appliedSuggestionOrigin;
    private string? appliedSuggestionText;
    private long lastAppliedAt;

    // Visibility of what is shown.
    private SuggestionVisibilityPolicy.TrackerState tracker = SuggestionVisibilityPolicy.TrackerState.Initial;
    private bool restorePending;
    private int staleRenderRetries;
    private ScreenRect lastRenderedFrame;
    private TimeSpan? lastScrollAt;
    private TextSnapshot? lastScrollRead;
    private TimeSpan lastScrollReadAt;
    private string pendingWindowTitle = "";
    private WritingContext? pendingFieldRead;
    private (nint Host, long Browser, ScreenRect Frame)? heldClick;
    private int foregroundProcessId;
    /// <summary>Whether QuareLia is the active application, fed every foreground window.</summary>
    private readonly ForegroundActivation activation = new((uint)Environment.ProcessId);
    private long docsBodyFocusEpoch = -1;

    // The local memory's reads.
    private FieldLeft? handledFieldLeft;
    private (WritingContext Field, TimeSpan LeftAt)? leftWindowField;

    // The rephrase coachmark.
    private TimeSpan? coachmarkDueAt;
    private WritingContext? coachmarkShownOver;

    // The refresh pass's own timing and log state.
    private readonly Dictionary<string, string> observationLogState = new(StringComparer.Ordinal);
    private readonly StringBuilder refreshStages = new();
    private string refreshStage = "";
    private long refreshStageAt;

    private static readonly TimeSpan ProactiveBurstLength = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan AppSwitchCooldown = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan CorrectionApplyCooldown = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan LeftWindowReadWait = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Builds the controller over the window App shows. It creates the input monitor, the keyboard
    /// and mouse hooks, the WinEvent hooks, the refresh timer, the local judges and the proactive
    /// detector, and starts observing.
    /// </summary>
    internal WritingAssistantController(
        MainWindow window, PauseState state, AuthSession auth, GatingStore gating, GhostRenderer renderer)
    {
        this.window = window;
        this.state = state;
        this.auth = auth;
        this.gating = gating;
        this.renderer = renderer;
        capAccount = auth.UserId;
        if (auth.IsSignedIn) RestorePersistedCap();
        suppression = new SuggestionSuppression();
        suggestionEvents = new SuggestionEventRecorder(this);
        activityWarm = new ActivityWarmUp(
            _ => MaskerFactory.Following.IsLoaded,
            browser => { _ = MaskerFactory.Following.WarmUpAsync(); },
            () =>
            {
                if (BackendConfig.Current.RestApiUri is { } restBase)
                    _ = SharedHttp.ConnectionWarm.WarmIfIdle(restBase);
            },
            null,
            MaskerFactory.Following.HoldForFocus);

        judgeEngine = new LlamaJudgeEngine(JudgeModelStore.ModelPath);
        embeddingEngine = new LlamaEmbeddingEngine();
        websiteClassifier = new JudgeWebsiteClassifier(judgeEngine);
        proactiveDetector = new ProactiveDetector
        {
            WebsiteClassifier = websiteClassifier,
            WebsiteChangeJudge = new JudgeChangeJudge(judgeEngine),
            ConversationReplacedFrom = key => window.Dispatcher.BeginInvoke(() => ProactiveConversationReplaced(key)),
            TwinChatNamed = key => window.Dispatcher.BeginInvoke(() => ProactiveTwinChatNamed(key)),
            ConversationRetitled = (from, to) =>
            {
                if (pendingProactive is { } shown) pendingProactive = RetitledReply(shown, from, to);
            },
            DecisionLogged = line => DevelopmentDiagnostics.Debug("proactive.check", line),
        };
        proactiveDetector.WebsiteClassificationCompleted +=
            () => window.Dispatcher.BeginInvoke(() => { if (!disposed) TimedRefresh(); });
        LocalMemory.Shared.Attach(proactiveDetector);
        LocalMemory.Shared.UseEngines(judgeEngine, embeddingEngine);

        monitor = new InputMonitor((application, signals) => ObservationGate.Reason(
            gating.ShouldObserve(application, signals), auth.IsRestored, OnboardingState.Shared.IsNeeded, auth)
            == ObservationGate.Allowed);
        monitor.NativeDraftObserved += NativeDraftObserved;
        monitor.Identified += (application, _) => ForegroundApplication = application;
        // A native read moved the canvas caret with keys of its own; that move is no scroll.
        monitor.NativeDraftObserved += () => Interlocked.Exchange(ref canvasKeysSentAt, Stopwatch.GetTimestamp());
        monitor.Invalidate(state.IsPaused);
        NativeCanvasDraftReader.ReadAllowed = _ => !disposed && !state.IsPaused;
        interceptor = new KeystrokeInterceptor(this, action => window.Dispatcher.BeginInvoke(action));
        interceptor.KeyPressed += KeyObserved;
        interceptor.KeyReleased += (_, _) => window.Dispatcher.BeginInvoke(() => keysReleased = true);
        RefreshShortcuts();
        mouseClicks = MouseHook.Start(MouseClicked, (x, y) => MouseWheelHandler(window, x, y));
        foreach (uint windowEvent in new[]
        {
            AccessibilityEvents.ForegroundChanged, AccessibilityEvents.Focus, AccessibilityEvents.Geometry,
            AccessibilityEvents.ValueChanged, AccessibilityEvents.Selection,
        })
        {
            hooks.Add(new WinEventHook(windowEvent, OnWindowEvent));
        }
        activation.Seed(ForegroundWindowOf(PInvoke.GetForegroundWindow()));

        renderer.RephraseModeSelected += SelectRephraseModeFromMenu;
        renderer.CustomRephraseSubmitted += RequestCustomRephrase;
        renderer.AcceptRequested += () => AcceptFromKeyboard(window);
        renderer.DismissRequested += () => CloseFromKeyboard(window);
        ShortcutStore.Shared.Changed += ShortcutsChanged;
        auth.Changed += AuthChanged;
        state.PausedChanged += PauseChanged;

        uiStallProbe = UiStallProbe.StartIfLogging(window.Dispatcher);
        refresh = new DispatcherTimer(ProactiveHeartbeatInterval, DispatcherPriority.Background, ProactiveTimerElapsed, window.Dispatcher);
        refresh.Start();
        DevelopmentDiagnostics.State("writing.controller", "started", null);
    }

    /// <summary>A mouse press seen by the hook: the session and window under it are taken on the
    /// hook's thread, the rest runs on the UI thread.</summary>
    private void MouseClicked(int x, int y)
    {
        if (disposed) return;
        long pressedAt = Stopwatch.GetTimestamp();
        var owner = Volatile.Read(ref rephraseSession);
        long clickedWindow = WindowAtPoint(x, y);
        window.Dispatcher.BeginInvoke(() =>
        {
            if (disposed) return;
            lastSendGesture = (SendGesture.Click, Stopwatch.GetElapsedTime(clockOrigin, pressedAt));
            ProactiveClick(x, y, owner, clickedWindow, pressedAt);
        });
    }

    /// <summary>
    /// Reports what the user was shown and what was thrown away to the engine that made it. The
    /// reports join <see cref="eventWork"/>, which an engine waits on before it is disposed.
    /// </summary>
    private sealed class SuggestionEventRecorder(WritingAssistantController owner)
    {
        internal void RecordShown(string? suggestionId)
        {
            if (suggestionId is null || owner.engine is not { } engine) return;
            owner.eventWork = Task.WhenAll(owner.eventWork, engine.RecordEventAsync(suggestionId, "shown"));
        }

        internal void RecordDiscard(string? suggestionId, string reason)
        {
            if (suggestionId is null || owner.engine is not { } engine) return;
            owner.eventWork = Task.WhenAll(owner.eventWork, engine.RecordEventAsync(suggestionId, "discarded", reason));
        }
    }

    /// <summary>One out-of-context WinEvent hook on the UI thread, unhooked on dispose.</summary>
    private sealed class WinEventHook : IDisposable
    {
        private readonly WINEVENTPROC callback;
        private HWINEVENTHOOK handle;

        internal WinEventHook(uint windowEvent, WINEVENTPROC callback)
        {
            // The delegate is kept in a field so the collector never frees what the system calls.
            this.callback = callback;
            handle = PInvoke.SetWinEventHook(windowEvent, windowEvent, default, this.callback, 0, 0, 0);
        }

        public void Dispose()
        {
            if (handle == default) return;
            PInvoke.UnhookWinEvent(handle);
            handle = default;
        }
    }
}
