/*
 * Shows a borderless WPF popup beside the caret of another application's text field, with loading,
 * correction, completion, rephrase, proactive-reply and no-result states. Most Show methods reset
 * rephrase state, read theme and DPI from the TextSnapshot, fill the Suggestion text block or the
 * two variant rows with coloured runs and badges, and then call Present. Present measures the
 * Surface, picks a screen rectangle through the placement policies and moves the window with
 * SetWindowPos without activating it. A message hook lets clicks pass through everything except
 * live controls and refuses mouse activation. Local single- and double-press shortcuts run only
 * while the overlay owns the keyboard for custom rephrase instructions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.Controller;
using QuareLia.Windows.Monitoring;
using Screen = System.Windows.Forms.Screen;

namespace QuareLia.Windows.UI;

public partial class CorrectionOverlay : Window
{
    /// <summary>
    /// Logical-pixel gap between the surface edge and the text, also used as the left margin of the
    /// main badge.
    /// </summary>
    private const double TextInset = 8;
    /// <summary>
    /// Floor, in logical pixels, for every computed text or variant-row width, so a narrow field or
    /// slot never squeezes text below this.
    /// </summary>
    private const double MinimumTextWidth = 120;
    private const string NothingToCorrect = "Nothing to correct.";
    internal const string NoReplySuggestion = "No reply suggestion.";
    /// <summary>
    /// Win32 extended window style bits (layered, no-activate, transparent) that
    /// SetInteractionStyle combines into GWL_EXSTYLE.
    /// </summary>
    private const int WsExLayered = 0x80, WsExNoActivate = 0x08000000, WsExTransparent = 0x20;
    /// <summary>
    /// Win32 message and return codes used by WindowMessage: non-client hit test, mouse activation,
    /// client or transparent hit results, and no-activate.
    /// </summary>
    private const int WmNcHitTest = 0x0084, WmMouseActivate = 0x21, HtClient = 1, HtTransparent = -1, MaNoActivate = 3;
    /// <summary>
    /// Turns a caret height into an estimated host font size when the host reports none, e.g. a 20
    /// logical-pixel caret gives 16 points.
    /// </summary>
    private const double CaretHeightToFontScale = 0.8;
    /// <summary>
    /// DoubleBadgeGap is the left margin of the second alternate badge shown when the alternate
    /// shortcut needs two presses.
    /// </summary>
    private const double IconGap = 8, DoubleBadgeGap = 3;

    /// <summary>
    /// Main badge and its inline container, created on the first SetText that asks for a badge and
    /// then reused for every later paint.
    /// </summary>
    private TabEyeBadge? badge;
    private InlineUIContainer? badgeContainer;
    /// <summary>
    /// Badges for the proactive variant rows, created lazily in ShowProactive and rethemed by
    /// Themed before each use.
    /// </summary>
    private InlineBadge? primaryVariantBadge, alternateVariantBadge, alternateVariantSecondBadge;
    /// <summary>
    /// ghostInline is the first inline of the first ghost run; committedEndInline is the last
    /// inline of the last non-ghost run. GhostStartX reads their layout positions, and SetText
    /// clears both.
    /// </summary>
    private Inline? ghostInline, committedEndInline;
    /// <summary>
    /// Caret and field bounds from the last non-fast Present. Fast repaints reuse them so the popup
    /// stays put, and fast paints return without drawing while this is null.
    /// </summary>
    private (ScreenRect Caret, ScreenRect Field)? cachedAnchor;
    /// <summary>
    /// DPI scale of the caret's monitor from the last ApplyAppearance, passed as pixelsPerDip when
    /// emoji are rendered.
    /// </summary>
    private double paintScale = 1;
    /// <summary>
    /// Native window handle; 0 until SourceInitialized or the first Present, and most Win32 calls
    /// are skipped while it is 0.
    /// </summary>
    private nint handle;
    /// <summary>
    /// When false, InteractiveControls yields only the close button, so the rest of the popup is
    /// click-through.
    /// </summary>
    private bool interactive;
    /// <summary>
    /// Set after the first non-loading rephrase result. Later loading repaints then keep the
    /// controls and size, and the top-left can stay fixed.
    /// </summary>
    private bool rephraseDialogOpen;
    /// <summary>
    /// Screen rectangle placed for that first rephrase result, along with the controls height it
    /// had, so a retained size can be adjusted when the controls change height.
    /// </summary>
    private ScreenRect? retainedRephraseFrame;
    private double retainedControlsHeight;
    private readonly HostAppearance appearance;
    /// <summary>
    /// Requested no-activate state, remembered so SourceInitialized can apply it once the handle
    /// exists.
    /// </summary>
    private bool pendingNoActivate = true;
    /// <summary>
    /// Theme flag for badges and palette. HostIsDark leaves it unchanged while the popup is
    /// visible.
    /// </summary>
    private bool isDark = true;
    /// <summary>
    /// Initial brushes used before the first ApplyPalette replaces them with the resolved palette.
    /// </summary>
    private SolidColorBrush strongBrush = Brush(0xD9, 0xFF, 0xFF, 0xFF), dimBrush = Brush(0x66, 0xFF, 0xFF, 0xFF), greenBrush = Brush(0xFF, 0x90, 0xBF, 0x00);
    public Brush StrongBrush => strongBrush;
    /// <summary>
    /// Reads the visible pixels behind the source field to judge its theme when HostThemeReading
    /// has nothing for the snapshot.
    /// </summary>
    private readonly VisibleSourceSurfaceReader sourceSurface = new();
    internal event Action<RephraseMode>? RephraseModeSelected;
    internal event Action<string>? CustomRephraseSubmitted;
    internal event Action? AcceptRequested, DismissRequested;
    internal bool OwnsKeyboard { get; private set; }
    /// <summary>
    /// Swapping bindings cancels any half-finished double press or tap, because those refer to the
    /// old shortcuts. It then refreshes button and badge labels. If the proactive variant rows are
    /// on screen, they are repainted from lastProactive with the new labels through a full,
    /// non-fast paint.
    /// </summary>
    internal AssistShortcutConfiguration ShortcutConfiguration
    {
        set
        {
            shortcuts = value;
            CancelLocalShortcut();
            CancelLocalTap();
            UpdateShortcutLabels();
            if (badge is not null) badge.Label = PrimaryBadgeLabel();
            if (IsVisible && VariantRows.Visibility == Visibility.Visible && lastProactive is { } last)
                ShowProactive(last.Snapshot, last.Primary, last.PrimaryTag, last.Alternate, last.AlternateTag, last.Typed, last.Ghost, fast: false);
        }
    }
    private AssistShortcutConfiguration shortcuts = AssistShortcutConfiguration.Default;
    private AssistShortcutAction acceptAction = AssistShortcutAction.AcceptCompletion;
    /// <summary>
    /// First press of a double-press shortcut waiting for its second press; Time is the
    /// KeyEventArgs timestamp in milliseconds.
    /// </summary>
    private (AssistShortcutAction Action, AssistShortcut Shortcut, int Time)? localHeld;
    private System.Windows.Threading.DispatcherTimer? localHoldTimer;
    /// <summary>
    /// Key and modifiers just replayed to the host after a hold expired. OverlayKeyDown lets the
    /// next matching key down through once instead of treating it as a shortcut again.
    /// </summary>
    private (int Key, KeyModifiers Modifiers)? localReplay;
    /// <summary>
    /// Detects bare modifier taps from key down/up pairs; mouse presses, wheel use and focus
    /// changes cancel it.
    /// </summary>
    private readonly ModifierTapDetector localTaps = new();
    /// <summary>
    /// Tap counterpart of localHeld: action, virtual key and time of a first tap waiting for a
    /// second one.
    /// </summary>
    private (AssistShortcutAction Action, int Key, int Time)? localHeldTap;
    private System.Windows.Threading.DispatcherTimer? localTapTimer;
    /// <summary>
    /// Applies typography and shortcut labels before anything is shown, then hooks preview key and
    /// mouse events. Once the native window exists, the SourceInitialized handler applies the
    /// pending style, turns off window transitions and installs the message hook.
    /// </summary>
    internal CorrectionOverlay(HostAppearance appearance)
    {
        this.appearance = appearance;
        InitializeComponent();
        ApplyTypography();
        UpdateShortcutLabels();
        PreviewKeyDown += OverlayKeyDown;
        PreviewKeyUp += OverlayKeyUp;
        PreviewMouseDown += (_, _) => { localTaps.Cancel(); CancelLocalTap(); };
        PreviewMouseWheel += (_, _) => localTaps.Cancel();
        // Mirrors visibility into a field other threads can read through PresentedAnyThread, since
        // IsVisible may only be read on the dispatcher thread.
        IsVisibleChanged += (_, _) => Volatile.Write(ref presentedAnyThread, IsVisible);
        SourceInitialized += (_, _) =>
        {
            // The HWND exists only from this event on, so the pending interaction style has to be
            // applied here.
            handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            SetInteractionStyle(pendingNoActivate);
            LayeredWindowSurface.DisableTransitions(handle);
            System.Windows.Interop.HwndSource.FromHwnd(handle)?.AddHook(WindowMessage);
        };
    }

    internal bool IsPresented => IsVisible;
    private bool presentedAnyThread;
    internal bool PresentedAnyThread => Volatile.Read(ref presentedAnyThread);

    /// <summary>
    /// Creates the native window and runs one layout of the "Thinking" pill off-screen at zero
    /// opacity, then hides it again. It returns at once if the handle already exists or the window
    /// is visible.
    /// </summary>
    internal void Prepare()
    {
        if (handle != 0 || IsVisible) return;
        var restoreOpacity = Opacity;
        Opacity = 0;
        Left = -32000;
        Top = -32000;
        try
        {
            // Must come before LoadingPillSize, which dereferences the badge that only a
            // badge-showing SetText creates.
            SetText([("Thinking", dimBrush)], loading: true, showBadge: true);
            Suggestion.TextWrapping = TextWrapping.NoWrap;
            LoadingPillSize("Thinking");
            Show();
            UpdateLayout();
            // Renders one emoji at the current font size and DPI once; the result is not kept.
            ColorEmojiRenderer.Draw(
                "😊", Suggestion.FontSize,
                VisualTreeHelper.GetDpi(this).PixelsPerDip, strongBrush.Color);
        }
        finally
        {
            // Runs even if layout throws, so the window never stays shown off-screen or invisible.
            Hide();
            Opacity = restoreOpacity;
        }
    }

    /// <summary>
    /// Shows a fixed-size "Thinking" pill without close chrome. Its size comes from
    /// LoadingPillSize, and Present gets a ghost start of zero, so no text layout is queried for
    /// the anchor.
    /// </summary>
    internal void ShowLoading(TextSnapshot snapshot)
    {
        BeginPaint();
        // Set first because the badge label built in SetText depends on acceptAction.
        acceptAction = AssistShortcutAction.AcceptCompletion;
        EndRephraseUi();
        ApplyAppearance(snapshot);
        interactive = false;
        SetInteractionStyle(true);
        SetChromeVisible(false);
        var stage = Stopwatch.GetTimestamp();
        SetText([("Thinking", dimBrush)], loading: true, showBadge: true);
        Suggestion.TextWrapping = TextWrapping.NoWrap;
        var loadingSize = LoadingPillSize("Thinking");
        paintRunsMs = PaintMs(stage);
        // Anything drawn before this call goes into runs_ms; Present times itself into present_ms.
        Present(snapshot, leftPinned: false, () => 0, false, fixedLogicalWidth: loadingSize.Width, fixedLogicalHeight: loadingSize.Height);
        EndPaint("loading");
    }

    /// <summary>
    /// Builds the preview from the host paragraph text with carriage returns turned into line feeds
    /// and an empty ghost, then paints it through a full, non-fast paint.
    /// </summary>
    internal void ShowCorrection(TextSnapshot snapshot, ParagraphEdit edit)
    {
        acceptAction = AssistShortcutAction.AcceptCorrection;
        var hostParagraph = edit.Request.Origin.Paragraph.ParagraphText;
        ShowCandidate(snapshot,
            ParagraphPreviewPolicy.Candidate(
                HostLines(hostParagraph), edit.Issues, ghost: "",
                finalText: edit.FinalText, rephrase: false), false);
    }

    /// <summary>
    /// Only text before the caret becomes the typed part. The caret is clamped into the text first,
    /// so an offset of 50 in a 40-character text uses all 40 characters and a negative offset uses
    /// none. Returns the painted candidate to the caller.
    /// </summary>
    internal CandidateText ShowCompletion(TextSnapshot snapshot, CompletionEdit edit, bool fast)
    {
        acceptAction = AssistShortcutAction.AcceptCompletion;
        var caret = Math.Clamp(snapshot.CaretOffset, 0, snapshot.Text.Length);
        var typedParagraph = HostLines(snapshot.Text[..caret]);
        var candidate = ParagraphPreviewPolicy.Candidate(
            typedParagraph, edit.PendingIssues, edit.Ghost, edit.FinalText, false);
        ShowCandidate(snapshot, candidate, fast);
        return candidate;
    }

    private void ShowCandidate(TextSnapshot snapshot, CandidateText candidate, bool fast)
    {
        // A fast paint needs a cached anchor; without one nothing is painted and the popup keeps
        // its previous state.
        if (fast && cachedAnchor is null) return;
        // Fast paints replace the snapshot's caret and field bounds with the cached ones, so the
        // popup does not jump while text streams in.
        var presentation = fast && cachedAnchor is { } anchor
            ? snapshot with { CaretBounds = anchor.Caret, FieldBounds = anchor.Field }
            : snapshot;
        BeginPaint();
        var stage = Stopwatch.GetTimestamp();
        EndRephraseUi();
        paintChromeMs = PaintMs(stage);
        ApplyAppearance(presentation);
        interactive = false;
        stage = Stopwatch.GetTimestamp();
        SetInteractionStyle(true);
        SetChromeVisible(true);
        paintChromeMs += PaintMs(stage);
        stage = Stopwatch.GetTimestamp();
        PaintCandidate(presentation, candidate, false);
        paintRunsMs = PaintMs(stage);
        Present(presentation, candidate.Correction, GhostStartX, false, fast: fast);
        // Fast paints are not logged, and their timings stay in the fields until the next
        // BeginPaint.
        if (!fast) EndPaint(acceptAction == AssistShortcutAction.AcceptCorrection ? "correction" : "completion");
    }

    /// <summary>
    /// Room to the left of the caret is the distance from the band's left edge to the caret,
    /// converted to logical pixels, minus the inset, and never below 0. For example, caret X 500,
    /// band left 100 and scale 1.25 give 320 − 8 = 312.
    /// </summary>
    private void PaintCandidate(TextSnapshot snapshot, CandidateText candidate,
        bool retainWidth, bool keepLineBreaks = false)
    {
        var scale = DpiScale(snapshot);
        var caret = snapshot.RephrasePlacementBounds ?? snapshot.CaretBounds;
        var available = Math.Max(0,
            (caret.X - BandLeft(snapshot)) / scale - TextInset);
        SetRuns(ParagraphPreviewPolicy.Paint(
            candidate, available, TextWidthLimit(snapshot, retainWidth),
            MeasureText, keepLineBreaks), true, keepLineBreaks);
    }

    /// <summary>
    /// Turns each carriage return into a line feed, so CRLF becomes two line feeds.
    /// </summary>
    private static string HostLines(string text) => text.Replace('\r', '\n');

    /// <summary>
    /// Rephrase has three phases: loading, unchanged, and a result. While loading, the popup is
    /// only interactive once a result has already opened the dialog ("expanded loading"), which
    /// keeps the controls visible and the previous size. The window may take activation only while
    /// it owns the keyboard.
    /// </summary>
    internal void ShowRephrase(
        TextSnapshot snapshot, string original, string body, string ghost,
        IReadOnlyList<WritingIssue> issues, RephraseMode mode, bool canApply,
        bool unchanged
    )
    {
        acceptAction = AssistShortcutAction.AcceptRephrase;
        ApplyAppearance(snapshot);
        // Loading is recognised from the body text alone. Trailing dots are dropped and case is
        // ignored, so "Rephrasing..." and "rephrasing" both count.
        var loading = body.TrimEnd('.').Equals("Rephrasing", StringComparison.OrdinalIgnoreCase);
        var expandedLoading = loading && rephraseDialogOpen;
        interactive = !loading || expandedLoading;
        SetInteractionStyle(!OwnsKeyboard);
        SetChromeVisible(!loading || expandedLoading, fullHeight: true);
        RephraseControls.Visibility = !loading || expandedLoading ? Visibility.Visible : Visibility.Collapsed;
        ShowVariantRows(false);
        CustomPanel.Visibility = mode == RephraseMode.Custom && (!loading || expandedLoading)
            ? Visibility.Visible : Visibility.Collapsed;
        var retainWidth =
            CorrectionPresentationPolicy.RetainsRephraseWidth(loading, canApply, unchanged);
        // Only an applicable rephrase gets a diff-style candidate; otherwise the body is shown as
        // plain dim text.
        CandidateText? candidate = canApply
            ? ParagraphPreviewPolicy.Candidate(
                HostLines(original), issues, ghost: ghost, finalText: body,
                rephrase: true)
            : null;

        if (loading)
            SetText([("Rephrasing", dimBrush)], loading: true, showBadge: true);
        else if (unchanged)
            SetUnchangedText(ParagraphPreviewPolicy.RephraseLines(body));
        else if (candidate is { } shown)
            PaintCandidate(snapshot, shown, retainWidth, keepLineBreaks: true);
        else
            SetText([(ParagraphPreviewPolicy.RephraseLines(body), dimBrush)], false, false,
                keepLineBreaks: true);

        // Present sets lastPlacement, which the block below reads, so this call has to come first.
        Present(snapshot, candidate?.Correction is true,
            candidate is null ? () => 0d : GhostStartX,
            CorrectionPresentationPolicy.RetainsRephraseTopLeft(rephraseDialogOpen, retainedRephraseFrame is not null),
            rephrase: true,
            retainWidth: retainWidth,
            retainSize: expandedLoading);
        // The first real result opens the dialog. Its frame and controls height are stored for
        // later size and position retention, and EndRephraseUi clears them.
        if (!loading)
        {
            rephraseDialogOpen = true;
            retainedRephraseFrame = lastPlacement;
            retainedControlsHeight = RephraseControls.DesiredSize.Height;
        }
    }

    /// <summary>
    /// Three layouts: with no alternate and a typed-along candidate, the candidate is painted as
    /// runs; with no alternate otherwise, the primary is one strong run; with an alternate, two
    /// tagged variant rows each get their own shortcut badge. Fast repainting is allowed only when
    /// a typed-along candidate exists and a cached anchor is set.
    /// </summary>
    internal void ShowProactive(TextSnapshot snapshot, string primary, string primaryTag, string alternate,
        string alternateTag, string typed = "", string? ghost = null, bool fast = false)
    {
        CandidateText? typedAlong = ghost is null ? null : ParagraphPreviewPolicy.TypedAlongReply(primary, HostLines(typed), ghost);
        if (typedAlong is null) fast = false;
        if (fast && cachedAnchor is null) return;
        var presentation = fast && cachedAnchor is { } anchor
            ? snapshot with { CaretBounds = anchor.Caret, FieldBounds = anchor.Field }
            : snapshot;
        acceptAction = AssistShortcutAction.AcceptProactive;
        // Stores the caller's snapshot, not the fast-adjusted one, so a later
        // ShortcutConfiguration repaint places from real bounds.
        lastProactive = (snapshot, primary, primaryTag, alternate, alternateTag, typed, ghost);
        BeginPaint();
        EndRephraseUi();
        ApplyAppearance(presentation);
        interactive = false;
        SetInteractionStyle(true);
        SetChromeVisible(true);
        var stage = Stopwatch.GetTimestamp();
        if (alternate.Length == 0 && typedAlong is { } direct)
            PaintCandidate(presentation, direct, false);
        else if (alternate.Length == 0)
            SetText([(primary, strongBrush)], true, false);
        else
        {
            ShowVariantRows(true);
            primaryVariantBadge ??= new(8);
            primaryVariantBadge.Badge.Label = PrimaryBadgeLabel();
            SetVariantRow(PrimaryTagPill, PrimaryTagText, PrimaryVariant, primaryTag,
                typedAlong?.Ghost ?? primary, primaryVariantBadge, null,
                topGap: 0, committed: typedAlong?.Committed ?? "");
            // The alternate row gets a second badge only when its shortcut is enabled and needs
            // two presses.
            var alternateShortcut = shortcuts[AssistShortcutAction.AcceptAlternate];
            alternateVariantBadge ??= new(8);
            alternateVariantSecondBadge ??= new(DoubleBadgeGap);
            alternateVariantBadge.Badge.Label = alternateShortcut.BadgeLabel;
            alternateVariantSecondBadge.Badge.Label = alternateShortcut.BadgeLabel;
            SetVariantRow(AlternateTagPill, AlternateTagText, AlternateVariant, alternateTag, alternate,
                alternateVariantBadge,
                alternateShortcut.Enabled && alternateShortcut.Presses == 2 ? alternateVariantSecondBadge : null,
                topGap: 6);
        }
        paintRunsMs = PaintMs(stage);
        // Ghost start for anchoring: the laid-out ghost edge for a single typed-along reply; the
        // width of the collapsed committed text for variant rows; otherwise zero.
        Func<double> start = typedAlong is { } typedAlongCandidate
            ? alternate.Length == 0 ? GhostStartX : () => MeasureText(Collapse(typedAlongCandidate.Committed))
            : () => 0;
        Present(presentation, false, start, false, fast: fast);
        if (!fast) EndPaint(alternate.Length == 0 ? "proactive" : "proactive_variants");
    }

    /// <summary>
    /// The variant rows and the scrolling suggestion are never shown together.
    /// </summary>
    private void ShowVariantRows(bool visible)
    {
        VariantRows.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        SuggestionScroll.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Fills one variant row. The tag pill holds the tag text, and the body holds dim committed
    /// text, strong suggestion text and one or two badges. The pill is hidden and not measured when
    /// the tag is empty. A pill with height h gets corner radius h/2 and is pushed down to centre
    /// on the body line, e.g. line height 18 and pill 15 add 1.5 to the top gap.
    /// </summary>
    private void SetVariantRow(
        Border pill, TextBlock tag, TextBlock body, string tagText, string text,
        InlineBadge first, InlineBadge? second, double topGap, string committed = "")
    {
        ColorEmoji.Clear(tag);
        ColorEmoji.Add(tag, tagText, null, pixelsPerDip: paintScale);
        pill.Visibility = tagText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        body.Margin = new(5, topGap, 0, 0);
        ColorEmoji.Clear(body);
        if (committed.Length > 0)
            ColorEmoji.Add(body, Collapse(committed), dimBrush, paintScale);
        ColorEmoji.Add(body, Collapse(text), strongBrush, paintScale);
        body.Inlines.Add(Themed(first).Container);
        if (second is not null) body.Inlines.Add(Themed(second).Container);
        if (tagText.Length == 0) return;
        // Measuring with infinite space gives the pill's natural height before layout has run.
        pill.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        var height = pill.DesiredSize.Height;
        pill.CornerRadius = new(height / 2);
        pill.Margin = new(0, topGap + Math.Max(0, (body.LineHeight - height) / 2), 0, 0);
    }

    /// <summary>
    /// The same InlineBadge instances are reused across paints, so theme, loading and label
    /// visibility are reset each time.
    /// </summary>
    private InlineBadge Themed(InlineBadge inline)
    {
        inline.Badge.IsDark = isDark;
        inline.Badge.IsLoading = false;
        inline.Badge.HideLabel = false;
        return inline;
    }

    /// <summary>
    /// Pairs a badge with the inline container that places it in a TextBlock, centred on the
    /// baseline; the leading gap becomes the badge's left margin.
    /// </summary>
    private sealed class InlineBadge
    {
        internal InlineBadge(double leadingGap)
        {
            Badge = new TabEyeBadge { Margin = new(leadingGap, 0, 0, -1) };
            Container = new(Badge) { BaselineAlignment = BaselineAlignment.Center };
        }
        internal TabEyeBadge Badge { get; }
        internal InlineUIContainer Container { get; }
    }

    /// <summary>
    /// Only works while visible. It marks the overlay as keyboard owner, which enables the local
    /// key handlers, and makes the whole popup interactive. It drops no-activate so the window can
    /// come to the foreground, then focuses the custom text box.
    /// </summary>
    internal void FocusCustomInstructions()
    {
        if (!IsVisible) return;
        OwnsKeyboard = true;
        localTaps.Cancel();
        interactive = true;
        SetInteractionStyle(false);
        TakeForeground();
        Activate();
        CustomInstructions.Focus();
        Keyboard.Focus(CustomInstructions);
    }
    private void TakeForeground()
    {
        // Skipped until the native handle exists.
        if (handle == 0) return;
        WindowForeground.Take(new(handle));
    }
    /// <summary>
    /// Gives up keyboard ownership, restores no-activate and returns the foreground to the host
    /// window when a nonzero handle is given.
    /// </summary>
    internal void ReleaseKeyboard(long hostWindow)
    {
        OwnsKeyboard = false;
        localTaps.Cancel();
        SetInteractionStyle(true);
        if (hostWindow != 0) global::Windows.Win32.PInvoke.SetForegroundWindow(new((nint)hostWindow));
    }

    /// <summary>
    /// Shows a fixed-size pill with the message and no close chrome, sized like the loading pill.
    /// SetText gets true for both showBadge and loading here, so the badge appears with IsLoading
    /// set and its label hidden. This path has no BeginPaint or EndPaint and is not benchmarked.
    /// </summary>
    internal void ShowNoResult(TextSnapshot snapshot, string message = NothingToCorrect)
    {
        EndRephraseUi();
        ApplyAppearance(snapshot);
        interactive = false;
        SetInteractionStyle(true);
        SetChromeVisible(false);
        SetText([(message, dimBrush)], true, true);
        Suggestion.TextWrapping = TextWrapping.NoWrap;
        var noResultSize = LoadingPillSize(message);
        Present(snapshot, leftPinned: false, () => 0, false, fixedLogicalWidth: noResultSize.Width, fixedLogicalHeight: noResultSize.Height);
    }
    internal void Dismiss()
    {
        EndRephraseUi();
        if (IsVisible) Hide();
    }

    /// <summary>
    /// After this, fast paints return without drawing until a full paint caches the anchor again.
    /// </summary>
    internal void ClearCachedPositions() => cachedAnchor = null;

    /// <summary>
    /// Drops every rephrase and local-shortcut state and empties the custom instructions. The popup
    /// becomes click-through and non-activating again.
    /// </summary>
    private void EndRephraseUi()
    {
        CancelLocalShortcut();
        CancelLocalTap();
        localTaps.Cancel();
        interactive = false;
        OwnsKeyboard = false;
        rephraseDialogOpen = false;
        retainedRephraseFrame = null;
        RephraseControls.Visibility = Visibility.Collapsed;
        ShowVariantRows(false);
        CustomPanel.Visibility = Visibility.Collapsed;
        CustomInstructions.Clear();
        SetInteractionStyle(true);
    }

    /// <summary>
    /// With chrome the text has no right margin because the close separator follows it. The
    /// separator's vertical margin is 1 in full-height rephrase layouts and 7 otherwise.
    /// </summary>
    private void SetChromeVisible(bool visible, bool fullHeight = false)
    {
        var vertical = fullHeight ? 1 : 7;
        Suggestion.Margin = visible ? new(TextInset, 1, 0, 1) : new(TextInset, 1, TextInset, 1);
        CloseSeparator.Margin = new(9, vertical, 3, vertical);
        CloseSeparator.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        CloseButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Returns one inline list per non-empty run, in input order, so callers can index them against
    /// their own filtered runs. Text keeps line feeds only when asked; otherwise line breaks
    /// collapse to spaces. The badge is added last and reflects acceptAction and the loading flag.
    /// </summary>
    private IReadOnlyList<List<Inline>> SetText(
        IReadOnlyList<(string Text, Brush Brush)> runs, bool showBadge, bool loading, bool keepLineBreaks = false)
    {
        ResetTextLayout();
        ColorEmoji.Clear(Suggestion);
        ghostInline = null;
        committedEndInline = null;
        var inlines = new List<List<Inline>>(runs.Count);
        foreach (var (text, brush) in runs)
        {
            // Empty runs add nothing, which is why SetRuns filters them out before indexing.
            if (text.Length == 0) continue;
            inlines.Add(ColorEmoji.Add(
                Suggestion, keepLineBreaks ? ParagraphPreviewPolicy.LineFeeds(text) : Collapse(text),
                brush, pixelsPerDip: paintScale));
        }
        if (!showBadge) return inlines;
        badge ??= new() { Margin = new(TextInset, 0, 0, -1) };
        badgeContainer ??= new(badge) { BaselineAlignment = BaselineAlignment.Center };
        badge.IsDark = isDark;
        badge.IsLoading = loading;
        badge.HideLabel = loading;
        badge.Label = PrimaryBadgeLabel();
        Suggestion.Inlines.Add(badgeContainer);
        return inlines;
    }

    /// <summary>
    /// Colours runs by kind: fixes green, ghost text strong, everything else dim. After filtering
    /// empty runs, visible[i] matches inlines[i]. ghostInline takes the first inline of the first
    /// ghost run, while committedEndInline ends at the last non-ghost run in order, even one that
    /// comes after a ghost run.
    /// </summary>
    private void SetRuns(
        IReadOnlyList<PreviewRun> runs, bool showBadge, bool keepLineBreaks = false)
    {
        var visible = runs.Where(run => run.Text.Length > 0).ToArray();
        var inlines = SetText([.. visible.Select(run => (run.Text, run.Kind switch
        {
            PreviewRunKind.Fix => greenBrush,
            PreviewRunKind.Ghost => strongBrush,
            _ => dimBrush,
        }))], showBadge, false, keepLineBreaks);
        for (var i = 0; i < inlines.Count; i++)
        {
            if (visible[i].Kind == PreviewRunKind.Ghost)
                ghostInline ??= inlines[i][0];
            else
                committedEndInline = inlines[i][^1];
        }
    }

    /// <summary>
    /// Shows the unchanged body in dim text followed by a 14×14 icon: a dim filled circle with a
    /// stroked path drawn in the surface background colour, so the stroke appears cut out of the
    /// circle.
    /// </summary>
    private void SetUnchangedText(string text)
    {
        ResetTextLayout();
        ColorEmoji.Clear(Suggestion);
        ColorEmoji.Add(Suggestion, ParagraphPreviewPolicy.LineFeeds(text), dimBrush, pixelsPerDip: paintScale);
        var slash = new global::System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M 4.25,7.15 L 6.25,8.95 L 9.85,5.05"),
            Stroke = Surface.Background, StrokeThickness = 1.15,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        };
        var icon = new Grid { Width = 14, Height = 14, Margin = new(6, 0, 0, -1), ToolTip = "Nothing to rephrase" };
        icon.Children.Add(new global::System.Windows.Shapes.Ellipse
        {
            Width = 12, Height = 12, Fill = dimBrush,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        });
        icon.Children.Add(slash);
        Suggestion.Inlines.Add(new InlineUIContainer(icon) { BaselineAlignment = BaselineAlignment.Center });
    }

    /// <summary>
    /// Undoes the NoWrap set by the loading and no-result pills before new text is laid out.
    /// </summary>
    private void ResetTextLayout()
    {
        Suggestion.MinWidth = 0;
        Suggestion.TextWrapping = TextWrapping.Wrap;
    }

    /// <summary>
    /// Width is text plus badge plus the text margins and surface border; height is one line plus
    /// the vertical margins and border. Both are rounded up. The badge must already exist, because
    /// it is dereferenced without a check.
    /// </summary>
    private (double Width, double Height) LoadingPillSize(string text)
    {
        badge!.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        var width = MeasureText(text) + badge.DesiredSize.Width + Suggestion.Margin.Left
            + Suggestion.Margin.Right + Surface.BorderThickness.Left + Surface.BorderThickness.Right;
        var height = Suggestion.LineHeight + Suggestion.Margin.Top + Suggestion.Margin.Bottom
            + Surface.BorderThickness.Top + Surface.BorderThickness.Bottom;
        return (Math.Ceiling(width), Math.Ceiling(height));
    }

    /// <summary>
    /// Uses the Suggestion typeface and size at the window's current DPI. Trailing spaces are
    /// included, so a committed prefix ending in a space measures up to where the next character
    /// starts. Empty text gives 0 without building a FormattedText.
    /// </summary>
    private double MeasureText(string text)
    {
        if (text.Length == 0) return 0;
        var formatted = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(Suggestion.FontFamily, Suggestion.FontStyle, Suggestion.FontWeight, Suggestion.FontStretch),
            Suggestion.FontSize, strongBrush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        return formatted.WidthIncludingTrailingWhitespace;
    }

    /// <summary>
    /// X position, relative to the text block, where the ghost text starts. The left edge of the
    /// ghost inline is used first, then the right edge of the last committed inline. If neither has
    /// layout, it measures the text of every inline before the ghost, or all inlines when there is
    /// no ghost.
    /// </summary>
    internal double GhostStartX()
    {
        var edge = ghostInline is not null
            ? Edge(ghostInline, trailing: false)
            : committedEndInline is null ? null : Edge(committedEndInline, trailing: true);
        if (edge is { } start) return start;
        var committed = string.Concat(Suggestion.Inlines.TakeWhile(inline => inline != ghostInline).Select(ColorEmoji.TextOf));
        DebugLog.Popup(() => $"ghost start: no layout, measured committedChars={committed.Length}");
        return MeasureText(committed);
    }

    /// <summary>
    /// Emoji inlines report their own edge. Other inlines use the rectangle of their first
    /// character (reading forward) or last character (reading backward), and an empty rectangle
    /// means not laid out, which gives null.
    /// </summary>
    private double? Edge(Inline inline, bool trailing)
    {
        if (inline is ColorEmojiInline emoji) return emoji.Edge(Suggestion, trailing);
        var rect = trailing
            ? inline.ContentEnd.GetCharacterRect(LogicalDirection.Backward)
            : inline.ContentStart.GetCharacterRect(LogicalDirection.Forward);
        return rect.IsEmpty ? null : rect.X;
    }

    /// <summary>
    /// Subtracts 42 for the close column when it is visible, plus the text margins, with a floor of
    /// 120. For example, 400 available with close visible and margins 8 and 0 gives 350.
    /// </summary>
    private double TextWidthLimit(TextSnapshot snapshot, bool retainWidth)
    {
        var available = AvailableWidth(snapshot, retainWidth);
        return Math.Max(MinimumTextWidth,
            available.Width - (CloseButton.Visibility == Visibility.Visible ? 42 : 0)
            - Suggestion.Margin.Left - Suggestion.Margin.Right);
    }

    /// <summary>
    /// Works in logical pixels on the monitor under the caret. A retained rephrase width wins when
    /// requested and positive. Otherwise the field width, raised to at least 140, is capped by the
    /// working area minus 12 px. For example, at scale 1.5 on a 1920 px area, a 300 px field gives
    /// min(1272, 200) = 200 and a 150 px field gives 140.
    /// </summary>
    private (double Width, double? FixedWidth, double ScreenWidth, double FieldWidth) AvailableWidth(
        TextSnapshot snapshot, bool retainWidth)
    {
        var caret = snapshot.RephrasePlacementBounds ?? snapshot.CaretBounds;
        var area = Screen.FromPoint(new(
            (int)Math.Round(caret.X), (int)Math.Round(caret.Y))).WorkingArea;
        var scale = DpiScale(snapshot);
        var fixedWidth = retainWidth && retainedRephraseFrame is { Width: > 0 } retainedFrame
            ? retainedFrame.Width / scale
            : (double?)null;
        var screenWidth = (area.Width - 12) / scale;
        var fieldWidth = snapshot.FieldBounds is { Width: > 0 } field
            ? field.Width / scale
            : area.Width / scale;
        var result = fixedWidth
            ?? Math.Min(screenWidth, Math.Max(140, fieldWidth));
        return (result, fixedWidth, screenWidth, fieldWidth);
    }

    /// <summary>
    /// Left edge of the horizontal band the text lines up against: the field's left when its frame
    /// is known, else the left of the caret monitor's working area.
    /// </summary>
    private static double BandLeft(TextSnapshot snapshot)
    {
        var field = snapshot.FieldBounds;
        if (FieldFrameKnown(field))
            return field.X;
        var anchor = snapshot.RephrasePlacementBounds ?? snapshot.CaretBounds;
        return Screen.FromPoint(new((int)Math.Round(anchor.X), (int)Math.Round(anchor.Y))).WorkingArea.Left;
    }

    private static bool FieldFrameKnown(ScreenRect field) =>
        field.Width > 0 && field.X < field.Right;

    /// <summary>
    /// Null when the snapshot has no window handle or GetWindowRect fails; otherwise the window's
    /// edges converted to position and size.
    /// </summary>
    private static ScreenRect? HostWindowBounds(TextSnapshot snapshot)
    {
        if (snapshot.Field.WindowHandle == 0 ||
            !global::Windows.Win32.PInvoke.GetWindowRect(new((nint)snapshot.Field.WindowHandle), out var rectangle))
            return null;
        return new(rectangle.left, rectangle.top, rectangle.right - rectangle.left,
            rectangle.bottom - rectangle.top);
    }

    /// <summary>
    /// Invalidates measure on every element in the visual tree below the node, so the next Measure
    /// recomputes sizes after MaxWidth and MaxHeight changes.
    /// </summary>
    private static void InvalidateMeasureBelow(DependencyObject node)
    {
        if (node is UIElement element) element.InvalidateMeasure();
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            InvalidateMeasureBelow(VisualTreeHelper.GetChild(node, i));
    }

    /// <summary>
    /// Recomputes paint scale, theme and palette for this snapshot. The appearance time is recorded
    /// in finally, so it is set even if palette resolution throws.
    /// </summary>
    private void ApplyAppearance(TextSnapshot snapshot)
    {
        paintScale = DpiScale(snapshot);
        var stage = Stopwatch.GetTimestamp();
        isDark = HostIsDark(snapshot);
        paintThemeMs = PaintMs(stage);
        stage = Stopwatch.GetTimestamp();
        try
        {
            ApplyPalette();
        }
        finally
        {
            paintAppearanceMs = PaintMs(stage);
        }
    }

    /// <summary>
    /// Resolves the palette from dark mode, high contrast and reduced transparency, then pushes it
    /// into brushes, named resources and every existing badge. The submit brush shares the strong
    /// brush instance. Rephrase buttons also get the palette's stroke thickness for the path
    /// segments in their content.
    /// </summary>
    private void ApplyPalette()
    {
        var highContrast = SystemParameters.HighContrast;
        var palette = CandidatePopupVisualPolicy.Resolve(
            isDark, highContrast, WindowsTheme.ReduceTransparency());
        strongBrush = Brush(palette.Strong);
        dimBrush = Brush(palette.Dimmed);
        greenBrush = Brush(CandidatePopupVisualPolicy.BrandGreen);
        Surface.Background = Brush(palette.Surface);
        Surface.BorderBrush = Brush(palette.Border);
        var separator = Brush(palette.Separator);
        var fineSeparator = Brush(palette.FineSeparator);
        Resources["PopupHoverBrush"] = Brush(palette.Hover);
        Resources["PopupScrollThumbBrush"] = Brush(palette.ScrollThumb);
        Resources["PopupSubmitBrush"] = strongBrush;
        Resources["PopupSubmitGlyphBrush"] = Brush(palette.SubmitGlyph);
        Resources["PopupSubmitDisabledBrush"] = Brush(palette.SubmitDisabled);
        Resources["PopupSubmitHoverBrush"] = Brush(palette.SubmitHover);
        CloseSeparator.Background = separator;
        RephraseTopSeparator.Background = fineSeparator;
        var pill = Brush(CandidatePopupVisualPolicy.VariantTagFill);
        PrimaryTagPill.Background = pill;
        AlternateTagPill.Background = pill;
        PrimaryTagText.Foreground = greenBrush;
        AlternateTagText.Foreground = greenBrush;
        PrimaryVariant.Foreground = strongBrush;
        AlternateVariant.Foreground = strongBrush;
        CloseButton.Foreground = Brush(palette.Close);
        CustomInstructions.Foreground = strongBrush;
        CustomInstructions.CaretBrush = strongBrush;
        CustomPlaceholder.Foreground = dimBrush;
        if (badge is not null) badge.IsDark = isDark;
        foreach (var variant in new[] { primaryVariantBadge, alternateVariantBadge, alternateVariantSecondBadge })
            if (variant is not null) variant.Badge.IsDark = isDark;
        var rephraseAction = Brush(palette.RephraseAction);
        foreach (var button in RephraseActions.Children.OfType<Button>())
        {
            button.Foreground = rephraseAction;
            if (button.Content is Panel { Children: { } segments })
                foreach (var path in segments.OfType<global::System.Windows.Shapes.Path>())
                    path.StrokeThickness = palette.ShiftStrokeThickness;
        }
        foreach (var label in RephraseActions.Children.OfType<TextBlock>())
            label.Foreground = separator;
    }

    /// <summary>
    /// While the popup is visible the current theme is kept, so the host is only sampled while
    /// hidden. A surface read is passed only when HostThemeReading has nothing for the snapshot.
    /// </summary>
    private bool HostIsDark(TextSnapshot snapshot) =>
        IsVisible
            ? isDark
            : appearance.IsDark(snapshot,
                HostThemeReading.For(snapshot) is not null ? null : sourceSurface.Read(snapshot));

    private void ApplyTypography()
    {
        FontFamily = CandidatePopupVisualPolicy.SystemFontFamily;
        Suggestion.FontSize = 13;
        PrimaryVariant.FontSize = 13;
        AlternateVariant.FontSize = 13;
        var tagPadding = new Thickness(5, 1.5, 5, 1.5);
        PrimaryTagPill.Padding = tagPadding;
        AlternateTagPill.Padding = tagPadding;
        PrimaryTagText.FontSize = 11;
        AlternateTagText.FontSize = 11;
        CustomInstructions.FontSize = 12;
        CustomPlaceholder.FontSize = 12;
        foreach (var button in RephraseActions.Children.OfType<Button>())
            button.FontSize = 10.5;
        foreach (var label in RephraseActions.Children.OfType<TextBlock>())
            label.FontSize = 10.5;
    }

    /// <summary>
    /// Times the whole placement into present_ms, in a finally block so the time is recorded even
    /// when PresentCore returns early or throws.
    /// </summary>
    private void Present(
        TextSnapshot snapshot, bool leftPinned, Func<double> ghostStartXLogical, bool retainTopLeft,
        bool rephrase = false, bool retainWidth = false, bool retainSize = false,
        double? fixedLogicalWidth = null, double? fixedLogicalHeight = null, bool fast = false)
    {
        var presentationStarted = Stopwatch.GetTimestamp();
        try
        {
        PresentCore(snapshot, leftPinned, ghostStartXLogical, retainTopLeft, rephrase,
            retainWidth, retainSize, fixedLogicalWidth, fixedLogicalHeight, fast);
        }
        finally
        {
            paintPresentMs = PaintMs(presentationStarted);
        }
    }

    /// <summary>
    /// Places and shows the popup. For rephrase it first tries to fit into the host's native
    /// selection popover slot; when that fails, it re-enters through PresentWithoutPopover with a
    /// canvas presentation. Otherwise the target comes from the delivery slot, the retained
    /// rephrase frame, or the caret and field placement policy. Window size and position are then
    /// applied through WPF and SetWindowPos.
    /// </summary>
    private void PresentCore(
        TextSnapshot snapshot, bool leftPinned, Func<double> ghostStartXLogical, bool retainTopLeft,
        bool rephrase, bool retainWidth, bool retainSize,
        double? fixedLogicalWidth, double? fixedLogicalHeight, bool fast)
    {
        var nativePopover = rephrase ? snapshot.SelectionPopover : null;
        var nativeWindow = nativePopover is null ? null : HostWindowBounds(snapshot);
        // A popover recorded for a window whose bounds no longer match the live window rectangle
        // cannot be placed against, so the popup asks to be dismissed.
        if (nativePopover is not null && nativeWindow != nativePopover.WindowBounds)
        {
            DismissRequested?.Invoke();
            return;
        }
        var caret = snapshot.RephrasePlacementBounds ?? snapshot.CaretBounds;
        var canvasDocument = snapshot.FieldSignals.CanvasTextTarget
            && GoogleDocsContextProvider.IsDocumentPage(snapshot.Application.BrowserPath);
        // On a canvas document page the field becomes the canvas page's horizontal span at the
        // caret's vertical span.
        if (canvasDocument && snapshot.CanvasPageBounds is { IsValid: true } canvasPage)
            snapshot = snapshot with { FieldBounds = new(canvasPage.X, caret.Y, canvasPage.Width, caret.Height) };

        // Logs the skip, then asks RephraseSelection for a canvas presentation without the
        // popover. When there is one, it re-enters PresentCore with top-left and size retention
        // and the fixed height dropped; when there is none, nothing is moved.
        void PresentWithoutPopover()
        {
            DevelopmentDiagnostics.Skipped("renderer.slot", "actual_minimum_does_not_fit");
            var vanish = RephraseSelection.CanvasPresentation(snapshot with { SelectionPopover = null });
            if (vanish is not null)
                PresentCore(vanish, leftPinned, ghostStartXLogical, false, rephrase, retainWidth, false,
                    fixedLogicalWidth, null, fast);
        }

        var field = snapshot.FieldBounds;
        var area = Screen.FromPoint(new(
            (int)Math.Round(caret.X), (int)Math.Round(caret.Y))).WorkingArea;
        var work = new ScreenRect(area.Left, area.Top, area.Width, area.Height);
        var scale = DpiScale(snapshot);
        var (textAvailableWidth, renderWidthLimit, screenWidthLimit, fieldWidthLimit) =
            AvailableWidth(snapshot, retainWidth);
        // Placing with unbounded width and height and a minimum of 1 gives the largest slot the
        // popover offers.
        var nativeSlot = nativePopover is null || nativeWindow is not { } nativeCursor
            ? null
            : NativePopoverPresentation.Place(
                nativePopover.Bounds, nativePopover.FitBand, nativeCursor, work, double.MaxValue,
                double.MaxValue, 1, 8 * scale, 4 * scale, 4 * scale);
        // A popover that offers no slot at all falls back before anything is measured.
        if (nativePopover is not null && nativeSlot is null)
        {
            PresentWithoutPopover();
            return;
        }
        if (nativeSlot is { } native)
        {
            var measuredWidth = native.Width / scale;
            // Inside a slot the text width comes from the slot width, and the render limit is
            // narrowed to it.
            textAvailableWidth = NativePopoverPresentation.MeasureWidth(measuredWidth, fixedLogicalWidth ?? renderWidthLimit);
            if (renderWidthLimit is { } measuredRenderWidth)
                renderWidthLimit = Math.Min(measuredRenderWidth, textAvailableWidth);
        }
        // A fixed render width stretches the content column; otherwise it sizes to content.
        ContentColumn.Width = renderWidthLimit is null ? GridLength.Auto : new(1, GridUnitType.Star);
        var closeColumns = CloseButton.Visibility == Visibility.Visible
            ? 42 : 0;
        // Outside a native slot the text keeps the 120 floor; inside one it may shrink down to 1
        // so it fits the slot.
        Suggestion.MaxWidth = Math.Max(
            nativeSlot is null ? MinimumTextWidth : 1,
            textAvailableWidth - closeColumns - Suggestion.Margin.Left
            - Suggestion.Margin.Right);
        SuggestionScroll.MaxWidth = Suggestion.MaxWidth + Suggestion.Margin.Left + Suggestion.Margin.Right;
        SuggestionScroll.MaxHeight = CorrectionPresentationPolicy.TextViewportHeight(
            double.PositiveInfinity, rephrase) + Suggestion.Margin.Top + Suggestion.Margin.Bottom;
        // Only rephrase text scrolls vertically; other states are capped by TextViewportHeight.
        SuggestionScroll.VerticalScrollBarVisibility = rephrase
            ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
        SuggestionScroll.ScrollToTop();
        RephraseControlsScroll.MaxHeight = double.PositiveInfinity;
        RephraseControlsScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        RephraseControls.MaxWidth = renderWidthLimit is null
            ? Math.Max(nativeSlot is null ? MinimumTextWidth : 1, textAvailableWidth - closeColumns)
            : double.PositiveInfinity;
        RephraseControlsScroll.MaxWidth = RephraseControls.MaxWidth;
        if (VariantRows.Visibility == Visibility.Visible)
        {
            var tagWidth = Math.Max(PrimaryTagPill.DesiredSize.Width, AlternateTagPill.DesiredSize.Width);
            // Row width is what remains after the close column, the inset, the wider tag pill and
            // the 5 px body margin, never below 120.
            var variantWidth = Math.Max(
                MinimumTextWidth,
                textAvailableWidth - closeColumns - TextInset - tagWidth - 5);
            PrimaryVariant.MaxWidth = variantWidth;
            AlternateVariant.MaxWidth = variantWidth;
        }
        var stage = Stopwatch.GetTimestamp();
        // Invalidating the whole tree first makes the new MaxWidth and MaxHeight limits take
        // effect in this synchronous measure.
        InvalidateMeasureBelow(Surface);
        Surface.Measure(new(textAvailableWidth, double.PositiveInfinity));
        Surface.Arrange(new(Surface.DesiredSize));
        double? slotMinimum = null;
        // Smallest height the popup can shrink to inside the slot: the fixed chrome, one text line
        // with margins, and the taller of the action button row and a one-line custom field, plus
        // separator and margins. The total is converted to physical pixels. TryScrollHeights then
        // splits the slot between scrollable text and controls, or the popover is abandoned.
        if (nativeSlot is { } measuredSlot)
        {
            var body = SuggestionScroll.DesiredSize.Height;
            var controls = RephraseControlsScroll.DesiredSize.Height;
            var chrome = Math.Max(0, Surface.DesiredSize.Height - body - controls);
            var fallbackLine = double.IsFinite(Suggestion.LineHeight)
                ? Suggestion.LineHeight
                : Suggestion.FontFamily.LineSpacing * Suggestion.FontSize;
            var minimumBody = Math.Min(
                body, fallbackLine + Suggestion.Margin.Top + Suggestion.Margin.Bottom);
            var rowMinimum = RephraseActions.Children.OfType<Button>()
                .Select(button => button.DesiredSize.Height).DefaultIfEmpty().Max();
            var exposedTextHeight = CustomPanel.Visibility == Visibility.Visible
                ? CustomInstructions.FontFamily.LineSpacing * CustomInstructions.FontSize
                    + CustomInstructions.Padding.Top + CustomInstructions.Padding.Bottom
                : 0;
            var minimumControls = Math.Min(
                controls,
                Math.Max(rowMinimum, exposedTextHeight) + RephraseTopSeparator.DesiredSize.Height
                    + RephraseControls.Margin.Top + RephraseControls.Margin.Bottom);
            slotMinimum = (chrome + minimumBody + minimumControls) * scale;
            DebugLog.Popup(() => $"native selection slot: available={measuredSlot.Height:F1} " +
                $"minimum={slotMinimum:F1} body={body:F1} " +
                $"controls={controls:F1} chrome={chrome:F1}");
            // Slot height is converted to logical pixels here, e.g. a 300 px slot at scale 1.5
            // gives 200.
            if (NativePopoverPresentation.TryScrollHeights(
                    measuredSlot.Height / scale, chrome, body, minimumBody, controls,
                    minimumControls, out var scrollBody, out var scrollControls))
            {
                SuggestionScroll.MaxHeight = scrollBody;
                RephraseControlsScroll.MaxHeight = scrollControls;
                RephraseControlsScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                InvalidateMeasureBelow(Surface);
                Surface.Measure(new(textAvailableWidth, double.PositiveInfinity));
                Surface.Arrange(new(Surface.DesiredSize));
            }
            else
            {
                PresentWithoutPopover();
                return;
            }
        }
        paintMeasureMs = PaintMs(stage);
        // Width is the fixed width capped by the screen, else the render limit, else the desired
        // width capped by the available width, rounded up.
        var logicalWidth = Math.Ceiling(fixedLogicalWidth is { } fixedWidth
            ? Math.Min(screenWidthLimit, fixedWidth)
            : renderWidthLimit ?? Math.Min(textAvailableWidth, Surface.DesiredSize.Width));
        var minimumTextHeight = fixedLogicalHeight ?? Surface.DesiredSize.Height;
        var logicalHeight = Math.Ceiling(minimumTextHeight);
        // Keeps the earlier rephrase height while loading, adjusted for the controls changing
        // height. For example, a 240 px frame at scale 1.5 is 160, and controls shrinking from 40
        // to 30 give 150.
        if (retainSize && retainedRephraseFrame is { } rephraseFrame)
        {
            logicalHeight = Math.Max(logicalHeight,
                rephraseFrame.Height / scale - retainedControlsHeight + RephraseControls.DesiredSize.Height);
        }
        // Never taller than the native slot.
        if (nativeSlot is { } nativeFrame) logicalHeight = Math.Min(logicalHeight, nativeFrame.Height / scale);
        var presentedSize = Stopwatch.GetTimestamp();
        // Radius is half the height but at most 12, so a single-line popup is a capsule and taller
        // ones keep 12.
        Surface.CornerRadius = new(Math.Min(logicalHeight, 24) / 2);
        var wasVisible = IsVisible;
        // A hidden window gets its WPF size before Show; a visible one gets it only after the
        // native move below.
        if (!wasVisible)
        {
            Width = logicalWidth;
            Height = logicalHeight;
        }
        paintSizeMs = PaintMs(presentedSize);
        var presentedWidth = logicalWidth * scale;
        var presentedHeight = logicalHeight * scale;
        ScreenRect? selectionBounds = rephrase ? snapshot.SelectionBounds : null;
        var hostBounds = selectionBounds is not null ? HostWindowBounds(snapshot) : nativeWindow;
        // Final popover placement using the real size, with the slot minimum as the smallest
        // acceptable height.
        var deliveryTarget = nativePopover is not null && hostBounds is { } deliveryCursor
            ? NativePopoverPresentation.Place(
                nativePopover.Bounds, nativePopover.FitBand, deliveryCursor, work,
                presentedWidth, presentedHeight, slotMinimum ?? presentedHeight,
                8 * scale, 4 * scale, 4 * scale)
            : null;
        if (nativePopover is not null && deliveryTarget is null)
        {
            // The early size assignment was skipped for a visible window, so the size is applied
            // here before falling back.
            if (wasVisible)
            {
                Width = logicalWidth;
                Height = logicalHeight;
            }
            PresentWithoutPopover();
            return;
        }
        ScreenRect target;
        if (deliveryTarget is { } placed)
            target = placed;
        else if (retainTopLeft && retainedRephraseFrame is { } frame)
            target = CorrectionPresentationPolicy.ResizeCandidate(
                frame, work, presentedWidth, presentedHeight, 4 * scale,
                selectionBounds, hostBounds,
                4 * scale, 6 * scale);
        else
        {
            var fieldUnknown = !FieldFrameKnown(field);
            var contentOriginX = fieldUnknown ? work.X : field.X;
            // Reported host font size first; otherwise estimated from the caret height, e.g. a 30
            // px caret at scale 1.5 gives 20 × 0.8 = 16 points; otherwise this popup's own font
            // size.
            var hostFontPoints = snapshot.HostFontPointSize > 0
                ? snapshot.HostFontPointSize
                : snapshot.CaretBounds.IsValid
                    ? snapshot.CaretBounds.Height / scale * CaretHeightToFontScale : Suggestion.FontSize;
            // Canvas documents always anchor at the caret. Fast paints anchor at the caret only in
            // that case, and otherwise follow the policy and the application profile.
            var anchorsAtCaret = canvasDocument ||
                (!fast && CorrectionPresentationPolicy.CorrectionAnchorsAtCaret(hostFontPoints, AppContextRegistry.Profile(snapshot).Rendering.CorrectionBarAnchorsAtCaret, fieldUnknown));
            var anchorStage = Stopwatch.GetTimestamp();
            // The ghost start is read lazily, and skipped when the popup is left-pinned and not
            // caret-anchored, since zero is used then.
            var ghostStartX = leftPinned && !anchorsAtCaret ? 0 : ghostStartXLogical();
            paintAnchorMs = PaintMs(anchorStage);
            var leftAnchorX = CorrectionPresentationPolicy.CandidateAnchorOffsetX(
                leftPinned, anchorsAtCaret, caret.X, contentOriginX, TextInset * scale,
                ghostStartX * scale);
            anchorStage = Stopwatch.GetTimestamp();
            var obstruction = CandidateObstructionReader.Read(snapshot, handle, presentedHeight, scale);
            paintObstructionMs = PaintMs(anchorStage);
            target = CorrectionPresentationPolicy.PlaceSourceCandidate(
                caret, field, work, presentedWidth, presentedHeight, leftAnchorX,
                canvasDocument ? snapshot.SourceLeadingCaret?.X : null, TextInset * scale,
                selectionBounds, hostBounds, obstruction, VariantRows.Visibility == Visibility.Visible,
                4 * scale, 6 * scale, 4 * scale);
        }
        // Read by ShowRephrase to retain the rephrase frame.
        lastPlacement = target;
        if (nativePopover is not null && OwnsKeyboard && CustomInstructions.IsKeyboardFocusWithin)
            CustomInstructions.BringIntoView();
        // The cached anchor holds the caret and the possibly canvas-adjusted field, and is
        // refreshed only on full paints.
        if (!fast) cachedAnchor = (caret, field);
        // Reports content as clipped when the desired size exceeds the window by more than half a
        // pixel or the placed rectangle is smaller than requested. Non-rephrase content without a
        // fixed width is reported as starved when its width is under half of a field wider than
        // 200.
        var clippedChild = Surface.DesiredSize.Width > logicalWidth + 0.5 ||
            Surface.DesiredSize.Height > logicalHeight + 0.5 ||
            target.Width < presentedWidth - 0.5 || target.Height < presentedHeight - 0.5;
        var oneShotColumnDerivation = !rephrase && fixedLogicalWidth is null &&
            fieldWidthLimit > 200 && textAvailableWidth < fieldWidthLimit / 2;
        if (clippedChild || oneShotColumnDerivation)
            DevelopmentDiagnostics.Error(
                "renderer.present",
                clippedChild ? "content_clipped" : "content_starved",
                $"desired={Surface.DesiredSize.Width:F0}x{Surface.DesiredSize.Height:F0} " +
                $"window={logicalWidth:F0}x{logicalHeight:F0} " +
                $"placed={target.Width / scale:F0}x{target.Height / scale:F0} " +
                $"available={textAvailableWidth:F0} field={fieldWidthLimit:F0} " +
                $"screen={screenWidthLimit:F0} scale={scale:F2} rephrase={rephrase}");

        var revealed = Stopwatch.GetTimestamp();
        // Clears the layered surface at the target rectangle before the first Show.
        if (!IsVisible && handle != 0)
        {
            LayeredWindowSurface.ClearBeforeShow(handle, (int)Math.Round(target.X), (int)Math.Round(target.Y),
                (int)Math.Round(target.Width), (int)Math.Round(target.Height));
        }
        // Show may create the native window, so the handle is read again right after.
        if (!IsVisible) Show();
        if (handle == 0) handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Inserting after handle −1 (HWND_TOPMOST) keeps the popup above other windows, and
        // SWP_NOACTIVATE leaves focus with the host.
        global::Windows.Win32.PInvoke.SetWindowPos(
            new(handle), new(-1),
            (int)Math.Round(target.X), (int)Math.Round(target.Y),
            (int)Math.Round(target.Width), (int)Math.Round(target.Height),
            global::Windows.Win32.UI.WindowsAndMessaging.SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE
            | global::Windows.Win32.UI.WindowsAndMessaging.SET_WINDOW_POS_FLAGS.SWP_SHOWWINDOW);
        // Changing the WPF size of a visible window can move or resize it in logical units, so the
        // native rectangle is applied again afterwards.
        if (wasVisible)
        {
            Width = logicalWidth;
            Height = logicalHeight;
            global::Windows.Win32.PInvoke.SetWindowPos(
                new(handle), new(-1),
                (int)Math.Round(target.X), (int)Math.Round(target.Y),
                (int)Math.Round(target.Width), (int)Math.Round(target.Height),
                global::Windows.Win32.UI.WindowsAndMessaging.SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE
                | global::Windows.Win32.UI.WindowsAndMessaging.SET_WINDOW_POS_FLAGS.SWP_SHOWWINDOW);
        }
        paintShowMs = PaintMs(revealed);
    }

    /// <summary>
    /// Per-phase timings for one paint, reset by BeginPaint and logged by EndPaint.
    /// </summary>
    private long paintStarted;
    private double paintThemeMs, paintAppearanceMs, paintRunsMs, paintMeasureMs, paintObstructionMs,
        paintShowMs, paintChromeMs, paintAnchorMs, paintSizeMs, paintPresentMs;

    private void BeginPaint()
    {
        paintStarted = Stopwatch.GetTimestamp();
        paintThemeMs = paintAppearanceMs = paintRunsMs = paintMeasureMs = paintObstructionMs = paintShowMs = 0;
        paintChromeMs = paintAnchorMs = paintSizeMs = paintPresentMs = 0;
    }

    private static double PaintMs(long started) =>
        Stopwatch.GetElapsedTime(started).TotalMilliseconds;

    /// <summary>
    /// Copies the fields into locals so the log message uses this paint's values even if it is
    /// built after the next BeginPaint resets them. Nothing is measured when debug logging is off.
    /// </summary>
    private void EndPaint(string kind)
    {
        if (!DebugLog.IsEnabled) return;
        var total = PaintMs(paintStarted);
        var theme = paintThemeMs;
        var look = paintAppearanceMs;
        var runs = paintRunsMs;
        var measure = paintMeasureMs;
        var obstruction = paintObstructionMs;
        var show = paintShowMs;
        var chrome = paintChromeMs;
        var anchor = paintAnchorMs;
        var size = paintSizeMs;
        var present = paintPresentMs;
        DebugLog.Benchmark(() => $"phase=popup_paint kind={kind} theme_ms={FormatMs(theme)} appearance_ms={FormatMs(look)} runs_ms={FormatMs(runs)} " +
            $"measure_ms={FormatMs(measure)} obstruction_ms={FormatMs(obstruction)} show_ms={FormatMs(show)} chrome_ms={FormatMs(chrome)} " +
            $"anchor_ms={FormatMs(anchor)} size_ms={FormatMs(size)} present_ms={FormatMs(present)} total_ms={FormatMs(total)}");
    }

    /// <summary>
    /// Two decimals in invariant culture, e.g. 1.234 gives "1.23" with a dot in every locale.
    /// </summary>
    internal static string FormatMs(double value) => value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Scale is the effective DPI over 96 for the monitor under the caret, e.g. 144 DPI gives 1.5.
    /// If that lookup fails, the host field window's DPI is used where GetDpiForWindow exists, and
    /// 96 otherwise.
    /// </summary>
    private static unsafe double DpiScale(TextSnapshot snapshot)
    {
        var caret = snapshot.RephrasePlacementBounds ?? snapshot.CaretBounds;
        if (OperatingSystem.IsWindowsVersionAtLeast(8, 1))
        {
            var monitor = global::Windows.Win32.PInvoke.MonitorFromPoint(
                new((int)Math.Round(caret.X), (int)Math.Round(caret.Y)),
                global::Windows.Win32.Graphics.Gdi.MONITOR_FROM_FLAGS.MONITOR_DEFAULTTONEAREST);
            if (!monitor.IsNull && global::Windows.Win32.PInvoke.GetDpiForMonitor(
                    monitor, global::Windows.Win32.UI.HiDpi.MONITOR_DPI_TYPE.MDT_EFFECTIVE_DPI, out var x, out _).Succeeded &&
                x > 0)
                return x / 96d;
        }
        var windowDpi = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 14393)
            ? (int)global::Windows.Win32.PInvoke.GetDpiForWindow(new(
                (nint)snapshot.Field.WindowHandle))
            : 96;
        return Math.Max(1, windowDpi) / 96d;
    }
    /// <summary>
    /// Keeps the window layered and never WS_EX_TRANSPARENT, because click-through is handled per
    /// pixel by the hit-test hook instead. Only no-activate is toggled. The request is stored first
    /// so SourceInitialized can apply it when the handle does not exist yet.
    /// </summary>
    private void SetInteractionStyle(bool noActivate)
    {
        pendingNoActivate = noActivate;
        if (handle == 0) return;
        var element = new global::Windows.Win32.Foundation.HWND(handle);
        var style = global::Windows.Win32.PInvoke.GetWindowLong(
            element, global::Windows.Win32.UI.WindowsAndMessaging.WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE);
        style |= WsExLayered;
        style = noActivate ? style | WsExNoActivate : style & ~WsExNoActivate;
        style &= ~WsExTransparent;
        global::Windows.Win32.PInvoke.SetWindowLong(
            element, global::Windows.Win32.UI.WindowsAndMessaging.WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE,
            style);
    }

    private bool HitsAControl(nint lParam)
    {
        // The hit-test lParam packs screen x in the low word and y in the high word as signed
        // 16-bit values, so monitors left of or above the primary give negative coordinates.
        var point = new Point(unchecked((short)(lParam & 0xFFFF)), unchecked((short)((lParam >> 16) & 0xFFFF)));
        foreach (var element in InteractiveControls())
        {
            if (element is null || !element.IsVisible) continue; // hidden Rephrase chrome is click-through
            var origin = element.PointToScreen(new(0, 0));
            var corner = element.PointToScreen(new(element.ActualWidth, element.ActualHeight));
            // The hit area is half-open: the left and top edges belong to the control, the right
            // and bottom edges do not.
            if (point.X >= origin.X && point.X < corner.X && point.Y >= origin.Y && point.Y < corner.Y) return true;
        }
        return false;
    }

    /// <summary>
    /// The close button is always clickable. Everything else is clickable only while interactive,
    /// and the scroll viewers only when they actually have content to scroll.
    /// </summary>
    private IEnumerable<FrameworkElement?> InteractiveControls()
    {
        yield return CloseButton;
        if (!interactive) yield break;
        if (SuggestionScroll.ScrollableHeight > 0) yield return SuggestionScroll;
        if (RephraseControlsScroll.ScrollableHeight > 0) yield return RephraseControlsScroll;
        yield return RephraseControls;
    }

    private void RephraseModeClicked(object sender, RoutedEventArgs e)
    {
        // Buttons carry the mode name as a string Tag; tags that do not parse are ignored.
        if (sender is Button { Tag: string tag } && Enum.TryParse<RephraseMode>(tag, out var mode))
            RephraseModeSelected?.Invoke(mode);
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => DismissRequested?.Invoke();

    private void CustomSubmitClicked(object sender, RoutedEventArgs e) => SubmitCustom();

    private void CustomInstructionsTextChanged(object sender, TextChangedEventArgs e)
    {
        // Does nothing while the XAML is still initialising.
        if (!IsInitialized) return;
        var text = CustomInstructions.Text.Trim();
        CustomPlaceholder.Visibility = text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Submitting needs 1 to 1000 characters after trimming, the same range SubmitCustom
        // enforces.
        CustomSubmit.IsEnabled = text.Length is > 0 and <= 1000;
    }

    private void OverlayKeyDown(object sender, KeyEventArgs e)
    {
        // Only handles keys while the overlay owns the keyboard and the rephrase controls are
        // visible. Every key feeds the tap detector, with mouse-button state reported for tap
        // keys. A key matching the last replayed shortcut passes through once. Local shortcuts run
        // before a plain Enter in the custom field submits.
        if (!OwnsKeyboard || RephraseControls.Visibility != Visibility.Visible) return;
        var key = WpfKeys.VirtualKey(e);
        localTaps.KeyDown(
            key, WpfKeys.ModifiersBesides(key),
            TimeSpan.FromMilliseconds(e.Timestamp),
            ModifierTapDetector.TapKey(key) is not null && WpfKeys.MouseButtonDown());
        if (KeystrokeInterceptor.UnseenByMacTap(key)) return;
        // Any real key press ends a pending single-tap wait.
        CancelLocalTap();
        if (e.Key == Key.ImeProcessed) return;
        var modifiers = WpfKeys.Modifiers();
        var inField = CustomInstructions.IsKeyboardFocusWithin;
        if (localReplay is { } replay && replay.Key == key && replay.Modifiers == modifiers)
        {
            localReplay = null;
        }
        else if (HandleLocalShortcut(key, modifiers, e.IsRepeat, e.Timestamp, inField))
        {
            e.Handled = true;
            return;
        }
        // Only Enter with no modifiers, pressed inside the custom field, submits.
        if (!inField || modifiers != 0 || e.Key != Key.Enter) return;
        e.Handled = true;
        SubmitCustom();
    }

    private void OverlayKeyUp(object sender, KeyEventArgs e)
    {
        if (!OwnsKeyboard || RephraseControls.Visibility != Visibility.Visible) return;
        // A completed modifier tap is treated like a shortcut, and the key up is handled only if
        // the tap is bound.
        if (localTaps.KeyUp(WpfKeys.VirtualKey(e), TimeSpan.FromMilliseconds(e.Timestamp)) is { } tap &&
            HandleLocalTap(tap, e.Timestamp, CustomInstructions.IsKeyboardFocusWithin))
            e.Handled = true;
    }

    /// <summary>
    /// Looks up actions bound to a bare tap of this key. A second tap of the same key within
    /// TabGesture.Window runs the double-tap action at once. A first tap arms a timer, and when it
    /// expires the single-tap action runs if the popup is still visible and active. With no
    /// double-tap binding, the single action runs immediately. Returns false only when nothing is
    /// bound.
    /// </summary>
    private bool HandleLocalTap(int key, int timestamp, bool inField)
    {
        var actions = shortcuts.PopupActions(key, KeyModifiers.None, inField);
        if (actions.Length == 0)
        {
            CancelLocalTap();
            return false;
        }
        // single is the first one-press action and first is the first two-press action among the
        // bindings.
        var single = actions.Cast<AssistShortcutAction?>().FirstOrDefault(
            action => shortcuts[action!.Value].Presses == 1);
        var first = actions.Cast<AssistShortcutAction?>().FirstOrDefault(
            action => shortcuts[action!.Value].Presses == 2);
        if (localHeldTap is { } held && first == held.Action &&
            held.Key == key && timestamp - held.Time < TabGesture.Window.TotalMilliseconds)
        {
            CancelLocalTap();
            PerformLocalShortcut(held.Action);
            return true;
        }
        CancelLocalTap();
        if (first is { } action)
        {
            localHeldTap = (action, key, timestamp);
            localTapTimer = new(
                TabGesture.Window, System.Windows.Threading.DispatcherPriority.Input,
                (_, _) =>
                {
                    var expired = localHeldTap;
                    CancelLocalTap();
                    if (expired is not null && IsVisible && IsActive && single is { } fallback)
                        PerformLocalShortcut(fallback);
                }, Dispatcher);
            localTapTimer.Start();
        }
        else if (single is { } action1)
            PerformLocalShortcut(action1);
        return true;
    }

    private void CancelLocalTap()
    {
        localTapTimer?.Stop();
        localTapTimer = null;
        localHeldTap = null;
    }

    /// <summary>
    /// Same double-press scheme as HandleLocalTap, for key chords. Auto-repeats of a bound key are
    /// swallowed. When the wait expires with no single-press fallback, the original keystroke is
    /// replayed to the host and remembered in localReplay so OverlayKeyDown lets it through once.
    /// </summary>
    private bool HandleLocalShortcut(int key, KeyModifiers modifiers, bool repeat, int timestamp, bool inField)
    {
        var actions = shortcuts.PopupActions(key, modifiers, inField);
        if (actions.Length == 0)
        {
            CancelLocalShortcut();
            return false;
        }
        if (repeat) return true;
        var single = actions.Cast<AssistShortcutAction?>().FirstOrDefault(
            action => shortcuts[action!.Value].Presses == 1);
        var first = actions.Cast<AssistShortcutAction?>().FirstOrDefault(
            action => shortcuts[action!.Value].Presses == 2);
        if (localHeld is { } held && first == held.Action &&
            held.Shortcut.Matches(key, modifiers) &&
            timestamp - held.Time < TabGesture.Window.TotalMilliseconds)
        {
            CancelLocalShortcut();
            PerformLocalShortcut(held.Action);
            return true;
        }
        CancelLocalShortcut();
        if (first is { } action)
        {
            localHeld = (action, shortcuts[action], timestamp);
            localHoldTimer = new(
                TabGesture.Window, System.Windows.Threading.DispatcherPriority.Input,
                (_, _) =>
                {
                    var expired = localHeld;
                    CancelLocalShortcut();
                    if (expired is null || !IsVisible || !IsActive) return;
                    if (single is { } fallback) PerformLocalShortcut(fallback);
                    else
                    {
                        localReplay = (key, modifiers);
                        KeystrokeInterceptor.Replay(expired.Value.Shortcut);
                    }
                }, Dispatcher);
            localHoldTimer.Start();
        }
        else if (single is { } action1)
            PerformLocalShortcut(action1);
        return true;
    }

    /// <summary>
    /// Accepting a rephrase and dismissing raise their events. Any other action runs only if it
    /// maps to a rephrase mode; the rest do nothing here.
    /// </summary>
    private void PerformLocalShortcut(AssistShortcutAction action)
    {
        if (action == AssistShortcutAction.AcceptRephrase)
        {
            AcceptRequested?.Invoke();
            return;
        }
        if (action == AssistShortcutAction.Dismiss)
        {
            DismissRequested?.Invoke();
            return;
        }
        if (AssistShortcutActions.Mode(action) is { } mode)
            RephraseModeSelected?.Invoke(mode);
    }

    private void CancelLocalShortcut()
    {
        localHoldTimer?.Stop();
        localHoldTimer = null;
        localHeld = null;
    }

    /// <summary>
    /// Label of the shortcut for the current accept action, with " ×2" added when it is enabled and
    /// needs two presses.
    /// </summary>
    private string PrimaryBadgeLabel()
    {
        var shortcut = shortcuts[acceptAction];
        return shortcut.BadgeLabel + (shortcut.Enabled && shortcut.Presses == 2 ? " ×2" : "");
    }

    /// <summary>
    /// Updates only buttons whose Tag parses as a mode and whose content is a three-child
    /// StackPanel with a Path and then a TextBlock. Shift shortcuts show the modifier glyph and the
    /// bare key label, plus " ×2" when needed. Others show the full Display with a 4 px left
    /// margin, and disabled shortcuts hide the key. Accessibility name and tooltip are refreshed as
    /// well.
    /// </summary>
    private void UpdateShortcutLabels()
    {
        foreach (var button in RephraseActions.Children.OfType<Button>())
        {
            if (button.Tag is not string tag || !Enum.TryParse<RephraseMode>(tag, out var mode)
                || button.Content is not StackPanel { Children.Count: 3 } segmented
                || segmented.Children[1] is not global::System.Windows.Shapes.Path modifier
                || segmented.Children[2] is not TextBlock key) continue;
            var shortcut = shortcuts[AssistShortcutActions.Action(mode)];
            var modified = shortcut.Enabled && shortcut.Modifiers == KeyModifiers.Shift;
            modifier.Visibility = modified ? Visibility.Visible : Visibility.Collapsed;
            key.Visibility = shortcut.Enabled ? Visibility.Visible : Visibility.Collapsed;
            key.Text = modified
                ? shortcut.KeyLabel + (shortcut.Presses == 2 ? " ×2" : "")
                : shortcut.Display;
            key.Margin = modified ? new(0) : new(4, 0, 0, 0);
            global::System.Windows.Automation.AutomationProperties.SetName(button, $"{mode}, {shortcut.Display}");
            button.ToolTip = $"{mode} · {shortcut.Display}";
        }
        var apply = shortcuts[AssistShortcutAction.AcceptRephrase];
        CustomInstructions.ToolTip = "Up to 1,000 characters. Press Enter to rewrite. Apply: " + apply.Display +
            (apply.EditsText ? ", outside this field." : ".");
    }

    private void SubmitCustom()
    {
        // Empty or over-1000-character instructions are silently ignored.
        var text = CustomInstructions.Text.Trim();
        if (text.Length is <= 0 or > 1000) return;
        CustomRephraseSubmitted?.Invoke(text);
    }

    /// <summary>
    /// Each carriage return and each line feed becomes a space, so CRLF turns into two spaces.
    /// </summary>
    private static string Collapse(string text) =>
        text.Replace('\r', ' ').Replace('\n', ' ');

    private static SolidColorBrush Brush(byte alpha, byte red, byte green, byte blue)
    {
        return Brush(Color.FromArgb(alpha, red, green, blue));
    }

    private static SolidColorBrush Brush(Color color)
    {
        // Frozen, so the brush is immutable and can be shared between elements.
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
    /// <summary>
    /// Arguments of the last ShowProactive, kept so a shortcut change can repaint the variant rows.
    /// </summary>
    private (TextSnapshot Snapshot, string Primary, string PrimaryTag, string Alternate, string AlternateTag, string Typed, string? Ghost)? lastProactive;
    /// <summary>
    /// Target rectangle of the last Present, read by ShowRephrase.
    /// </summary>
    private ScreenRect? lastPlacement;

    private nint WindowMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // Hits over live controls count as client area; anything else returns transparent, so
        // clicks fall through to the window underneath.
        if (message == WmNcHitTest)
        {
            handled = true;
            return HitsAControl(lParam) ? HtClient : HtTransparent;
        }
        // Mouse activation is always refused, so clicking the popup never steals focus; other
        // messages are left to WPF.
        if (message != WmMouseActivate) return 0;
        handled = true;
        return MaNoActivate;
    }
}
