/*
 * Runs first-run setup, taking the user through sign-in and the model install, or in recovery mode
 * only the install, by reading a State snapshot from the auth session and installer and redrawing
 * every panel from it. Installer and auth events are moved onto the dispatcher and end in Render,
 * which also decides when setup counts as complete. Preview builds a window with a fixed State and
 * screen, which turns off the live-only behaviour: preference wiring, open tracking, the tray
 * hint, starting the install and marking completion. On close the window unsubscribes from
 * everything and reports through its callback whether setup finished.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using QuareLia.Windows.Controller;
namespace QuareLia.Windows.UI;

public partial class OnboardingWindow : Window
{
    /// <summary>
    /// Null for Preview windows despite the non-nullable type, so members that use it check for
    /// null first.
    /// </summary>
    readonly ModelInstall install;
    readonly AuthSession auth;
    /// <summary>
    /// When set, Read returns this snapshot unchanged and the window acts as a static preview.
    /// </summary>
    readonly State fixedState;
    /// <summary>
    /// Holds the last computed due value, so TrayHintWindow.ShowOnce runs only when it turns from
    /// false to true.
    /// </summary>
    bool trayHintDue;
    /// <summary>
    /// Records which mark InstallErrorMark currently shows, so the canvas is rebuilt only when the
    /// failure kind changes.
    /// </summary>
    InstallMark? installErrorMarkDrawn;
    readonly OnboardingState state = OnboardingState.Shared;
    readonly Action<bool> onFinished;
    readonly bool recoveryOnly;
    readonly DispatcherTimer caretBlink = new() { Interval = TimeSpan.FromMilliseconds(530) };
    OnboardingFlow.Screen screen;
    /// <summary>
    /// Shared by all instances and changed only through SetOpen, which raises OpenChanged on each
    /// real change; only live windows touch it.
    /// </summary>
    internal static bool IsOpen { get; private set; }
    internal bool IsRecovery => recoveryOnly;
    internal static event EventHandler? OpenChanged;
    internal OnboardingFlow.Screen CurrentScreen => screen;
    /// <summary>
    /// Passed to onFinished on close; set once Render marks setup complete or a recovery window
    /// closes itself after the install.
    /// </summary>
    bool finished;
    /// <summary>
    /// Set first in the Closed handler, so callbacks already queued on the dispatcher see it and do
    /// nothing.
    /// </summary>
    bool closed;
    /// <summary>
    /// Coalesces bursts of installer property changes into a single queued Render.
    /// </summary>
    bool renderQueued;
    internal enum InstallMark { Download, Offline, Unreachable, Alert }
    /// <summary>
    /// Offline and Unreachable get their own marks; every other failure, including the enum's
    /// default, maps to Alert.
    /// </summary>
    internal static InstallMark FailureMark(ModelInstall.Failure failure) => failure switch
    {
        ModelInstall.Failure.Offline => InstallMark.Offline,
        ModelInstall.Failure.Unreachable => InstallMark.Unreachable,
        _ => InstallMark.Alert,
    };
    internal OnboardingWindow(AuthSession auth, Action<bool> onFinished,
        bool recoveryOnly = false)
        : this(auth, onFinished, recoveryOnly, ModelInstall.Shared, null, null)
    {
    }
    /// <summary>
    /// Passes no auth and no installer and a no-op callback; the non-null state makes the window
    /// non-live.
    /// </summary>
    internal static OnboardingWindow Preview(
        OnboardingFlow.Screen screen, State state, bool recoveryOnly = false)
        => new(null, _ => { }, recoveryOnly, null, state, screen);
    OnboardingWindow(AuthSession? auth, Action<bool> onFinished,
        bool recoveryOnly, ModelInstall? install, State? fixedState,
        OnboardingFlow.Screen? fixedScreen)
    {
        InitializeComponent();
        this.auth = auth!;
        this.onFinished = onFinished;
        this.recoveryOnly = recoveryOnly;
        this.install = install!;
        this.fixedState = fixedState!;
        // Needs Surface sized from XAML, so it must follow InitializeComponent.
        FitToScreen();
        caretBlink.Tick += (_, _) => WelcomeCaret.Opacity = WelcomeCaret.Opacity > 0 ? 0 : 1;
        IsVisibleChanged += (_, _) => UpdateCaret();
        StateChanged += (_, _) => UpdateCaret();
        // A static event keeps a reference to this window, so the Closed handler removes it again.
        SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;
        bool live = fixedState is null;
        if (live)
        {
            // The checkboxes are seeded before their handlers are attached, so loading the saved
            // values does not write them back or call ApplyOptIn.
            StartWithWindowsCheck.IsChecked = LaunchAtLogin.OptIn;
            AutoUpdateCheck.IsChecked = UpdatePreferences.AutoInstall;
            StartWithWindowsCheck.Checked += OnPreferencesChanged;
            StartWithWindowsCheck.Unchecked += OnPreferencesChanged;
            AutoUpdateCheck.Checked += OnPreferencesChanged;
            AutoUpdateCheck.Unchecked += OnPreferencesChanged;
        }
        if (install is not null) install.PropertyChanged += OnInstallChanged;
        if (auth is not null) auth.Changed += OnAuthChanged;
        if (live) SetOpen(true);
        // Render will not close a recovery window before IsLoaded, so a Render is queued after
        // Loaded to catch an install that was already complete.
        if (recoveryOnly) Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(Render));
        Closed += (_, _) =>
        {
            closed = true;
            caretBlink.Stop();
            SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
            if (install is not null) install.PropertyChanged -= OnInstallChanged;
            if (auth is not null) auth.Changed -= OnAuthChanged;
            // The tray hint is shown only by live non-recovery windows, so only they dismiss it.
            if (live && !recoveryOnly) TrayHintWindow.DismissCurrent();
            this.onFinished(finished);
            if (live) SetOpen(false);
        };
        TitleBar.ShowsWordmark = !recoveryOnly;
        Footer.Visibility = Visible(!recoveryOnly);
        State current = Read();
        // A signed-in user or a saved session chooses the starting screen through
        // OnboardingFlow.Initial; previews use the screen they were given.
        screen = fixedScreen ?? OnboardingFlow.Initial(current.SignedIn || current.HasSavedSession);
        ShowScreen(animated: false);
        Render();
        // The install starts here only for live non-recovery windows; recovery windows just
        // reflect the installer's current phase.
        if (live && !recoveryOnly) install?.StartAsync();
    }
    /// <summary>
    /// With no fixed state, null auth or installer read as signed out, idle and zero progress;
    /// AwaitingSignIn is true only when auth is configured and awaiting its callback.
    /// </summary>
    State Read() => fixedState ?? new State(auth?.IsSignedIn ?? false,
        auth?.HasStoredSession ?? false,
        auth?.IsConfigured == true && (auth?.IsAwaitingSignInCallback ?? false),
        auth?.IsFinishingSignIn ?? false, auth?.Failure,
        install?.CurrentPhase ?? ModelInstall.Phase.Idle,
        install?.Progress ?? 0, install?.CurrentFailure,
        auth?.IsConfigured ?? false);
    /// <summary>
    /// Shrinks Surface to fit the work area with an 8-unit margin on each side and never enlarges
    /// it; a 1000-high area and a 1200-high surface give (1000 − 16) / 1200 ≈ 0.82.
    /// </summary>
    void FitToScreen()
    {
        Rect area = SystemParameters.WorkArea;
        double scale = Math.Min(1,
            Math.Min((area.Width - 2 * 8) / Surface.Width,
                (area.Height - 2 * 8) / Surface.Height));
        if (scale < 1) Surface.LayoutTransform = new ScaleTransform(scale, scale);
    }
    /// <summary>
    /// Re-evaluates the caret on the dispatcher, since settings such as ClientAreaAnimation can
    /// change while the window is open.
    /// </summary>
    void OnSystemParametersChanged(object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
        => Dispatcher.BeginInvoke(UpdateCaret);
    /// <summary>
    /// Blinks only on the sign-in screen while visible, not minimized and with animations enabled;
    /// otherwise the caret is left fully opaque so it cannot stay hidden mid-blink.
    /// </summary>
    void UpdateCaret()
    {
        if (!closed && screen == OnboardingFlow.Screen.SignIn && IsVisible
            && WindowState != WindowState.Minimized
            && SystemParameters.ClientAreaAnimation)
        {
            caretBlink.Start();
        }
        else
        {
            caretBlink.Stop();
            WelcomeCaret.Opacity = 1;
        }
    }
    void OnPreferencesChanged(object sender, RoutedEventArgs e)
    {
        // Launch-at-login is applied immediately; the auto-update choice is only stored.
        if (sender == StartWithWindowsCheck)
        {
            LaunchAtLogin.OptIn = StartWithWindowsCheck.IsChecked == true;
            LaunchAtLogin.ApplyOptIn();
        }
        else UpdatePreferences.AutoInstall = AutoUpdateCheck.IsChecked == true;
    }
    void OnInstallChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The installer may raise changes off the UI thread, so the handler re-enters itself on
        // the dispatcher before touching any state.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => OnInstallChanged(sender, e)));
            return;
        }
        // While a Render is already queued, further changes are dropped because that Render reads
        // the latest state anyway.
        if (closed || renderQueued) return;
        renderQueued = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            renderQueued = false;
            Render();
        }));
    }
    void OnAuthChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(new Action(() =>
    {
        // Recovery windows ignore account changes; AfterAccountChange returns null when the screen
        // should stay as it is.
        if (closed || recoveryOnly) return;
        State current = Read();
        if (OnboardingFlow.AfterAccountChange(
            screen, current.SignedIn, current.HasSavedSession) is { } next)
        {
            Go(next);
        }
        Render();
    }));
    void OnPrimaryAction(object sender, RoutedEventArgs e)
    {
        State current = Read();
        // Closing only when CanContinue allows keeps the button harmless if it is clicked while
        // disabled state is stale.
        if (OnboardingFlow.CanContinue(screen, current.Installed, current.SignedIn))
        {
            Close();
        }
    }
    void OnInstallRetry(object sender, RoutedEventArgs e)
    {
        if (install is null) return;
        // A failure that retrying cannot fix opens the product site in the browser instead.
        if (install.CurrentFailure is { } failure
            && !ModelInstall.IsRetryable(failure))
        {
            OpenExternal("https://app-home.example");
            return;
        }
        install.RetryAsync();
    }
    void OnSignIn(object sender, RoutedEventArgs e)
    {
        if (auth is null) return;
        // Without configured auth there is no sign-in flow, so the product site is opened instead.
        if (!auth.IsConfigured)
        {
            OpenExternal("https://app-home.example");
            return;
        }
        auth.SignIn();
        // Renders at once so the awaiting state appears before any auth Changed event arrives.
        Render();
    }
    void OnGoToAccount(object sender, RoutedEventArgs e)
    {
        auth?.OpenAccountForDeviceLimit();
        Render();
    }
    void OnCancelSignIn(object sender, RoutedEventArgs e)
    {
        auth?.CancelSignIn();
        Render();
    }
    void OnClose(object sender, RoutedEventArgs e) => Close();
    static void SetOpen(bool open)
    {
        // Repeated calls with the same value raise no event.
        if (IsOpen == open) return;
        IsOpen = open;
        OpenChanged?.Invoke(null, EventArgs.Empty);
    }
    void Go(OnboardingFlow.Screen next)
    {
        if (screen == next) return;
        screen = next;
        ShowScreen(animated: true);
    }
    void ShowScreen(bool animated)
    {
        // Recovery windows always show the recovery panel whatever the screen is.
        FrameworkElement target = recoveryOnly ? RecoveryScreen
            : screen == OnboardingFlow.Screen.SignIn ? SignInScreen : ReadyScreen;
        foreach (FrameworkElement panel in new FrameworkElement[]
        { SignInScreen, ReadyScreen, RecoveryScreen })
        {
            // Removing a running fade first lets each panel's opacity fall back to its base value,
            // so an interrupted fade cannot leave a panel partly transparent.
            panel.BeginAnimation(OpacityProperty, null);
            panel.Visibility = Visible(panel == target);
        }
        if (animated && SystemParameters.ClientAreaAnimation)
        {
            target.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1,
                TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
            });
        }
        // Both the caret and the tray hint depend on the screen, so they are re-evaluated on every
        // switch.
        UpdateCaret();
        UpdateTrayHint(Read());
    }
    void UpdateTrayHint(State current)
    {
        // Only live, non-recovery windows ever show the hint.
        bool due = fixedState is null && !recoveryOnly
            && OnboardingFlow.ShowsTrayHint(screen, current.Installed, current.SignedIn);
        if (due && !trayHintDue) TrayHintWindow.ShowOnce();
        trayHintDue = due;
    }
    void Render()
    {
        if (closed) return;
        State current = Read();
        if (recoveryOnly)
        {
            // A live recovery window closes itself as soon as the install is complete and reports
            // finished.
            if (fixedState is null && current.Installed && IsLoaded)
            {
                finished = true;
                Close();
                return;
            }
            RenderRecovery(current);
            return;
        }
        RenderSignIn(current);
        RenderInstall(current);
        RenderFooter(current);
        UpdateTrayHint(current);
        // Runs at most once per window: applies launch-at-login, marks the shared onboarding state
        // complete and sets finished; the window stays open until the user closes it.
        if (fixedState is null && !finished
            && OnboardingFlow.CanFinish(current.Installed, current.SignedIn, false))
        {
            LaunchAtLogin.ApplyOptIn();
            state.MarkComplete();
            finished = true;
        }
    }
    void RenderSignIn(State current)
    {
        // Once signed in, awaiting, finishing and any failure are all ignored.
        bool awaiting = !current.SignedIn && current.AwaitingSignIn;
        bool finishing = !current.SignedIn && current.FinishingSignIn;
        SignInFailure? failure = current.SignedIn || finishing
            ? null : current.SignInFailure;
        SignInButton.IsEnabled = !finishing;
        SignInButton.Content = OnboardingFlow.SignInButtonLabel(
            current.Configured, awaiting);
        (string Text, bool Strong)? status = OnboardingFlow.SignInStatus(
            awaiting, finishing, failure, current.Configured);
        bool offersAccount = OnboardingFlow.OffersAccount(
            finishing, failure, current.Configured);
        SignInHint.Visibility = Visible(status.HasValue);
        SignInHint.Text = status?.Text ?? string.Empty;
        // Strong statuses use the body brush; others use the quieter caption brush.
        SignInHint.SetResourceReference(BrandTextBlock.ForegroundProperty,
            status?.Strong == true ? "BrandBodyBrush" : "BrandCaptionBrush");
        CancelSignInButton.Visibility = Visible(
            OnboardingFlow.CanCancelSignIn(awaiting, finishing, failure));
        GoToAccountButton.Visibility = Visible(offersAccount);
    }
    void RenderInstall(State current)
    {
        bool error = current.InstallPhase == ModelInstall.Phase.Error;
        InstallProgress.Visibility = Visible(!error);
        InstallError.Visibility = Visible(error);
        if (error)
        {
            // An Error phase without a recorded failure falls back to the enum's default value.
            ModelInstall.Failure failure = current.InstallFailure.GetValueOrDefault();
            InstallMark mark = FailureMark(failure);
            if (installErrorMarkDrawn != mark)
            {
                DrawMark(InstallErrorMark, mark);
            }
            installErrorMarkDrawn = mark;
            InstallErrorTitle.Text = ModelInstall.FailureTitle(failure);
            InstallErrorBody.Text = ModelInstall.FailureBody(failure);
            InstallRetryButton.Content = ModelInstall.IsRetryable(failure)
                ? "Try again" : "Get latest version";
            return;
        }
        InstallStatus.Text = current.Installed
            ? "QuareLia is installed"
            : "QuareLia is installing…";
        // The percent text is blanked once the install is complete.
        InstallPercent.Text = current.Installed
            ? string.Empty : Percent(current.Progress) + "%";
        // Fill width is InstallLine.Width times clamped progress; previews set it without
        // animating.
        SetProgressWidth(InstallProgressFill,
            InstallLine.Width * Math.Clamp(current.Progress, 0, 1),
            animate: fixedState is null);
    }
    void RenderFooter(State current)
    {
        // Only the first footer bar exists, and BarBrush colours it against the screen's progress
        // index.
        int progress = OnboardingFlow.ProgressIndex(screen);
        ProgressBar0.SetResourceReference(Border.BackgroundProperty,
            BarBrush(0, progress));
        ProgressLabel.Text = OnboardingFlow.ProgressLabel(screen);
        PrimaryButton.Visibility = Visible(screen == OnboardingFlow.Screen.Ready);
        PrimaryButton.IsEnabled = OnboardingFlow.CanContinue(screen,
            current.Installed, current.SignedIn);
    }
    /// <summary>
    /// Bars before the current step read as done, the current one as active and later ones as idle;
    /// bar 0 with current 1 gives BrandGrantedBrush.
    /// </summary>
    static string BarBrush(int bar, int current)
    {
        if (bar < current) return "BrandGrantedBrush";
        if (bar == current) return "BrandInkBrush";
        return "BrandStepIdleBrush";
    }
    void RenderRecovery(State current)
    {
        bool error = current.InstallPhase == ModelInstall.Phase.Error;
        ModelInstall.Failure failure = current.InstallFailure.GetValueOrDefault();
        // Unlike RenderInstall, the recovery mark is redrawn on every render, showing Download
        // while no error exists.
        InstallMark mark = error ? FailureMark(failure) : InstallMark.Download;
        DrawMark(RecoveryMark, mark);
        RecoveryTile.SetResourceReference(Control.BackgroundProperty,
            error ? "BrandFailureTileBrush" : "BrandTileBrush");
        RecoveryTile.SetResourceReference(Control.BorderBrushProperty,
            error ? "BrandFailureTileStrokeBrush" : "BrandTileStrokeBrush");
        RecoveryTitle.Text = error ? ModelInstall.FailureTitle(failure)
            : "Installing QuareLia";
        RecoveryBody.Text = error ? ModelInstall.FailureBody(failure)
            : "Setting things up on your PC. This only takes a moment.";
        RecoveryProgress.Visibility = Visible(!error);
        RecoveryActionButton.Visibility = Visible(error);
        if (error)
        {
            RecoveryActionButton.Content = ActionLabel(
                ModelInstall.IsRetryable(failure));
            return;
        }
        RecoveryStatus.Text = current.Installed ? "Installed" : "Installing…";
        // Unlike the install panel, recovery keeps showing the percent after completion.
        RecoveryPercent.Text = Percent(current.Progress) + "%";
        SetProgressWidth(RecoveryProgressFill,
            RecoveryProgress.Width * Math.Clamp(current.Progress, 0, 1),
            animate: fixedState is null);
    }
    /// <summary>
    /// Builds button content from a stroked icon followed by a label, with one icon and text for
    /// retry and another for fetching the latest version.
    /// </summary>
    static UIElement ActionLabel(bool retry)
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal };
        System.Windows.Shapes.Path icon = new()
        {
            Width = 13,
            Height = 13,
            StrokeThickness = 1.9,
            VerticalAlignment = VerticalAlignment.Center,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Data = Geometry.Parse(retry
                ? "M 11.2,4.2 A 5.2,5.2 0 1 0 11.7,8 M 11.6,0.9 V 4.6 H 7.9"
                : "M 2,11 L 11,2 M 4.5,2 H 11 V 8.5"),
        };
        icon.SetResourceReference(System.Windows.Shapes.Path.StrokeProperty, "BrandOnPrimaryBrush");
        panel.Children.Add(icon);
        BrandTextBlock label = new()
        {
            Text = retry ? "Try again" : "Download the latest version",
            Margin = new Thickness(7, 0, 0, 0),
        };
        panel.Children.Add(label);
        return panel;
    }
    /// <summary>
    /// Clears the canvas and draws the mark as round-capped strokes and dots; Download uses the
    /// olive brush and every failure mark uses the failure brush.
    /// </summary>
    internal static void DrawMark(Canvas canvas, InstallMark mark)
    {
        canvas.Children.Clear();
        string color = mark == InstallMark.Download
            ? "BrandOliveBrush" : "BrandFailureBrush";
        // Each stroke takes the mark's brush as a resource reference, so it follows theme changes.
        void line(string data, double width)
        {
            System.Windows.Shapes.Path path = new()
            {
                Data = Geometry.Parse(data),
                StrokeThickness = width,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
            };
            path.SetResourceReference(System.Windows.Shapes.Path.StrokeProperty, color);
            canvas.Children.Add(path);
        }
        // Dots are 7 by 7 and placed by their top-left corner.
        void dot(double x, double y)
        {
            Ellipse ellipse = new() { Width = 7, Height = 7 };
            ellipse.SetResourceReference(Shape.FillProperty, color);
            Canvas.SetLeft(ellipse, x);
            Canvas.SetTop(ellipse, y);
            canvas.Children.Add(ellipse);
        }
        switch (mark)
        {
            case InstallMark.Download:
                line("M 50,20 L 50,58 M 33,44 L 50,61 L 67,44 M 28,74 L 72,74", 8);
                break;
            case InstallMark.Offline:
                line("M 30,52 A 28,28 0 0 1 70,52", 7);
                line("M 40,64 A 14,14 0 0 1 60,64", 7);
                dot(46.5, 73.5);
                line("M 22,24 L 80,84", 7);
                break;
            case InstallMark.Unreachable:
                line("M 30,64 Q 27,47 41,44 Q 50,29 62,43 Q 77,47 72,64 Z", 6);
                line("M 24,24 L 80,82", 7);
                break;
            // Covers Alert and any other value.
            default:
                line("M 50,22 L 82,76 L 18,76 Z", 7);
                line("M 50,43 L 50,54", 7);
                dot(46.5, 61);
                break;
        }
    }
    /// <summary>
    /// Clamps to 0–1 and rounds with Math.Round's default to-even rule; 0.456 gives 46 and 0.125
    /// gives 12.
    /// </summary>
    static int Percent(double progress)
        => (int)Math.Round(Math.Clamp(progress, 0, 1) * 100);
    static Visibility Visible(bool visible)
        => visible ? Visibility.Visible : Visibility.Collapsed;
    static void SetProgressWidth(FrameworkElement fill, double target, bool animate)
    {
        // Changes under half a unit are skipped to avoid restarting the animation for tiny
        // progress steps.
        if (Math.Abs(fill.Width - target) < .5) return;
        if (!animate || !SystemParameters.ClientAreaAnimation)
        {
            // A running width animation would override the local value, so it is removed before
            // setting the width directly.
            fill.BeginAnimation(WidthProperty, null);
            fill.Width = target;
            return;
        }
        // With no From value, the animation starts from the current width, so successive updates
        // chain smoothly.
        fill.BeginAnimation(WidthProperty, new DoubleAnimation(target,
            TimeSpan.FromMilliseconds(200)));
    }
    internal static void OpenExternal(string url)
    {
        try
        {
            // UseShellExecute lets the shell open the URL in the default browser; any failure is
            // logged with only the exception's type name.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            DevelopmentDiagnostics.ErrorLineFor("setup",
                "could not open the browser: " + ex.GetType().Name);
        }
    }
    /// <summary>
    /// Snapshot of everything the window renders from; Configured defaults to true.
    /// </summary>
    internal sealed record State(bool SignedIn, bool HasSavedSession,
        bool AwaitingSignIn, bool FinishingSignIn,
        SignInFailure? SignInFailure, ModelInstall.Phase InstallPhase,
        double Progress, ModelInstall.Failure? InstallFailure,
        bool Configured = true)
    {
        /// <summary>
        /// True only in the Complete phase.
        /// </summary>
        internal bool Installed => InstallPhase == ModelInstall.Phase.Complete;
    }
}
