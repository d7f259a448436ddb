/*
 * Turns captures from an IAccessibilitySource into AccessibilityObservation records. Each read
 * asks the source for a capture and builds a TextSnapshot from the provider's text and ranges.
 * Host-specific repairs picked from AppContextRegistry profiles then run in a fixed order: list
 * labels, plain text, inline emoji, block newlines, inline suggestions and placeholders. Each
 * repair works on the previous one's output. The result is checked for secure fields, given a
 * composition state and turned into a WritingContext, with a result category naming the outcome.
 * Canvas targets take a shorter path, and the other members forward focus, selection and
 * formatting queries to the same source.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using QuareLia.Windows.Context;
using QuareLia.Windows.Controller;
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.Accessibility;

/// <summary>
/// Disposing the reader disposes the source handed to the constructor.
/// </summary>
internal sealed class AccessibilityReader : IDisposable
{
    /// <summary>
    /// The Unicode object replacement character, handed to BlockNewlineRepair.BlockTexts when it
    /// gathers the field's block texts.
    /// </summary>
    private const string ObjectReplacement = "\uFFFC";
    private readonly IAccessibilitySource source;
    /// <summary>
    /// Called only when the capture reports CompositionState.Unknown, with the repaired snapshot
    /// and the capture's native field handle.
    /// </summary>
    private readonly Func<TextSnapshot, nint, CompositionState> composition;
    /// <summary>
    /// Passed to the source by Capture and CaptureField, but not by CaptureWindow.
    /// </summary>
    private readonly Func<AppIdentity, AccessibilityFieldSignals, bool> shouldRead;
    /// <summary>
    /// Decides both what the source reads and whether Observe attaches window context (document
    /// tail, window screen, context text).
    /// </summary>
    private readonly Func<AppIdentity, bool> readsWindowContext;
    /// <summary>
    /// When absent, WritingContext receives no window screen.
    /// </summary>
    private readonly Func<TextSnapshot, IWindowScreen?>? windowScreen;
    internal AccessibilityReader(
        IAccessibilitySource source,
        Func<TextSnapshot, nint, CompositionState> composition,
        Func<AppIdentity, AccessibilityFieldSignals, bool>? shouldRead = null,
        Func<AppIdentity, bool>? readsWindowContext = null,
        Func<TextSnapshot, IWindowScreen?>? windowScreen = null)
    {
        this.source = source;
        this.composition = composition;
        // Omitted predicates default to reading every app and always including window context.
        this.shouldRead = shouldRead ?? ((_, _) => true);
        this.readsWindowContext = readsWindowContext ?? (_ => true);
        this.windowScreen = windowScreen;
    }

    internal void KeepWatching(FieldIdentity field)
    {
        source.KeepWatching(field);
    }

    /// <summary>
    /// Captures the window without field text. The snapshot starts with empty text and zero
    /// selection and caret, composition is fixed at Inactive, and even a "Supported" result carries
    /// native handle 0.
    /// </summary>
    internal AccessibilityObservation ReadWindow()
    {
        AccessibilitySourceRead read = source.CaptureWindow(readsWindowContext);
        AccessibilityCapture? capture = read.Capture;
        // With nothing captured, the source's own category is passed through unchanged.
        if (capture is null) return new AccessibilityObservation(read.Category, null, null, null, 0, CompositionState.Unknown);
        ProviderCapture p = capture.Provider;
        var snapshot = new TextSnapshot(capture.Field, capture.Application.Name, "", 0, 0, 0, p.FieldBounds, p.CaretBounds)
        {
            Application = capture.Application,
            FieldSignals = AppContextRegistry.WithFieldRoute(capture.Application, capture.Signals, capture.Tree),
            PixelsPerPoint = p.PixelsPerPoint
        };
        // Unlike Observe, the window screen is requested here whenever the callback exists,
        // regardless of readsWindowContext.
        WritingContext? context = AppContextRegistry.WritingContext(snapshot, CompositionState.Inactive, capture.Tree, windowScreen?.Invoke(snapshot));
        return context is null
            ? new AccessibilityObservation("UnsupportedContext", snapshot, p, null, 0, CompositionState.Inactive, capture.Tree)
            : new AccessibilityObservation("Supported", snapshot, p, context, 0, CompositionState.Inactive, capture.Tree);
    }

    internal AccessibilityObservation Read()
    {
        // Builds a full writing context, and its benchmark line is labelled context_read.
        return Read(fieldOnly: false);
    }

    internal AccessibilityObservation ReadForWrite()
    {
        // Builds the writing context in field-only mode with no window screen, and its benchmark
        // line is labelled apply_read.
        return Read(fieldOnly: true);
    }

    // Each read keeps its phase timing in LastReadBenchmark; the formatting runs only when the
    // caller logs it.
    private AccessibilityObservation Read(bool fieldOnly)
    {
        // capture_ms covers the source's capture. provider_ms covers Observe plus the LeftField
        // merge.
        long started = Stopwatch.GetTimestamp();
        AccessibilitySourceRead read = source.Capture(shouldRead, readsWindowContext);
        long captured = Stopwatch.GetTimestamp();
        AccessibilityObservation observation = Observe(read, fieldOnly: fieldOnly);
        FieldLeft? left = read.LeftField;
        // LeftField is carried over even when the capture itself is null.
        if (left is not null) observation = observation with { LeftField = left };
        long ended = Stopwatch.GetTimestamp();
        string category = read.Category;
        string? parts = source.LastReadParts;
        string phase = fieldOnly ? "apply_read" : "context_read";
        // The lambda captures timestamps and strings only. The format string and ElapsedMilliseconds calls run
        // only when LastReadBenchmark is invoked, and each Read replaces the previous closure.
        lastReadBenchmark = () => $"phase={phase} total_ms={ElapsedMilliseconds(started, ended)} capture_ms={ElapsedMilliseconds(started, captured)} provider_ms={ElapsedMilliseconds(captured, ended)} {parts ?? "parts=-"} result={category}";
        return observation;
    }

    /// <summary>
    /// Stays null until the first Read. ReadWindow, ReadWithWindowContext, ReadField and
    /// ObserveCaptured do not update it, so it can describe an earlier read.
    /// </summary>
    private Func<string>? lastReadBenchmark;
    internal Func<string>? LastReadBenchmark => lastReadBenchmark;
    internal AccessibilityObservation ReadWithWindowContext()
    {
        // Forces window context on for both the source and Observe, overriding readsWindowContext.
        // It merges no LeftField and records no benchmark.
        return Observe(source.Capture(shouldRead, _ => true), windowContext: true);
    }

    internal AccessibilityObservation ObserveCaptured(AccessibilitySourceRead read)
    {
        // Matches Read(fieldOnly: false) for a read captured elsewhere, without timing.
        AccessibilityObservation observation = Observe(read);
        FieldLeft? left = read.LeftField;
        return left is null ? observation : observation with { LeftField = left };
    }

    // Invalidation failures encountered while the user moves between apps, or between controls
    // inside a field, while focus is being read:
    // - COM/UIAutomation RPC failures (COMException)
    // - automation calls made after a host invalidated the underlying element (InvalidOperationException)
    // - UIA providers returning a value outside the expected enum range (ArgumentException); the
    //   Windows.Win32.UI.Accessibility namespace filter keeps other ArgumentExceptions from being swallowed.
    // Everything else is a real bug and must propagate.
    private const string UiaNamespace = "Windows.Win32.UI.Accessibility";

    internal static bool IsInvalidatedRead(Exception exception)
    {
        // The exact-type comparison excludes ArgumentException subclasses such as
        // ArgumentNullException. A null TargetSite makes the namespace test false.
        return exception is COMException or InvalidOperationException || (exception.GetType() == typeof(ArgumentException) &&
            exception.TargetSite?.DeclaringType?.Namespace == UiaNamespace);
    }

    internal AccessibilityObservation ReadField(TextSnapshot field)
    {
        // Re-captures a known field by identity and native handle; no LeftField is merged.
        return Observe(source.CaptureField(field.Field, field.NativeFieldHandle, shouldRead, readsWindowContext));
    }

    private AccessibilityObservation Observe(AccessibilitySourceRead read, bool windowContext = false, bool fieldOnly = false)
    {
        AccessibilityCapture? capture = read.Capture;
        if (capture is null) return new AccessibilityObservation(read.Category, null, null, null, 0, CompositionState.Unknown);
        // Canvas targets bypass every repair below and always get an empty context string.
        if (capture.Signals.CanvasTextTarget) return ObserveCanvasTarget(capture);
        bool includeContext = windowContext || readsWindowContext(capture.Application);
        ProviderCapture provider = capture.Provider;
        // When the provider reports list labels, the text and ranges come from WithoutListLabels.
        // A null snapshot in either branch means the ranges did not fit the text.
        var word = provider.TextLabels is { } labels ? new WordDocumentText(provider.Text, labels.Labels, labels.StartsAtParagraph) : null;
        TextSnapshot? snapshot = word is null
            ? TextSnapshot.FromProviderRanges(capture.Field, capture.Application.Name, provider.Text, provider.SelectionPrefix,
                provider.SelectedText, provider.CaretPrefix, provider.FieldBounds, provider.CaretBounds, provider.DocumentOffset)
            : WithoutListLabels(capture, word);
        if (snapshot is null) return new AccessibilityObservation("InconsistentProviderRanges", null, provider, null, 0, CompositionState.Unknown);
        // DocumentTail is filled only when context is included and the window text takes the
        // document branch.
        snapshot = snapshot with
        {
            Application = capture.Application,
            FieldSignals = AppContextRegistry.WithFieldRoute(capture.Application, capture.Signals, capture.Tree),
            HostFontPointSize = provider.HostFontPointSize,
            PixelsPerPoint = provider.PixelsPerPoint,
            DocumentTail = includeContext && DocumentBranch(capture) ? DocumentTail(provider) : null,
            NativeFieldHandle = capture.NativeFieldHandle,
            WordText = word,
            TextColors = provider.TextColors,
            SelectionEndCaret = provider.SelectionEndCaret,
            SelectionBounds = provider.SelectionBounds,
            CanvasPageBounds = provider.CanvasPageBounds,
            CanvasPageIdentity = provider.CanvasPageIdentity,
            CanvasViewportBounds = provider.CanvasViewportBounds,
            SelectionPopover = provider.SelectionPopover,
            NativeCanvasOrigin = provider.NativeCanvasOrigin,
            CanonicalCollapsedCanvasProxy = provider.CanonicalCollapsedCanvasProxy,
            ContentWindowHandle = provider.ContentWindowHandle
        };
        // Plain-text conversion runs first, so every later repair sees the converted text.
        if (AppContextRegistry.ReadsTextAsPlainText(capture.Application, capture.Signals)) snapshot = snapshot with { Text = QtPlainText.Of(snapshot.Text) };
        WindowsHostProfile profile = AppContextRegistry.HostProfile(capture.Application, capture.Signals);
        // Hosts whose value omits inline emoji get their text rebuilt from the field's element
        // tree when the profile requests it and the runs still match the text being repaired.
        bool inlineImageReadAccepted = false;
        // Registry-supplied runs take precedence. Otherwise generic runs are collected from offset
        // 0 using the host's inline image namer.
        if (profile.Caret.AxValueOmitsInlineEmoji && provider.FieldElement is { } structuralField)
        {
            IReadOnlyList<InlineEmojiRepair.Run> runs =
                AppContextRegistry.FieldRuns(capture.Application, capture.Signals, structuralField, snapshot.Text)
                ?? InlineEmojiRepair.Runs(
                    structuralField,
                    0,
                    AppContextRegistry.InlineImageNamer(capture.Application, capture.Signals));
            // Bare spelling is used here. When the profile drops block newlines, Rebuilt maps
            // offsets through the image-counting caret index.
            TextSnapshot? rebuilt = Rebuilt(snapshot, runs, InlineImageText.Spelling.Bare,
                blockBreaksInValue: !profile.Caret.AxValueDropsBlockNewlines);
            if (rebuilt is not null)
            {
                snapshot = rebuilt;
                // Accepting the rebuild skips the block-newline repair below.
                inlineImageReadAccepted = true;
                DevelopmentDiagnostics.DevNoticeLineFor("ax", () => $"inline images: rebuilt images={runs.Count(run => run.Kind == InlineEmojiRepair.RunKind.Image)}");
            }
        }
        // Any host that omits block newlines gets the blocks put back, with the selection and
        // caret mapped into the repaired text.
        if (!inlineImageReadAccepted && profile.Caret.AxValueDropsBlockNewlines && provider.FieldElement is { } blockField)
        {
            // A null result leaves the snapshot as read.
            BlockBreaks? breaks = BlockNewlineRepair.Breaks(snapshot.Text, BlockNewlineRepair.BlockTexts(blockField, ObjectReplacement));
            if (breaks is not null)
            {
                // Start and end are mapped separately, and the length is their difference. For
                // example, if start maps to 3 and end maps to 8, SelectionLength becomes 5.
                int start = breaks.ToText(snapshot.SelectionStart);
                snapshot = snapshot with
                {
                    Text = breaks.Text,
                    SelectionStart = start,
                    SelectionLength = breaks.ToText(snapshot.SelectionStart + snapshot.SelectionLength) - start,
                    CaretOffset = breaks.ToText(snapshot.CaretOffset),
                    BlockBreaks = breaks
                };
                DevelopmentDiagnostics.DevNoticeLineFor("ax", () => $"block breaks: {breaks.Boundaries.Count} put back");
            }
        }
        // Can run after either repair above, on text that has already been rebuilt.
        if (provider.FieldElement is { } richField && (profile.Caret.AxValueSplitsInlineEmoji || profile.Caret.AxValueSpellsInlineEmojiShortcode))
        {
            // The field's runs are kept on the snapshot; the text is then either rebuilt with
            // shortcode spelling or repaired around the split emoji.
            IReadOnlyList<InlineEmojiRepair.Run> runs = InlineEmojiRepair.Runs(richField);
            // Counted once, for the diagnostic lines in both branches.
            int images = runs.Count(run => run.Kind == InlineEmojiRepair.RunKind.Image);
            snapshot = snapshot with { InlineRuns = runs };
            if (profile.Caret.AxValueSpellsInlineEmojiShortcode)
            {
                // Uses the default HiddenShortcode spelling with block breaks treated as present.
                TextSnapshot? rebuilt = Rebuilt(snapshot, runs);
                if (rebuilt is not null) snapshot = rebuilt;
                DevelopmentDiagnostics.DevNoticeLineFor("ax", () => $"inline images: {(rebuilt is null ? "left as it is" : "rebuilt")} " +
                    $"images={images} of {runs.Count} runs");
            }
            else
            {
                string? repaired = InlineEmojiRepair.RepairPreservingParagraphScope(snapshot.Text, runs);
                if (repaired is not null) snapshot = snapshot with { Text = repaired };
                DevelopmentDiagnostics.DevNoticeLineFor("ax", () => $"inline runs: {(repaired is null ? "left as it is" : "repaired")} " +
                    $"images={images} of {runs.Count} runs");
            }
        }
        // Only a collapsed selection qualifies. The suggestion is removed from the end of the
        // text, so with 20 characters and a suggestion of 5, the first 15 are kept. The caret
        // offset is left unchanged.
        if (profile.TextExtraction.StripsInlineHostSuggestion && provider.FieldElement is { } suggestionField && snapshot.SelectionLength == 0)
        {
            int suggestion = InlineHostSuggestion.TrailingLength(snapshot.Text, snapshot.CaretOffset, suggestionField);
            if (suggestion > 0)
            {
                snapshot = snapshot with { Text = snapshot.Text[..^suggestion] };
                DevelopmentDiagnostics.DevNoticeLineFor("ax", () => $"inline host suggestion: dropped {suggestion} chars after caret " + snapshot.CaretOffset);
            }
        }
        // The draft checks compare against this pre-normalization snapshot. The callback records
        // which kind of draft matched in inserted, and AutoMention is tested before ReplyQuote.
        TextSnapshot raw = snapshot;
        HostInsertedDraft inserted = HostInsertedDraft.None;
        // Placeholder rules come from the profile of the repaired snapshot.
        snapshot = PlaceholderValue.Normalize(snapshot, AppContextRegistry.Profile(snapshot).Placeholder.Rules,
            value =>
            {
                HostInsertedDraft insert = AppContextRegistry.DraftIsAutoMention(value, raw, capture.Tree) ? HostInsertedDraft.AutoMention
                    : AppContextRegistry.DraftIsReplyQuote(value, raw, capture.Tree) ? HostInsertedDraft.ReplyQuote
                    : HostInsertedDraft.None;
                inserted = insert;
                return insert != HostInsertedDraft.None;
            },
            () => provider.FieldElement is { } structure && PlaceholderValue.StructureShowsDraft(structure),
            AppContextRegistry.EmptyObjectReplacementIsChrome(snapshot));
        if (inserted != HostInsertedDraft.None) snapshot = snapshot with { HostInserted = inserted };
        // A secure field keeps its snapshot but gets no context and handle 0.
        if (InputFieldClassifier.IsSecureField(snapshot.FieldSignals))
            return new AccessibilityObservation("SecureField", snapshot, provider, null, 0, CompositionState.Unknown);
        CompositionState state = capture.Composition == CompositionState.Unknown ? composition(snapshot, capture.NativeFieldHandle) : capture.Composition;
        // Field-only mode passes no window screen. Otherwise a screen is passed only when context
        // is included.
        WritingContext? context = fieldOnly
            ? AppContextRegistry.WritingContext(snapshot, state, capture.Tree, fieldOnly: true)
            : AppContextRegistry.WritingContext(snapshot, state, capture.Tree, includeContext ? windowScreen?.Invoke(snapshot) : null);
        // The context is computed but its text blanked when window context is excluded.
        if (context is not null && !includeContext) context = context with { Context = "" };
        // Only a "Supported" result carries the native field handle; the others carry 0.
        return context is null
            ? new AccessibilityObservation("UnsupportedContext", snapshot, provider, null, 0, state, capture.Tree)
            : new AccessibilityObservation("Supported", snapshot, provider, context, capture.NativeFieldHandle, state, capture.Tree);
    }

    // Canvas targets read the document text only when the host exposes it; otherwise the snapshot
    // starts empty and takes a registered draft overlay when one applies.
    private AccessibilityObservation ObserveCanvasTarget(AccessibilityCapture capture)
    {
        ProviderCapture provider = capture.Provider;
        // Without a readable document, the snapshot has empty text and zero selection and caret.
        TextSnapshot? maybe = capture.Signals.ReadableCanvasDocument
            ? TextSnapshot.FromProviderRanges(capture.Field, capture.Application.Name, provider.Text, provider.SelectionPrefix,
                provider.SelectedText, provider.CaretPrefix, provider.FieldBounds, provider.CaretBounds, provider.DocumentOffset)
            : new TextSnapshot(capture.Field, capture.Application.Name, "", 0, 0, 0, provider.FieldBounds, provider.CaretBounds);
        if (maybe is null) return new AccessibilityObservation("InconsistentProviderRanges", null, provider, null, 0, CompositionState.Unknown);
        // Signals are taken as captured, without the field route applied in Observe, and no
        // document tail or text repairs are applied.
        TextSnapshot snapshot = maybe with
        {
            Application = capture.Application,
            FieldSignals = capture.Signals,
            PixelsPerPoint = provider.PixelsPerPoint,
            NativeFieldHandle = capture.NativeFieldHandle,
            CanvasPageBounds = provider.CanvasPageBounds,
            CanvasPageIdentity = provider.CanvasPageIdentity,
            CanvasViewportBounds = provider.CanvasViewportBounds,
            SelectionPopover = provider.SelectionPopover,
            NativeCanvasOrigin = provider.NativeCanvasOrigin,
            CanonicalCollapsedCanvasProxy = provider.CanonicalCollapsedCanvasProxy
        };
        // We are not in mutation provenance, and the AX pane text is not what the user sees.
        // Add the visual overlay this host has proven; anything unproven stays refused.
        if (!NativeCanvasMutationScope.IsActive && !capture.Signals.ReadableCanvasDocument)
        {
            // An overlay is attached only when an origin exists, the policy allows it and the
            // registry holds a draft. A null from AttachTo keeps the snapshot unchanged.
            NativeCanvasReadOrigin? origin = provider.NativeCanvasOrigin;
            if (origin is not null && NativeCanvasReadPolicy.Allows(origin)
                && NativeCanvasDraftRegistry.Shared.SnapshotFor(snapshot, origin) is { } draftSnapshot)
                snapshot = draftSnapshot.AttachTo(snapshot, origin) ?? snapshot;
        }
        if (InputFieldClassifier.IsSecureField(snapshot.FieldSignals))
            return new AccessibilityObservation("SecureField", snapshot, provider, null, 0, CompositionState.Unknown);
        CompositionState state = capture.Composition == CompositionState.Unknown ? composition(snapshot, capture.NativeFieldHandle) : capture.Composition;
        // No tree or window screen is passed.
        WritingContext? raw = AppContextRegistry.WritingContext(snapshot, state);
        return raw is null
            ? new AccessibilityObservation("UnsupportedContext", snapshot, provider, null, 0, state)
            : new AccessibilityObservation("Supported", snapshot, provider, raw with { Context = "" }, capture.NativeFieldHandle, state);
    }

    /// <summary>
    /// Returns null when InlineImageText.Build cannot line the runs up with the text. ImageText
    /// keeps the text-pattern spelling derived from the text as it stood before rebuilding.
    /// </summary>
    private static TextSnapshot? Rebuilt(TextSnapshot snapshot, IReadOnlyList<InlineEmojiRepair.Run> runs,
        InlineImageText.Spelling spelling = InlineImageText.Spelling.HiddenShortcode, bool blockBreaksInValue = true)
    {
        InlineImageText? built = InlineImageText.Build(snapshot.Text, runs, spelling, blockBreaksInValue);
        if (built is null) return null;
        // Values that omit block newlines map their offsets through the image-counting caret index.
        Func<int, int> index = blockBreaksInValue ? built.TextIndex : built.TextIndexForImageCountingCaret;
        // Selection start and end are mapped separately; the length is end minus start.
        int start = index(snapshot.SelectionStart);
        int end = index(snapshot.SelectionStart + snapshot.SelectionLength);
        return snapshot with
        {
            Text = built.Text,
            SelectionStart = start,
            SelectionLength = end - start,
            CaretOffset = index(snapshot.CaretOffset),
            ImageText = built.InTextPatternSpelling(snapshot.Text)
        };
    }

    // Word's document text carries list labels ("1. ") in the same stream as the body, so the
    // selection and caret ranges are re-derived against the text without those labels.
    private static TextSnapshot? WithoutListLabels(AccessibilityCapture capture, WordDocumentText word)
    {
        ProviderCapture p = capture.Provider;
        // Ranges are rejected when they overrun the text or their prefixes are not literal ordinal
        // prefixes of it. For example, prefix "ab" passes against "abc" while "ax" fails.
        if (p.SelectionPrefix.Length + p.SelectedText.Length > p.Text.Length ||
            p.CaretPrefix.Length > p.Text.Length ||
            !p.Text.StartsWith(p.SelectionPrefix, StringComparison.Ordinal) ||
            !p.Text.StartsWith(p.CaretPrefix, StringComparison.Ordinal))
            return null;
        // Raw offsets are mapped into the label-free text. The selection end uses the raw end
        // offset, not the raw length.
        int selectionStart = word.FromRaw(p.SelectionPrefix.Length);
        int selectionEnd = word.FromRaw(p.SelectionPrefix.Length + p.SelectedText.Length);
        int caretOffset = word.FromRaw(p.CaretPrefix.Length);
        // The new prefixes and selected text are slices of the label-free text.
        return TextSnapshot.FromProviderRanges(capture.Field, capture.Application.Name, word.Text, word.Text[..selectionStart],
            word.Text[selectionStart..selectionEnd], word.Text[..caretOffset], p.FieldBounds, p.CaretBounds, p.DocumentOffset);
    }

    // Whether the window text takes the document branch; without the field in a window tree the
    // source's reading of the tail stands.
    private static bool DocumentBranch(AccessibilityCapture capture) =>
        capture.Tree is not { Root: { } window, Focused: { Frame: { } input } focused }
        || WindowText.Branch(focused.Role, input, window.Frame?.Height ?? 0,
            AppContextRegistry.DocumentProvider(capture.Application, capture.Signals), window, focused) == WindowTextBranch.Document;

    // The document tail drops its list labels when the provider reported them.
    private static string? DocumentTail(ProviderCapture provider)
    {
        // Labels are stripped only when both the tail and its labels are present. Otherwise the
        // raw tail, possibly null, is returned.
        return provider.DocumentTail is { } tail && provider.DocumentTailLabels is { } labels
            ? new WordDocumentText(tail, labels.Labels, labels.StartsAtParagraph).Text
            : provider.DocumentTail;
    }

    /// <summary>
    /// Checks focus by field identity together with the native handle.
    /// </summary>
    internal bool IsFocusedField(TextSnapshot snapshot, nint nativeFieldHandle) =>
        source.IsFocusedField(snapshot.Field, nativeFieldHandle);

    internal bool IsFocusedCanvasTarget(TextSnapshot snapshot) => source.IsFocusedCanvasTarget(snapshot);

    /// <summary>
    /// The source's selection object for the field; it may be null.
    /// </summary>
    internal ITextSelection? TextSelection(TextSnapshot snapshot) => source.TextSelection(snapshot.Field);

    // The field's text and its selection, read back through the field's selection while a write
    // holds it; null when the source cannot select in the field.
    internal string? FieldTextDuringWrite(TextSnapshot snapshot) => TextSelection(snapshot)?.FieldText();

    /// <summary>
    /// Null when the source has no selection for the field.
    /// </summary>
    internal string? SelectedTextDuringWrite(TextSnapshot snapshot) => TextSelection(snapshot)?.SelectedText();

    internal IParagraphSelection? ParagraphSelection(TextSnapshot snapshot) => source.ParagraphSelection(snapshot.Field);

    internal IParagraphFormatting? ParagraphFormatting(TextSnapshot snapshot) => source.ParagraphFormatting(snapshot.Field);

    /// <summary>
    /// Compares the snapshot's field and the handle through the source, without reading focus.
    /// </summary>
    internal bool IsField(TextSnapshot snapshot, nint nativeFieldHandle) => source.IsField(snapshot.Field, nativeFieldHandle);

    public void Dispose()
    {
        // Ends the source's lifetime; the reader is unusable afterwards.
        source.Dispose();
    }

    // The timings are formatted with InvariantCulture so benchmark lines read the same on every machine.
    internal static string ElapsedMilliseconds(long from, long to) => Stopwatch.GetElapsedTime(from, to).TotalMilliseconds.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
}
