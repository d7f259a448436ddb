/*
 * Runs the app's settings window, with account, general, shortcuts, paused-items and memory panes,
 * and only one pane is visible at a time. The constructor subscribes to pause, sign-in, gating,
 * appearance and memory-store events. Each handler refreshes its part of the window, moving onto
 * the UI thread first when the event may arrive from elsewhere. Code that sets check boxes or
 * combo boxes raises updatingControls or updatingCard around the assignment, so change handlers
 * don't write those values back. The memory pane reads people and cards asynchronously, and the
 * generation counters memoryMainRead and memoryCardRead drop results that a newer read or a view
 * change has overtaken. Closing the window only hides it, so one instance is reused for every show
 * from the tray.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Memory;
using static QuareLia.Windows.Memory.LocalMemory;
using QuareLia.Windows.Monitoring;
using QuareLia.Windows.UI;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Threading;
using Primitives = System.Windows.Controls.Primitives;

namespace QuareLia.Windows;

public partial class MainWindow : Window
{
    private readonly PauseState state;
    private readonly AuthSession auth;
    private readonly GatingStore gating;
    private readonly WindowsTheme theme;
    /// <summary>
    /// One-shot timer: 1.8 seconds after a version copy, it puts the version button's glyph and
    /// tooltip back.
    /// </summary>
    private readonly DispatcherTimer copyReset;
    /// <summary>
    /// Fires when the usage cap on display is due to reset, so the account pane can rebuild its
    /// notice. It runs only while the window is visible and a cap notice is showing.
    /// </summary>
    private readonly DispatcherTimer capCheck = new();
    private readonly LoginItemWatcher loginItem;
    /// <summary>
    /// Created on first use by ScheduleNextPauseExpiry and stopped again on each tick.
    /// </summary>
    private DispatcherTimer? pauseExpiry;
    /// <summary>
    /// Returns null until ShowCap supplies a provider. UpdateAccount calls it each time, so the
    /// account summary always gets the current cap.
    /// </summary>
    private Func<CapInfo?> capInfo = () => null;
    /// <summary>
    /// The cap whose notice is on screen. It is non-null only while AccountSummary produced a cap
    /// notice, and ScheduleCapCheck times itself from its ResetsAt.
    /// </summary>
    private CapInfo? capShown;
    /// <summary>
    /// True while code assigns check-box or segment values, so their Checked/Changed handlers
    /// return early and don't save the value they were just given.
    /// </summary>
    private bool updatingControls;
    private enum MemoryView { Main, Person }
    private readonly ObservableCollection<MemoryPersonItem> memoryPeople = [];
    private MemoryView memoryView;
    /// <summary>
    /// Number of UpdateMemoryAsync calls still running. Activation and deferred click reads start a
    /// new read only when this is zero.
    /// </summary>
    private int memoryReadsInFlight;
    /// <summary>
    /// Set when the window is activated while a mouse button is down. The read then waits until the
    /// button is released.
    /// </summary>
    private bool memoryReadAfterClick;
    /// <summary>
    /// memoryRead turns true after the first main-list read, and activation re-reads only after
    /// that. memoryDeleteDimPressed records that a press began on the delete dialog's dim area.
    /// </summary>
    private bool memoryRead, memoryDeleteOpen, memoryDeleteDimPressed;
    /// <summary>
    /// Generation number of the latest main-list read. A read whose number is no longer current
    /// discards its result.
    /// </summary>
    private int memoryMainRead;
    /// <summary>
    /// The card shown in the person view. It is null on the main list and after going back.
    /// </summary>
    private PersonCard? memoryCard;
    /// <summary>
    /// True while a card's combo boxes are filled, so MemoryCardValueChanged ignores the selection
    /// changes this causes.
    /// </summary>
    private bool updatingCard;
    /// <summary>
    /// The saved instructions text last written into the box. If the box still holds this text, in
    /// one-line form, a card refresh may replace it.
    /// </summary>
    private string memoryInstructionsGiven = "";
    /// <summary>
    /// Person whose instructions are in the box. Null makes the next card load replace the box text
    /// outright.
    /// </summary>
    private long? memoryInstructionsFor;
    /// <summary>
    /// Tells MemoryText.InstructionsStatus that a save has just finished. Each card load resets it.
    /// </summary>
    private bool memoryInstructionsJustSaved;
    /// <summary>
    /// Generation number of card reads. It also advances on every view change, so a card read that
    /// finishes after the user has left is dropped.
    /// </summary>
    private int memoryCardRead;

    internal MainWindow(PauseState state, AuthSession auth, GatingStore gating, WindowsTheme theme)
    {
        // The constructor fills the window from its current sources. InitializeComponent must run
        // before any named element is touched, and SetUpMemoryFloats must run after it so the
        // combo-box templates exist.
        this.state = state;
        this.auth = auth;
        this.gating = gating;
        this.theme = theme;
        InitializeComponent();
        AppAppearance.Follow(this);
        // Each of these subscriptions is on an object that outlives the window, which is why the
        // Closed handler below detaches every one of them.
        state.Changed += PauseStateChanged;
        auth.Changed += AuthChanged;
        gating.Changed += GatingChanged;
        AppAppearance.Changed += AppearanceChanged;
        AppearancePreferences.Changed += AppearanceSettingChanged;
        capCheck.Tick += CapCheckTick;
        IsVisibleChanged += (_, _) => ScheduleCapCheck();
        // The watcher's callback goes through BeginInvoke, so UpdateLaunchAtLogin runs on the UI
        // thread whichever thread calls back.
        loginItem = new LoginItemWatcher(() =>
            Dispatcher.BeginInvoke((Action)UpdateLaunchAtLogin));
        ThemeIconResources.Follow(this, theme);
        copyReset = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.8) };
        // The tick stops its own timer, so the reset runs once for each start.
        copyReset.Tick += (_, _) =>
        {
            copyReset.Stop();
            VersionButton.Tag = "\uE8C8";
            VersionButton.ToolTip = "Click to copy";
        };
        LocalMemory.Shared.StoreOpened += MemoryStoreOpened;
        // Detaches the handlers on the shared objects and disposes the watcher. Handlers on the
        // window's own timer and events are left, since they go away with the window.
        Closed += (_, _) =>
        {
            state.Changed -= PauseStateChanged;
            auth.Changed -= AuthChanged;
            gating.Changed -= GatingChanged;
            AppAppearance.Changed -= AppearanceChanged;
            AppearancePreferences.Changed -= AppearanceSettingChanged;
            LocalMemory.Shared.StoreOpened -= MemoryStoreOpened;
            loginItem.Dispose();
        };
        // Fills every pane once before first show. The account pane is shown by default.
        VersionButton.Content = ProductVersion();
        UpdateState();
        UpdateAccount();
        UpdateGating();
        ShowPane(AccountPane);
        KeyDown += MemoryWindowKeyDown;
        // Hiding the window closes an open delete dialog without moving focus, so it is not open
        // the next time the window shows.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible) CloseMemoryDelete(null);
        };
        // Completes any memory read deferred by OnActivated once the mouse button is released.
        PreviewMouseUp += (_, _) => ReadMemoryAfterClick();
        LocationChanged += (_, _) => PlaceMemoryFloatsAgain();
        // Background priority lets the DPI change finish its own layout before the memory rows are
        // rebuilt.
        DpiChanged += (_, _) =>
            Dispatcher.BeginInvoke((Action)RebuildMemoryRows, System.Windows.Threading.DispatcherPriority.Background);
        SetUpMemoryFloats();
    }

    private void AppearanceChanged(object? sender, EventArgs e)
    {
        UpdateAccount();
    }

    /// <summary>
    /// Refreshes every pane before showing, since events can be missed or stale while the window is
    /// hidden. It also restores a minimized window and brings it to the front.
    /// </summary>
    public void ShowFromTray()
    {
        UpdateState();
        UpdateAccount();
        UpdateGating();
        if (MemoryPane.Visibility == Visibility.Visible) UpdateMemoryAsync();
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Stores the cap provider only. The pane picks it up on its next UpdateAccount.
    /// </summary>
    internal void ShowCap(Func<CapInfo?> cap)
    {
        capInfo = cap;
    }

    /// <summary>
    /// A hidden window skips the update, because ShowFromTray refreshes the account pane anyway.
    /// </summary>
    internal void CapChanged()
    {
        if (IsVisible) UpdateAccount();
    }

    public void ShowAccount()
    {
        // Checking the tab raises TabChanged, which switches the pane. ShowFromTray then shows the
        // window.
        AccountTab.IsChecked = true;
        ShowFromTray();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Cancelling every close keeps this instance alive, and the close button and Alt+F4 both
        // just hide it.
        e.Cancel = true;
        Hide();
        base.OnClosing(e);
    }

    private static string ProductVersion()
    {
        // Takes the informational version up to any '+' build suffix, or uses a built-in default
        // when the attribute is missing. It appends the file version's private part, at least 1.
        // For example, informational "2.3.0+a1" with private part 0 gives "Version 2.3.0 (1)".
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var informational = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "0.1.0";
        var build = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location).FilePrivatePart;
        return $"Version {informational} ({Math.Max(1, build)})";
    }

    private void TitleBarPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a single left click on the title bar, outside any button, starts a drag, so buttons
        // in the bar still get their clicks and double clicks don't move the window.
        if (e.ChangedButton != MouseButton.Left ||
            e.ClickCount != 1 ||
            FindAncestor<Button>(e.OriginalSource as DependencyObject) is not null)
            return;

        // DragMove returns only after the button is released. The deferred memory read is
        // therefore run here, once the drag has ended.
        DragMove();
        ReadMemoryAfterClick();
    }

    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        // Starts at the element itself and walks visual parents, returning the nearest one of type
        // T, or null at the root.
        for (; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is T ancestor) return ancestor;
        }
        return null;
    }

    private void MinimizeClicked(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void CloseClicked(object sender, RoutedEventArgs e)
    {
        Hide();
    }

    private void TabChanged(object sender, RoutedEventArgs e)
    {
        // Tabs raise Checked during InitializeComponent, before the panes exist, so IsInitialized
        // guards against that. An open delete dialog is closed without a focus target.
        if (!IsInitialized || sender is not RadioButton tab) return;
        CloseMemoryDelete(null);
        // Any tab not matched earlier shows the paused pane.
        var pane = tab == AccountTab ? (UIElement)AccountPane
                 : tab == GeneralTab ? GeneralPane
                 : tab == ShortcutsTab ? ShortcutsPane
                 : tab == MemoryTab ? MemoryPane
                 : PausedPane;
        ShowPane(pane);
        // The memory tab always opens on the main list. The shown card is dropped and the list is
        // read again.
        if (tab == MemoryTab)
        {
            memoryCard = null;
            ShowMemoryView(MemoryView.Main);
            UpdateMemoryAsync();
        }
    }

    private void ShowPane(UIElement pane)
    {
        // Sets every pane's visibility each time, so exactly the chosen pane is visible and the
        // rest collapse.
        AccountPane.Visibility = pane == AccountPane ? Visibility.Visible : Visibility.Collapsed;
        GeneralPane.Visibility = pane == GeneralPane ? Visibility.Visible : Visibility.Collapsed;
        ShortcutsPane.Visibility = pane == ShortcutsPane ? Visibility.Visible : Visibility.Collapsed;
        PausedPane.Visibility = pane == PausedPane ? Visibility.Visible : Visibility.Collapsed;
        MemoryPane.Visibility = pane == MemoryPane ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PauseStateChanged(object? sender, EventArgs e)
    {
        UpdateState();
    }

    private void AuthChanged(object? sender, EventArgs e)
    {
        // Sign-in events may be raised off the UI thread. On the UI thread the update runs at
        // once, and otherwise it is queued.
        if (Dispatcher.CheckAccess())
        {
            UpdateAccount();
            return;
        }
        Dispatcher.BeginInvoke((Action)UpdateAccount);
    }

    private void GatingChanged(object? sender, EventArgs e)
    {
        // Same thread handling as AuthChanged, for gating changes.
        if (Dispatcher.CheckAccess())
        {
            UpdateGating();
            return;
        }
        Dispatcher.BeginInvoke((Action)UpdateGating);
    }

    private void UpdateAccount()
    {
        // Switches between the signed-in and signed-out panels, then fills the visible one.
        var signedIn = auth.IsSignedIn;
        SignedInPanel.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        SignedOutPanel.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        if (signedIn)
        {
            // Starts loading the profile without waiting for it. Until the email is known, a muted
            // placeholder stands in its place.
            if (auth.Email is null) auth.LoadProfileIfNeededAsync();
            EmailText.Text = auth.Email ?? "Loading…";
            EmailText.SetResourceReference(TextBlock.ForegroundProperty,
                auth.Email is null ? "BrandMutedBrush" : "BrandInkBrush");

            var plan = auth.Plan;
            // Reads the cap fresh on each update. AccountSummary builds initials, plan line,
            // badge, banner, usage and plan action from it together with the session and current
            // time.
            var cap = capInfo();
            var summary = AccountSummary.Build(auth, DateTimeOffset.Now,
                System.Globalization.CultureInfo.CurrentCulture, TimeZoneInfo.Local, cap);
            InitialsText.Text = summary.Initials;
            // With no initials, the avatar falls back to a glyph.
            AvatarGlyph.Visibility = summary.Initials.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            PlanText.Text = summary.PlanLine;
            var badge = summary.Badge;
            ShowBadge(
                badge,
                plan is AccountPlan.Starter or AccountPlan.Individual);

            var banner = summary.Banner;
            NoticeBanner.Visibility = banner is null ? Visibility.Collapsed : Visibility.Visible;
            NoticeTitle.Text = banner?.Notice.Title;
            NoticeDetail.Text = banner?.Notice.Detail;
            // The upgrade button appears only for a banner whose Paused flag is true.
            NoticeUpgradeButton.Visibility =
                banner is { Paused: true } ? Visibility.Visible : Visibility.Collapsed;
            // The cap is kept only when a cap notice is shown, so the recheck timer runs only
            // while that notice can go stale.
            capShown = summary.CapNotice is null ? null : cap;
            ScheduleCapCheck();

            ShowUsage(summary.Usage);

            PlanActionButton.Content = summary.PlanAction;
            PlanActionButton.Style = (Style)FindResource(
                summary.OffersUpgrade ? "BrandDarkButton" : "BrandButton");
        }
        else
        {
            // Signed out there is no cap notice, so the recheck timer stops.
            capShown = null;
            ScheduleCapCheck();
            var (message, action, secondary) = SignedOutPrompt(auth);
            SignedOutText.Text = message;
            SignedOutText.SetResourceReference(TextBlock.ForegroundProperty,
                secondary ? "BrandCaptionBrush" : "BrandBodyBrush");
            SignInButton.Content = action;
            SignInButton.Visibility = action is null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    internal static (string Message, string? Action, bool Secondary) SignedOutPrompt(AuthSession auth)
    {
        // Checks are in priority order and the first match wins. For example, a copy that isn't
        // configured shows the reinstall message even while a sign-in failure is recorded.
        // Secondary picks the caption colour, and a null action hides the sign-in button.
        if (!auth.IsConfigured)
            return ("This copy of QuareLia isn’t fully configured. Reinstall the latest version from writer-app.example to sign in.",
                    "Get latest version", false);
        if (auth.IsFinishingSignIn)
            return ("Completing sign-in…", null, false);
        if (auth.Failure is { } reason)
        {
            // Failure values other than these three fall through to the checks below.
            switch (reason)
            {
                case SignInFailure.NoMatchingAttempt:
                    return ("That sign-in link is no longer valid.", "Try again", true);
                case SignInFailure.ExchangeFailed:
                    return ("QuareLia couldn’t complete your sign-in.", "Try again", true);
                case SignInFailure.DeviceLimitReached:
                    return ("This account is signed in on the maximum number of computers. Remove one in your account to sign in on this PC.",
                            "Go to account", true);
            }
        }
        if (auth.IsAwaitingSignInCallback)
            return ("Continue in your browser to finish signing in.", "Open browser again", false);
        if (auth.SessionExpired)
            return ("Your session has expired. Sign in again to continue using QuareLia.", "Sign in", false);
        if (auth.HasStoredSession)
            return ("Reconnecting to QuareLia…", "Sign in", false);
        return ("Sign in to use QuareLia on this PC.", "Sign in", false);
    }

    private void ShowBadge(string? badge, bool accent)
    {
        // A null badge hides the badge border. Accent sets the tile fill with a stroke, and
        // otherwise the border is transparent on the badge fill.
        PlanBadge.Visibility = badge is null ? Visibility.Collapsed : Visibility.Visible;
        PlanBadgeText.Text = badge;
        PlanBadgeText.SetResourceReference(TextBlock.ForegroundProperty,
            accent ? "BrandOliveBrush" : "BrandBodyBrush");
        PlanBadge.SetResourceReference(Border.BackgroundProperty,
            accent ? "BrandTileBrush" : "SettingsBadgeFillBrush");
        if (accent)
        {
            PlanBadge.SetResourceReference(Border.BorderBrushProperty,
                "SettingsTabSelectedStrokeBrush");
        }
        else
        {
            PlanBadge.BorderBrush = Brushes.Transparent;
        }
    }

    private void ShowUsage(IReadOnlyList<AccountUsage> usage)
    {
        // The rows are rebuilt from scratch on every call, and the panel collapses when there is
        // no usage entry.
        UsageRows.Children.Clear();
        UsagePanel.Visibility = usage.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        foreach (var item in usage)
        {
            // Only the first row has no top margin, and each later row sits 11 units below the
            // previous one. The columns are fixed 106 title, flexible track and fixed 78 count.
            var row = new Grid { Margin = new Thickness(0, UsageRows.Children.Count == 0 ? 0 : 11, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(106) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
            // Screen readers get the whole row as one name, for example "Requests: 40 of 50,
            // paused".
            AutomationProperties.SetName(
                row,
                $"{item.Title}: {item.Used} of {item.Limit}{(item.Paused ? ", paused" : "")}");
            var title = new TextBlock
            {
                Text = item.Title,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "BrandInkBrush");
            row.Children.Add(title);

            var track = new Grid { Height = 6, VerticalAlignment = VerticalAlignment.Center };
            // The bar's share comes from two star columns, Fraction and 1 - Fraction. For example,
            // Fraction 0.25 fills a quarter of the track. MinWidth 6 keeps a tiny nonzero use
            // visible as a dot.
            track.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(item.Fraction, GridUnitType.Star),
                MinWidth = item.Used > 0 ? 6 : 0,
            });
            track.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1 - item.Fraction, GridUnitType.Star),
            });
            // The rail spans both columns as the track background, and the bar sits over it in the
            // first column.
            var rail = new Border { CornerRadius = new CornerRadius(3) };
            rail.SetResourceReference(Border.BackgroundProperty, "BrandTrackBrush");
            Grid.SetColumnSpan(rail, 2);
            track.Children.Add(rail);
            // No bar is drawn at zero use, so an empty track shows only the rail.
            if (item.Used > 0)
            {
                var bar = new Border { CornerRadius = new CornerRadius(3) };
                // Usage level picks the colour: High is the dark warning colour, Full is danger,
                // and anything else is the granted colour.
                bar.SetResourceReference(Border.BackgroundProperty, item.Level switch
                {
                    AccountUsageLevel.High => "BrandWarningDarkBrush",
                    AccountUsageLevel.Full => "BrandDangerBrush",
                    _ => "BrandGrantedBrush",
                });
                track.Children.Add(bar);
            }
            Grid.SetColumn(track, 1);
            row.Children.Add(track);

            var usageCount = new TextBlock
            {
                Text = item.Count,
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = (FontFamily)FindResource(item.Paused
                             ? "BrandFontSemibold" : "BrandFont"),
            };
            usageCount.SetResourceReference(TextBlock.ForegroundProperty,
                item.Paused ? "BrandWarnTextBrush" : "BrandMutedBrush");
            // Tabular numerals keep digits the same width, so counts in the right column line up
            // from row to row.
            Typography.SetNumeralAlignment(usageCount, FontNumeralAlignment.Tabular);
            Grid.SetColumn(usageCount, 2);
            row.Children.Add(usageCount);
            UsageRows.Children.Add(row);
        }
    }

    internal void UpdateObservation(string status, TextSnapshot snapshot, double durationMs)
    {
    }

    private void UpdateState()
    {
        // Expired pauses are pruned first, so neither the title nor the list shows a pause that
        // has already ended.
        state.PruneExpired();
        Title = state.IsPaused ? "QuareLia — Paused" : "QuareLia";
        var paused = gating.PausedRows();
        PausedDescription.Text = paused.Count == 0
            ? "Nothing is paused right now."
            : "QuareLia is off for these. Resume any time.";
        PausedScroll.Visibility = paused.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Each paused row keeps its scope, and the Resume button inside the row reads it back from
        // DataContext.
        PausedList.ItemsSource = paused.Select(row => new PausedRow(
            row.Title,
            "Paused " + row.Until.StatusDescription(DateTimeOffset.Now),
            row.Scope)).ToArray();
        // Rearms the timer for the next expiry, so the list updates when a pause runs out without
        // any other event.
        ScheduleNextPauseExpiry();

        DevelopmentDiagnostics.State(
            "application",
            state.IsPaused ? "paused" : "running");
    }

    private void ScheduleNextPauseExpiry()
    {
        // Stops any pending timer first. If nothing is due to expire, it stays stopped.
        pauseExpiry?.Stop();
        if (gating.NextPauseExpiry() is not { } expiry) return;
        pauseExpiry ??= new DispatcherTimer();
        pauseExpiry.Interval = PausedAppsModel.RefreshDelay(expiry, DateTimeOffset.Now);
        // Removing before adding keeps exactly one tick handler, however many times this runs.
        pauseExpiry.Tick -= PauseExpiryTick;
        pauseExpiry.Tick += PauseExpiryTick;
        pauseExpiry.Start();
    }

    private void PauseExpiryTick(object? sender, EventArgs e)
    {
        // The tick is one-shot. UpdateState schedules the following expiry.
        pauseExpiry?.Stop();
        UpdateState();
    }

    private void ScheduleCapCheck()
    {
        // Stopped on every call and restarted only while the window is visible and a cap notice is
        // shown. IsVisibleChanged calls this, so hiding stops the timer and showing restarts it.
        capCheck.Stop();
        if (capShown is { } shown && IsVisible)
        {
            // CapReset.RecheckDelay turns the cap's reset time into the wait from now.
            capCheck.Interval = CapReset.RecheckDelay(shown.ResetsAt, DateTimeOffset.Now);
            capCheck.Start();
        }
    }

    private void CapCheckTick(object? sender, EventArgs e)
    {
        // UpdateAccount rebuilds the notice for the current time and calls ScheduleCapCheck again.
        capCheck.Stop();
        UpdateAccount();
    }

    private void UpdateGating()
    {
        // The flag is held while all three check boxes are set. UpdateLaunchAtLogin and
        // UpdateAppearance set and clear it themselves.
        updatingControls = true;
        ProactiveCheckBox.IsChecked = gating.IsGloballyEnabled(AssistFeature.Proactive);
        OnDemandCheckBox.IsChecked = ManualProactivePolicy.IsOffered(gating.Policy.Settings);
        AutoUpdateCheckBox.IsChecked = UpdatePreferences.AutoInstall;
        updatingControls = false;
        UpdateLaunchAtLogin();
        UpdateAppearance();
    }

    private void UpdateAppearance()
    {
        updatingControls = true;
        // Checking a segment raises ThemeSegmentChecked, which the flag turns into a no-op.
        ThemeSegment(AppearancePreferences.Theme).IsChecked = true;
        updatingControls = false;
    }

    /// <summary>
    /// Any theme other than Light or Dark maps to the System segment.
    /// </summary>
    private RadioButton ThemeSegment(AppTheme theme) => theme switch
    {
        AppTheme.Light => ThemeLightSegment,
        AppTheme.Dark => ThemeDarkSegment,
        _ => ThemeSystemSegment,
    };

    private void ThemeSegmentChecked(object sender, RoutedEventArgs e)
    {
        if (updatingControls) return;
        // Finds the theme whose segment is the one checked, so the mapping lives only in
        // ThemeSegment.
        AppearancePreferences.Theme = AppThemes.All
            .First(theme => ThemeSegment(theme) == (RadioButton)sender);
    }

    private void AppearanceSettingChanged(object? sender, EventArgs e)
    {
        UpdateAppearance();
    }

    private void UpdateLaunchAtLogin()
    {
        updatingControls = true;
        LaunchAtLoginCheckBox.IsChecked = AppIntegration.LaunchesAtLogin();
        updatingControls = false;
    }

    private void LaunchAtLoginChanged(object sender, RoutedEventArgs e)
    {
        // An indeterminate (null) check state is ignored.
        if (updatingControls || LaunchAtLoginCheckBox.IsChecked is not { } open) return;
        // After applying the choice, the box is re-read from AppIntegration, so it shows the state
        // that actually took effect.
        LaunchAtLogin.OptIn = open;
        LaunchAtLogin.ApplyOptIn();
        UpdateLaunchAtLogin();
    }

    internal event Action? AutomaticUpdatesTurnedOn;

    private void AutoUpdateChanged(object sender, RoutedEventArgs e)
    {
        if (updatingControls || AutoUpdateCheckBox.IsChecked is not { } value) return;
        UpdatePreferences.AutoInstall = value;
        // The event is raised only when automatic updates are turned on, not when they are turned
        // off.
        if (value) AutomaticUpdatesTurnedOn?.Invoke();
    }

    private void ProactiveChanged(object sender, RoutedEventArgs e)
    {
        if (updatingControls || ProactiveCheckBox.IsChecked is not { } value) return;
        // Checked passes null and unchecked passes false. The box itself is set from
        // IsGloballyEnabled.
        gating.SetGlobal(AssistFeature.Proactive, value ? null : false);
    }

    private void OnDemandChanged(object sender, RoutedEventArgs e)
    {
        if (updatingControls || OnDemandCheckBox.IsChecked is not { } value) return;
        gating.SetManualProactive(value);
    }

    private void ResumeClicked(object sender, RoutedEventArgs e)
    {
        // A Resume button inside a paused row resumes that row's scope. Any other sender resumes
        // the whole-app pause. The elapsed time is reported to diagnostics.
        var started = Stopwatch.GetTimestamp();
        if (sender is FrameworkElement { DataContext: PausedRow row })
            gating.Resume(row.Scope);
        else
            state.Resume();
        DevelopmentDiagnostics.Completed("window.resume", started);
    }

    internal sealed record PausedRow(string Title, string Status, PauseScope Scope);

    internal static void SyncRows<T, TKey>(ObservableCollection<T> items, IReadOnlyList<T> fresh,
                                           Func<T, TKey> key, Action<T, T> update)
    {
        // Updates a bound collection in place to match fresh, keeping existing item instances so
        // their containers, focus and scroll survive. Keys missing from fresh are removed from the
        // end backwards, so the indexes still to visit stay valid.
        var wanted = fresh.Select(key).ToHashSet();
        for (var i = items.Count - 1; i >= 0; i--)
        {
            if (!wanted.Contains(key(items[i]))) items.RemoveAt(i);
        }
        // For each fresh position i, looks for the key at i or later. A missing key is inserted,
        // and a found one is moved to i and updated. For example, items [A,B,C] and fresh [C,A,D]:
        // B is removed, C moves to 0, A stays at 1 and D is inserted, giving [C,A,D]. A key
        // repeated in fresh gets a new item for its later position.
        for (var i = 0; i < fresh.Count; i++)
        {
            var id = key(fresh[i]);
            var found = -1;
            for (var j = i; j < items.Count; j++)
            {
                if (EqualityComparer<TKey>.Default.Equals(key(items[j]), id))
                {
                    found = j;
                    break;
                }
            }
            if (found < 0)
            {
                items.Insert(i, fresh[i]);
                continue;
            }
            if (found != i) items.Move(found, i);
            update(items[i], fresh[i]);
        }
    }

    private void MemoryStoreOpened()
    {
        // The store may signal from another thread, so the check runs on the UI thread and reads
        // only when the memory pane is showing.
        Dispatcher.BeginInvoke((Action)(() =>
        {
            if (IsVisible && MemoryPane.Visibility == Visibility.Visible) UpdateMemoryAsync();
        }));
    }
    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        // Returning to the window re-reads memory, but only after a first main read and only while
        // the memory pane is showing.
        if (MemoryPane.Visibility != Visibility.Visible || !memoryRead) return;
        // If the window was activated by a press, the read waits for the release, so rows aren't
        // replaced under the press.
        if (Mouse.LeftButton == MouseButtonState.Pressed || Mouse.RightButton == MouseButtonState.Pressed)
        {
            memoryReadAfterClick = true;
            return;
        }
        if (memoryReadsInFlight == 0) UpdateMemoryAsync();
    }

    private void ReadMemoryAfterClick()
    {
        // The flag is cleared first so one release triggers one read.
        if (!memoryReadAfterClick) return;
        memoryReadAfterClick = false;
        // Background priority lets the click's own handling finish first. The conditions are
        // checked again because the window or pane may have changed meanwhile.
        Dispatcher.BeginInvoke((Action)(() =>
        {
            if (IsActive && MemoryPane.Visibility == Visibility.Visible && memoryReadsInFlight == 0)
                UpdateMemoryAsync();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// The bottom row appears once at least one item is stored.
    /// </summary>
    internal static bool MemoryShowsBottomRow(int stored) => stored > 0;

    private async Task UpdateMemoryAsync()
    {
        // The finally block decrements the counter even when a read throws, so later activations
        // aren't blocked forever.
        memoryReadsInFlight++;
        try
        {
            // The memory check box is synced on every read, under the flag, so MemoryChanged
            // doesn't write the value back.
            updatingControls = true;
            MemoryCheckBox.IsChecked = MemoryPreferences.Enabled;
            updatingControls = false;
            // While a card is open, its card is refreshed instead of the list.
            if (memoryView == MemoryView.Person && memoryCard is { } shown)
            {
                await ShowMemoryCardAsync(shown.PersonId);
                return;
            }
            ShowMemoryView(MemoryView.Main);
            await ShowMemoryMainAsync();
        }
        finally
        {
            memoryReadsInFlight--;
        }
    }

    private async Task ShowMemoryMainAsync()
    {
        // Taking a new generation before awaiting means that a later read which finishes first
        // wins, and this one returns without touching the list.
        var read = ++memoryMainRead;
        var memory = LocalMemory.Shared;
        var counts = await memory.Counts();
        var people = await memory.PeopleRows();
        if (read != memoryMainRead) return;
        // Each row learns whether it is first or last, for its corners and divider. SyncRows
        // matches rows by person id, and UpdateFrom carries changes into the shown items.
        SyncRows(memoryPeople, people.Select((p, i) => new MemoryPersonItem(
                p, i == 0, i == people.Count - 1)).ToList(), p => p.Id,
                (shown, fresh) => shown.UpdateFrom(fresh));
        MemoryPeopleCard.Visibility = people.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        MemoryPeopleEmpty.Visibility = people.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        memoryRead = true;
        // Missing counts count as zero stored items, which hides the bottom row.
        MemoryBottomRow.Visibility = MemoryShowsBottomRow(counts?.Item1 ?? 0)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void MemoryChanged(object sender, RoutedEventArgs e)
    {
        // Writes the user's choice straight to the store. Programmatic updates and indeterminate
        // states are ignored.
        if (updatingControls || MemoryCheckBox.IsChecked is not { } value) return;
        LocalMemory.Shared.SetEnabled(value);
    }

    private void MemoryWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Escape first closes the delete dialog and returns focus to its button. Otherwise it goes
        // back from a person card. On the main list it is left unhandled.
        if (e.Handled || e.Key != Key.Escape || MemoryPane.Visibility != Visibility.Visible) return;
        if (memoryDeleteOpen)
        {
            e.Handled = true;
            CloseMemoryDelete(MemoryDeleteButton);
            return;
        }
        if (memoryView == MemoryView.Main) return;
        e.Handled = true;
        MemoryBackClicked(sender, e);
    }

    private async void MemoryBackClicked(object sender, RoutedEventArgs e)
    {
        // The view and opening person are captured before the await, since both can change while
        // the list loads.
        var from = memoryView;
        var person = memoryOpenedBy;
        memoryCard = null;
        ShowMemoryView(MemoryView.Main);
        await ShowMemoryMainAsync();
        if (from == MemoryView.Main) return;
        // Focus is restored only when coming back from a card. Loaded priority lets the list
        // generate its row containers first.
        Dispatcher.BeginInvoke((Action)(() => FocusWhatOpened(person)),
                               System.Windows.Threading.DispatcherPriority.Loaded);
    }

    internal enum MemoryBackFocus { PersonRow, PersonalizedSuggestions }

    /// <summary>
    /// The opening person's row is focused only if it is still listed. For example, person 7 with
    /// list [3,7] gives PersonRow, while 9 or null gives the fallback.
    /// </summary>
    internal static MemoryBackFocus MemoryBackFocusFor(long? person, IEnumerable<long> listed) =>
        person is { } opened && listed.Contains(opened)
        ? MemoryBackFocus.PersonRow
        : MemoryBackFocus.PersonalizedSuggestions;

    private void FocusWhatOpened(long? person)
    {
        // Does nothing if the user has since left the main list or the memory pane.
        if (memoryView != MemoryView.Main || MemoryPane.Visibility != Visibility.Visible) return;
        // Focuses the first visible Button inside the opening person's row, scrolled into view.
        // Otherwise focus falls back to the memory check box.
        if (MemoryBackFocusFor(person, memoryPeople.Select(p => p.Id)) == MemoryBackFocus.PersonRow &&
            memoryPeople.FirstOrDefault(p => p.Id == person) is { } row &&
            MemoryPeopleList.ItemContainerGenerator.ContainerFromItem(row) is { } container &&
            FindDescendant<Button>(container) is { IsVisible: true } open)
        {
            open.BringIntoView();
            open.Focus();
            return;
        }
        MemoryCheckBox.Focus();
    }

    private static T? FindDescendant<T>(DependencyObject parent) where T : DependencyObject
    {
        // Depth-first, in child order. It returns the first match below parent, and never parent
        // itself.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match) return match;
            if (FindDescendant<T>(child) is { } nested) return nested;
        }
        return null;
    }

    private void MemoryDeleteClicked(object sender, RoutedEventArgs e)
    {
        // Disables the page under the dialog so only the overlay takes input, then fades it in.
        // Cancel gets focus at Loaded priority, once the overlay is shown.
        memoryDeleteOpen = true;
        SetPageUnderCard(false);
        MemoryDeleteOverlay.Visibility = Visibility.Visible;
        FadeMemoryDelete(1);
        Dispatcher.BeginInvoke((Action)(() => MemoryDeleteCancel.Focus()), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void MemoryDeleteCancelClicked(object sender, RoutedEventArgs e)
    {
        CloseMemoryDelete(MemoryDeleteButton);
    }

    /// <summary>
    /// A click on the dim closes the dialog only when the press also began on the dim. A press that
    /// starts on the card and is released over the dim is ignored.
    /// </summary>
    private void MemoryDeleteDimPressed(object sender, MouseButtonEventArgs e) => memoryDeleteDimPressed = true;
    private void MemoryDeleteDimClicked(object sender, MouseButtonEventArgs e)
    {
        if (!memoryDeleteDimPressed) return;
        memoryDeleteDimPressed = false;
        CloseMemoryDelete(MemoryDeleteButton);
    }

    private async void MemoryDeleteConfirmClicked(object sender, RoutedEventArgs e)
    {
        // Ignores a confirm that arrives after the dialog has closed, for example a second quick
        // activation.
        if (!memoryDeleteOpen) return;
        CloseMemoryDelete(MemoryCheckBox);
        // Focus goes to the memory check box, then everything stored for the signed-in user is
        // deleted and the pane is read again.
        await LocalMemory.Shared.DeleteAll(auth.UserId);
        await UpdateMemoryAsync();
    }

    private void CloseMemoryDelete(UIElement? focus)
    {
        // Safe to call when closed. A null focus target leaves focus alone, as when the window
        // hides or the tab changes.
        if (!memoryDeleteOpen) return;
        memoryDeleteOpen = false;
        memoryDeleteDimPressed = false;
        SetPageUnderCard(true);
        FadeMemoryDelete(0);
        if (focus is not null)
            Dispatcher.BeginInvoke((Action)(() => focus.Focus()), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void SetPageUnderCard(bool on)
    {
        // Switches the tab bar, memory pane and footer together. These are everything under the
        // delete dialog that could take input.
        SettingsTabBar.IsEnabled = on;
        MemoryPane.IsEnabled = on;
        FooterBar.IsEnabled = on;
    }

    private void FadeMemoryDelete(double to)
    {
        // A hidden window skips the fade-out. Clearing the animation lets the local Opacity of 0
        // apply, and the overlay collapses at once.
        if (to == 0 && !IsVisible)
        {
            MemoryDeleteOverlay.BeginAnimation(OpacityProperty, null);
            MemoryDeleteOverlay.Opacity = 0;
            MemoryDeleteOverlay.Visibility = Visibility.Collapsed;
            return;
        }
        var fade = new System.Windows.Media.Animation.DoubleAnimation(
            to, TimeSpan.FromSeconds(0.12))
        {
            EasingFunction = new BrandEaseOut(),
        };
        // After a fade-out the overlay collapses unless the dialog was opened again while it
        // faded. A fade-in relies on the caller having made the overlay visible.
        if (to == 0) fade.Completed += (_, _) =>
        {
            if (!memoryDeleteOpen) MemoryDeleteOverlay.Visibility = Visibility.Collapsed;
        };
        MemoryDeleteOverlay.BeginAnimation(OpacityProperty, fade);
    }

    // MARK: - One person's card

    internal static Primitives.CustomPopupPlacementCallback PlaceMemoryDropdownList(
        FrameworkElement box, Thickness room)
    {
        // Offers two spots in order: below the box with a 2-unit gap, then above it with the same
        // gap. The popup uses the first spot that fits on screen.
        return PlaceMemoryFloat(box, room,
            (target, _) => new Point(0, target.Height + 2),
            (_, card) => new Point(0, -2 - card.Height));
    }

    // A list opens when you click the box, which leaves the mouse there —
    // and WPF doesn't re-test hover on its own when an item slides under a
    // still mouse. Moving to a different spot clears the keyboard marking so
    // it picks up whatever the latest mouse move crosses.
    private System.Windows.Point? memoryListPointer;

    internal static Primitives.CustomPopupPlacementCallback PlaceMemoryFloat(
        FrameworkElement target, Thickness room, params Func<Size, Size, Point>[] places)
    {
        // Popup sizes arrive in device pixels, so scale converts with the ratio of the target's
        // reported width to its layout width, or 1 when the width is zero. The card size excludes
        // the shadow room.
        return (popupSize, targetSize, _) =>
        {
            var scale = target.ActualWidth > 0 ? targetSize.Width / target.ActualWidth : 1;
            var card = new Size(Math.Max(0, popupSize.Width / scale - room.Left - room.Right),
                                Math.Max(0, popupSize.Height / scale - room.Top - room.Bottom));
            var size = new Size(target.ActualWidth, target.ActualHeight);
            // Each place is worked out in layout units for the card, then shifted by the room so
            // the card, not its shadow, lands on the point, then scaled. For example, scale 1.5,
            // room 8 and place (0, 32) give (-12, 36).
            return places
                .Select(place =>
                {
                    var point = place(size, card);
                    return new Primitives.CustomPopupPlacement(new Point(
                        (point.X - room.Left) * scale,
                        (point.Y - room.Top) * scale), Primitives.PopupPrimaryAxis.None);
                })
                .ToArray();
        };
    }

    private void SetUpMemoryFloats()
    {
        // Binds the person list to the collection SyncRows keeps updated.
        MemoryPeopleList.ItemsSource = memoryPeople;
        var room = (Thickness)FindResource("MemoryListShadowRoom");
        foreach (var box in MemoryCardFields.Keys)
        {
            // ApplyTemplate makes PART_Popup available before the list is ever opened.
            box.ApplyTemplate();
            box.PreviewKeyDown += MemoryCardBoxKeyDown;
            box.PreviewTextInput += MemoryCardBoxTextInput;
            box.PreviewMouseWheel += MemoryCardBoxMouseWheel;
            box.PreviewMouseMove += MemoryCardBoxMouseMove;
            // Each opening starts pointer tracking afresh. A list opened by mouse drops the
            // keyboard marking, while one opened by keyboard keeps it.
            box.DropDownOpened += (_, _) =>
            {
                memoryListPointer = null;
                if (InputManager.Current.MostRecentInputDevice is not KeyboardDevice)
                    MemoryDropdown.MarkKeyboardRow(box, false);
            };
            if (box.Template?.FindName("PART_Popup", box) is Primitives.Popup popup)
                popup.CustomPopupPlacementCallback = PlaceMemoryDropdownList(box, room);
        }
    }

    private void PlaceMemoryFloatsAgain()
    {
        // Nudging the offset makes an open popup place itself again against
        // its moved target.
        foreach (var popup in MemoryCardFields.Keys
            .Select(box => box.Template?.FindName("PART_Popup", box) as Primitives.Popup)
            .OfType<Primitives.Popup>())
        {
            // Closed popups are skipped. Moving the offset by one and back is a change the popup
            // reacts to by placing itself again.
            if (!popup.IsOpen) continue;
            var offset = popup.HorizontalOffset;
            popup.HorizontalOffset = offset + 1;
            popup.HorizontalOffset = offset;
        }
    }

    private void RebuildMemoryRows()
    {
        // Clearing makes the next SyncRows insert every row anew, so rows are rebuilt for the new
        // DPI. It then re-reads if the pane is showing.
        memoryPeople.Clear();
        if (MemoryPane.Visibility == Visibility.Visible) UpdateMemoryAsync();
        PlaceMemoryFloatsAgain();
    }

    private void ShowMemoryView(MemoryView view)
    {
        // Setting the same view again leaves the card generation alone.
        var changed = memoryView != view;
        memoryView = view;
        if (changed) memoryCardRead++; // leaving a card discards anything still reading
        MemoryMainView.Visibility = view == MemoryView.Main ? Visibility.Visible : Visibility.Collapsed;
        MemoryPersonView.Visibility = view == MemoryView.Person ? Visibility.Visible : Visibility.Collapsed;
        // Leaving the person view forgets whose instructions were in the box, so the next card
        // always loads its own text.
        if (view != MemoryView.Person) memoryInstructionsFor = null;
        // The back button gets focus only on entering the person view while the memory pane is
        // showing. Input priority lets the view become visible first.
        if (!changed || view != MemoryView.Person || MemoryPane.Visibility != Visibility.Visible) return;
        Dispatcher.BeginInvoke((Action)(() => MemoryPersonBack.Focus()),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// A new dictionary is built on each access. It maps each card combo box to the field key used
    /// by MemoryText and by SetCardValue.
    /// </summary>
    private Dictionary<ComboBox, string> MemoryCardFields => new()
    {
        [MemoryCardLanguage] = "language",
        [MemoryCardEmoji] = "emoji",
        [MemoryCardDiacritics] = "diacritics",
    };

    /// <summary>
    /// The person whose row opened the card. Going back uses it to return focus to that row.
    /// </summary>
    private long? memoryOpenedBy;

    private async void MemoryPersonClicked(object sender, RoutedEventArgs e)
    {
        // Opening a card scrolls to the top and clears the instructions owner, so the new person's
        // saved text replaces whatever was in the box.
        if (sender is not FrameworkElement { DataContext: MemoryPersonItem item }) return;
        memoryOpenedBy = item.Id;
        MemoryPersonScroll.ScrollToTop();
        memoryInstructionsFor = null;
        await ShowMemoryCardAsync(item.Id);
    }

    private async Task ShowMemoryCardAsync(long personId)
    {
        memoryInstructionsJustSaved = false;
        // The generation check drops this result if another card read or a view change came first.
        var read = ++memoryCardRead;
        var card = await LocalMemory.Shared.PersonCardFor(personId);
        if (read != memoryCardRead) return;
        memoryCard = card;
        if (card is null)
        {
            // Gone while the screen was open — a forgotten person leaves the
            // list for good, so the drill-in closes instead of going blank.
            ShowMemoryView(MemoryView.Main);
            await ShowMemoryMainAsync();
            return;
        }
        ShowMemoryView(MemoryView.Person);
        // Held while the card is filled, so MemoryCardValueChanged ignores the selection changes
        // it causes.
        updatingCard = true;
        // The first name from MemoryText fills the headings, and the full name goes into the
        // accessible names below.
        var first = MemoryText.FirstName(card.Name);
        MemoryPersonName.Text = card.Name;
        MemoryPersonPlaces.Text = MemoryText.NameList(card.Places);
        // Collapses the places line when the card has no places.
        MemoryPersonPlaces.Visibility = MemoryPersonPlaces.Text.Length == 0
            ? Visibility.Collapsed : Visibility.Visible;
        MemoryPersonHowHeading.Text = $"How you write to {first}";
        MemoryPersonInstructionsHeading.Text = $"Tell QuareLia how to write to {first}";
        foreach (var box in MemoryCardFields.Keys)
            if (!box.IsDropDownOpen) FillCardChoices(box, MemoryCardFields[box], card);
        ShowDiacriticsRow(card.DiacriticsLabel);
        // Left alone while open: this method rebuilds a screen the person may
        // be mid-way through editing.
        var saved = SavedInstructions;
        // The box takes the saved text when the card is for a different person, or when the box
        // still holds the last given text in one-line form. Otherwise the user's unsaved edits
        // stay. For example, with "Be brief" given and "Be brief, warm" typed, the typed text is
        // kept.
        if (memoryInstructionsFor != card.PersonId ||
            MemoryText.OneLine(MemoryCardInstructions.Text) == memoryInstructionsGiven)
            MemoryCardInstructions.Text = saved;
        memoryInstructionsFor = card.PersonId;
        memoryInstructionsGiven = saved;
        AutomationProperties.SetName(MemoryCardInstructions, $"Tell QuareLia how to write to {card.Name}");
        AutomationProperties.SetHelpText(MemoryCardInstructionsSave, $"QuareLia follows this in reply suggestions and completions when you write to {card.Name}");
        ShowCardInstructionsState();
        updatingCard = false;
    }

    private static void FillCardChoices(System.Windows.Controls.ComboBox box, string field, PersonCard card)
    {
        // Rebuilds the items each time. The first row carries an empty Tag and a label from
        // CardPicker for the value without a user choice.
        box.Items.Clear();
        var (value, label) = MemoryText.CardPicker(field, card.Learned, card.User);
        box.Items.Add(new ComboBoxItem { Content = label, Tag = "" });
        // Language choices come from MemoryCardData, and every other field from the MemoryText
        // choices table.
        foreach (var choice in field == "language"
                 ? MemoryCardData.Languages
                 : MemoryText.CardChoices[field])
        {
            box.Items.Add(new ComboBoxItem
            {
                Content = MemoryText.ChoiceLabel(field, choice),
                Tag = choice,
            });
        }
        // Selects the row whose Tag equals the user's stored value. With no stored value, or one
        // not in the list, the first row is selected.
        var selected = card.User.TryGetValue(field, out var chosen) ? chosen : "";
        box.SelectedItem = box.Items.OfType<ComboBoxItem>()
                               .FirstOrDefault(i => (string)i.Tag == selected)
                               ?? box.Items[0];
        // box.Tag keeps the value CardPicker returns, which is also announced as the box's item
        // status.
        box.Tag = value;
        AutomationProperties.SetItemStatus(box, value);
    }

    // On a closed box, keys that would change the value unseen open the list
    // instead or are swallowed; on an open list they move the keyboard
    // highlight, and Enter or Space chooses the highlighted row.
    private void MemoryCardBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not System.Windows.Controls.ComboBox box) return;
        // Alt combinations arrive as Key.System with the real key in SystemKey. This is how
        // Alt+Down opens the list like Down does.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        if (!box.IsDropDownOpen)
        {
            // On a closed box, open keys open the list with keyboard marking. Keys that would step
            // the value unseen are swallowed, and everything else passes through.
            switch (key)
            {
                case Key.Enter:
                case Key.Space:
                case Key.Up:
                case Key.Down:
                case Key.F4:
                    MemoryDropdown.MarkKeyboardRow(box, true);
                    box.IsDropDownOpen = true;
                    e.Handled = true;
                    return;
                case Key.PageUp:
                case Key.PageDown:
                case Key.End:
                case Key.Home:
                case Key.Left:
                case Key.Right:
                    e.Handled = true;
                    return;
                default:
                    return;
            }
        }
        switch (key)
        {
            // Arrow and page keys are left to the ComboBox's own handling, and only the keyboard
            // marking is set.
            case Key.PageUp:
            case Key.PageDown:
            case Key.Up:
            case Key.Down:
                MemoryDropdown.MarkKeyboardRow(box, true);
                return;
            // Home and End step the highlight to the first or last row instead of selecting it.
            case Key.End:
            case Key.Home:
                MemoryDropdown.MarkKeyboardRow(box, true);
                HighlightCardRow(box,
                    key == Key.Home ? 0 : box.Items.Count - 1);
                e.Handled = true;
                return;
            case Key.Enter:
            case Key.Space:
                ChooseCardRow(box);
                e.Handled = true;
                return;
            // Tab is swallowed while the list is open, so focus doesn't leave with the list still
            // showing.
            case Key.Tab:
                e.Handled = true;
                return;
        }
    }

    // Type-to-select in an open list: wrap from the highlighted item and move
    // the keyboard highlight to the next row whose label starts with the
    // typed text. Matching is case-insensitive.
    private void MemoryCardBoxTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not System.Windows.Controls.ComboBox box || string.IsNullOrEmpty(e.Text)) return;
        // Typed text never changes a closed box's value.
        e.Handled = true;
        if (!box.IsDropDownOpen || char.IsControl(e.Text[0])) return;
        // The search starts after the highlighted row and wraps. For example, with 4 rows and row
        // 1 highlighted it tries rows 2, 3, 0 and then 1. With none highlighted it starts at row
        // 0.
        var rows = box.Items.OfType<ComboBoxItem>().ToList();
        var current = rows.FindIndex(r => r.IsHighlighted);
        for (var step = 1; step <= rows.Count; step++)
        {
            var index = (Math.Max(current, -1) + step) % rows.Count;
            // Rows whose content isn't a string are skipped.
            if (rows[index].Content is not string label ||
                !label.StartsWith(e.Text, StringComparison.CurrentCultureIgnoreCase)) continue;
            MemoryDropdown.MarkKeyboardRow(box, true);
            HighlightCardRow(box, index);
            return;
        }
    }

    // The wheel over a closed box scrolls the card instead of changing the
    // box's value.
    private void MemoryCardBoxMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not System.Windows.Controls.ComboBox box || box.IsDropDownOpen) return;
        // The wheel event is re-raised on the card's scroll viewer, with the box as source, so the
        // card scrolls instead of the value changing.
        e.Handled = true;
        MemoryPersonScroll.RaiseEvent(new MouseWheelEventArgs(
            e.MouseDevice, e.Timestamp, e.Delta)
        { RoutedEvent = UIElement.MouseWheelEvent, Source = box });
    }

    private void MemoryCardBoxMouseMove(object sender, MouseEventArgs e)
    {
        // Only moves over an open list matter.
        if (sender is not System.Windows.Controls.ComboBox box || !box.IsDropDownOpen) return;
        var at = e.GetPosition(this);
        // The first move after opening only records the position. A later move to a different spot
        // clears the keyboard marking, and a repeat at the same spot is ignored.
        if (memoryListPointer == at) return;
        var moved = memoryListPointer is not null;
        memoryListPointer = at;
        if (moved) MemoryDropdown.MarkKeyboardRow(box, false);
    }

    // Steps the highlight to a row one key at a time; a step the box doesn't
    // take ends the pass instead of looping.
    private static void HighlightCardRow(System.Windows.Controls.ComboBox box, int index)
    {
        // The key is pressed through the box's own event route, so the
        // list's key handling really runs and scrolls the item into view.
        var source = PresentationSource.FromVisual(box);

        // Raises KeyDown through the box's event route, with the window's presentation source.
        void Press(Key key)
        {
            box.RaiseEvent(new KeyEventArgs(
                Keyboard.PrimaryDevice, source, Environment.TickCount, key)
            { RoutedEvent = Keyboard.KeyDownEvent });
        }

        int Highlighted() => box.Items.OfType<ComboBoxItem>().ToList()
            .FindIndex(r => r.IsHighlighted);

        // Nothing happens without a presentation source or with an index out of range.
        if (source is null || index < 0 || index >= box.Items.Count) return;
        // With nothing highlighted, one Down highlights a row first.
        if (Highlighted() < 0) Press(Key.Down);
        // At most one step per item, stopping once the highlight reaches the index or disappears.
        // For example, highlight 1 and index 4 take three Down presses.
        for (var step = 0; step < box.Items.Count; step++)
        {
            var current = Highlighted();
            if (current < 0 || current == index) return;
            Press(current < index ? Key.Down : Key.Up);
        }
    }

    private static void ChooseCardRow(System.Windows.Controls.ComboBox box)
    {
        var row = box.Items.OfType<ComboBoxItem>().FirstOrDefault(r => r.IsHighlighted);
        // Selecting only a different row avoids a SelectionChanged that would save the same value
        // again. The list closes either way.
        if (row is not null && row != box.SelectedItem) box.SelectedItem = row;
        box.IsDropDownOpen = false;
    }

    private async void MemoryCardValueChanged(object sender, SelectionChangedEventArgs e)
    {
        // Runs only for a user change on a shown card, with a string Tag, on one of the card
        // boxes.
        if (updatingCard || memoryCard is not { } card) return;
        if (sender is not System.Windows.Controls.ComboBox box) return;
        if (box.SelectedItem is not ComboBoxItem { Tag: string value } select) return;
        if (!MemoryCardFields.TryGetValue(box, out var field)) return;
        PersonCard? fresh = null;
        if (field == "language")
        {
            // The diacritics row follows the newly chosen language right away,
            // before the saved card comes back.
            var user = card.User
                .Where(p => p.Key != field)
                .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            if (value.Length > 0) user[field] = value;
            ShowDiacriticsRow((card with { User = user }).DiacriticsLabel);
        }
        // An empty Tag saves null, which clears the user's choice for the field.
        await LocalMemory.Shared.SetCardValue(card.PersonId, field, value.Length == 0 ? null : value);
        // The saved card is applied only if the same card is still shown once the save finishes
        // and FreshCard returns it. The assignment to fresh runs only when the person check
        // passes.
        var untouched = memoryCard?.PersonId != card.PersonId ||
            (fresh = await FreshCard(card.PersonId)) is null;
        if (untouched) return;
        memoryCard = fresh;
        // Tag, item status and diacritics row are taken from the saved card, not from the pick.
        box.Tag = MemoryText.CardPicker(field, fresh!.Learned, fresh.User).Value;
        AutomationProperties.SetItemStatus(box, (string)box.Tag);
        ShowDiacriticsRow(fresh.DiacriticsLabel);
    }

    // A null label hides the row; otherwise the label is also the box's
    // accessible name.
    private void ShowDiacriticsRow(string? label)
    {
        // A null label hides the row. Otherwise the label is also the box's accessible name.
        MemoryCardDiacriticsRow.Visibility = label is null
            ? Visibility.Collapsed : Visibility.Visible;
        if (label is null) return;
        MemoryCardDiacriticsLabel.Text = label;
        AutomationProperties.SetName(MemoryCardDiacritics, label);
    }

    private async Task<PersonCard?> FreshCard(long personId)
    {
        // Returns null when the person view was left, or another person opened, while the read
        // ran.
        var fresh = await LocalMemory.Shared.PersonCardFor(personId);
        return memoryView == MemoryView.Person && memoryCard?.PersonId == personId
            ? fresh : null;
    }

    private string SavedInstructions =>
        memoryCard is { } card && card.User.TryGetValue("instructions", out var saved) ? saved : "";

    private string? ShowCardInstructionsState()
    {
        // Save is enabled only in the "unsaved" state. A null state hides the status, and the tick
        // shows only for "saved". The state is returned for the save handler.
        var state = MemoryText.InstructionsStatus(
            MemoryCardInstructions.Text, SavedInstructions, memoryInstructionsJustSaved);
        MemoryCardInstructionsSave.IsEnabled = state == "unsaved";
        MemoryCardInstructionsStatus.Text = state switch
        {
            "saved" => "Saved",
            "unsaved" => "Not saved yet",
            _ => "",
        };
        // Collapsed, not merely empty: a space of it would set the column's
        // size and push the box sideways the moment a note arrived.
        MemoryCardInstructionsStatus.Visibility = state is null ? Visibility.Collapsed : Visibility.Visible;
        MemoryCardInstructionsTick.Visibility = state == "saved" ? Visibility.Visible : Visibility.Collapsed;
        return state;
    }

    private void MemoryCardInstructionsChanged(object sender, TextChangedEventArgs e)
    {
        var text = MemoryCardInstructions.Text;
        // Limits the box to 300 Unicode scalars, so a surrogate pair counts once. For example, a
        // paste reaching 305 keeps the first 300.
        var scalars = MemoryText.ScalarCount(text);
        if (scalars > 300)
        {
            var caret = MemoryCardInstructions.CaretIndex;
            // Setting Text raises this handler again, and that pass updates the save state. The
            // caret is clamped to the shortened text.
            MemoryCardInstructions.Text = string.Concat(
                text.EnumerateRunes().Take(300).Select(r => r.ToString()));
            MemoryCardInstructions.CaretIndex = Math.Min(caret, MemoryCardInstructions.Text.Length);
            return;
        }
        ShowCardInstructionsState();
    }

    // Enter in the instructions box saves, when there is something to save,
    // instead of adding a line.
    private void MemoryCardInstructionsKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // Enter is always swallowed, and it saves only when Save is enabled.
        if (MemoryCardInstructionsSave.IsEnabled)
            MemoryCardInstructionsSaveClicked(sender, e);
    }

    private async void MemoryCardInstructionsSaveClicked(object sender, RoutedEventArgs e)
    {
        if (memoryCard is not { } card) return;
        // The text is saved in one-line form. An empty result saves null, which removes the
        // instructions.
        var saved = MemoryText.OneLine(MemoryCardInstructions.Text);
        await LocalMemory.Shared.SetCardValue(card.PersonId, "instructions",
                                              saved.Length == 0 ? null : saved);
        PersonCard? fresh = null;
        // Same rule as for combo values: the save result is used only if the same card is still
        // shown.
        var untouched = memoryCard?.PersonId != card.PersonId ||
            (fresh = await FreshCard(card.PersonId)) is null;
        if (untouched) return;
        memoryCard = fresh;
        memoryInstructionsJustSaved = true;
        // If the box hasn't changed since the save began, it takes the stored form. Typing made
        // during the save is kept.
        if (MemoryText.OneLine(MemoryCardInstructions.Text) == saved)
            MemoryCardInstructions.Text = SavedInstructions;
        memoryInstructionsGiven = SavedInstructions;
        // Save is disabled once the text is saved, so focus in the box or on
        // the button moves to the window instead.
        var focused = MemoryCardInstructions.IsKeyboardFocusWithin ||
                      MemoryCardInstructionsSave.IsKeyboardFocused;
        var status = ShowCardInstructionsState();
        if (status != "unsaved" && focused)
        {
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(MemoryCardInstructions), null);
            Keyboard.Focus(this);
        }
        // A newly shown "Saved" is announced to screen readers as a live-region change. The layout
        // update makes its peer see the visible state, and the peer is created if none exists.
        if (status == "saved")
        {
            MemoryCardInstructionsStatus.UpdateLayout(); // Saved may just have become visible
            var peer = UIElementAutomationPeer.FromElement(MemoryCardInstructionsStatus)
                    ?? UIElementAutomationPeer.CreatePeerForElement(MemoryCardInstructionsStatus);
            peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
    }

    private void SignInClicked(object sender, RoutedEventArgs e)
    {
        // The device-limit case opens the account page. A configured copy starts sign-in, and an
        // unconfigured one opens the download site.
        if (OnboardingFlow.OffersAccount(auth.IsFinishingSignIn, auth.Failure, auth.IsConfigured))
            auth.OpenAccountForDeviceLimit();
        else if (auth.IsConfigured)
            auth.SignIn();
        else
            OnboardingWindow.OpenExternal("https://writer-app.example");
    }

    private async void SignOutClicked(object sender, RoutedEventArgs e)
    {
        await auth.SignOutAsync();
    }

    private void DashboardClicked(object sender, RoutedEventArgs e)
    {
        auth.OpenDashboard();
    }

    private void PlanClicked(object sender, RoutedEventArgs e)
    {
        auth.OpenPlanManagement();
    }

    private async void VersionClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard access goes through the shared coordinator, which is held until the end of
            // the block.
            using var clipboard = await NativeClipboardOperationCoordinator.Shared.EnterAsync(System.Threading.CancellationToken.None);
            Clipboard.SetText((VersionButton.Content?.ToString() ?? "QuareLia"));
            VersionButton.Tag = "\uE8FB";
            VersionButton.ToolTip = "Copied";
            // Restarting the timer keeps the "Copied" state for 1.8 seconds after the latest
            // click.
            copyReset.Stop();
            copyReset.Start();
        }
        catch (Exception error)
        {
            // A clipboard failure leaves the button unchanged and logs just the exception's type
            // name.
            DevelopmentDiagnostics.Error(
                "version.copy",
                "clipboard_unavailable",
                "error=" + error.GetType().Name);
        }
    }

    internal abstract class MemoryRowItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // Returns true and raises the property's change only when the value actually differs.
            // The name comes from the calling property.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            Raise(name);
            return true;
        }

        protected void Raise(string? name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    internal sealed class MemoryPersonItem : MemoryRowItem
    {
        private string name;
        private string summary;
        private bool first;
        private bool last;

        public MemoryPersonItem(PersonRow row, bool first, bool last)
        {
            name = row.Name;
            summary = row.Summary;
            this.first = first;
            this.last = last;
            Id = row.PersonId;
        }

        public long Id { get; }

        public string Name
        {
            get => name;
            private set
            {
                // Name and Summary raise a change for every property once they change, since
                // SummaryVisibility, AccessibleName and AccessibleHint derive from them.
                if (Set(ref name, value)) Raise(null);
            }
        }

        public string Summary
        {
            get => summary;
            private set
            {
                if (Set(ref summary, value)) Raise(null);
            }
        }

        public Visibility SummaryVisibility =>
            Summary.Length != 0 ? Visibility.Visible : Visibility.Collapsed;

        public string AccessibleName =>
            Summary.Length != 0 ? Name + ", " + Summary : Name;

        public string AccessibleHint => "Shows how you write to " + Name;

        /// <summary>
        /// Each row but the last draws a 1-unit divider at its bottom.
        /// </summary>
        public Thickness Line => new(0, 0, 0, last ? 0 : 1);

        /// <summary>
        /// The order is top-left, top-right, bottom-right, bottom-left, so the first row rounds its
        /// top and the last its bottom. A single row rounds all four.
        /// </summary>
        public CornerRadius Corners =>
            new(first ? 10 : 0, first ? 10 : 0, last ? 10 : 0, last ? 10 : 0);

        internal void UpdateFrom(MemoryPersonItem fresh)
        {
            // First and last change when rows are added or removed around this one, and all
            // bindings are refreshed only then.
            Name = fresh.Name;
            Summary = fresh.Summary;
            if (first == fresh.first && last == fresh.last) return;
            first = fresh.first;
            last = fresh.last;
            Raise(null);
        }

        /// <summary>
        /// Showing the item as text gives its accessible name.
        /// </summary>
        public override string ToString() => AccessibleName;
    }
}
