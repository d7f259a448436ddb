using QuareLia.Windows.Monitoring;
using QuareLia.Windows.UI;
using static QuareLia.Windows.Accessibility.InlineEmojiRepair;

namespace QuareLia.Windows.Accessibility;

/// <summary>
/// Immutable capture of one text field. Values built through FromProviderRanges have ranges already
/// checked against Text; the positional constructor performs no such checks.
/// </summary>
public sealed record TextSnapshot(
    FieldIdentity Field,
    string ProcessName,
    string Text,
    int SelectionStart,
    int SelectionLength,
    int CaretOffset,
    ScreenRect FieldBounds,
    ScreenRect CaretBounds)
{
    // Native-canvas origin is optional; omitting it preserves every ordinary
    // value path.
    internal NativeCanvasDraftSnapshot? NativeCanvasDraft { get; init; }
    internal NativeCanvasReadOrigin? NativeCanvasOrigin { get; init; }
    internal HostThemePreference? VerifiedSourceSurfaceTheme { get; init; }
    internal bool CanonicalCollapsedCanvasProxy { get; init; }
    // 0 means no application content-window correlation.
    internal long ContentWindowHandle { get; init; }
    /// <summary>
    /// Upper bound on Text.Length that FromProviderRanges accepts, in UTF-16 code units.
    /// </summary>
    public const int MaximumWindowTextLength = 24_000;

    // 0-based offset of Text[0] in the full UIA document, or null when this
    // snapshot covers a smaller window (anchor not captured).
    public int? DocumentOffset { get; init; }

    // Text immediately before the window, used as a native replacement anchor.
    public string? DocumentTail { get; init; }

    /// <summary>
    /// Null whenever DocumentOffset is null. For example, offset 100 plus SelectionStart 5 gives
    /// 105.
    /// </summary>
    public int? AbsoluteSelectionStart => DocumentOffset is { } offset
        ? checked(offset + SelectionStart)
        : null;

    /// <summary>
    /// End is exclusive. Start 105 with SelectionLength 3 gives 108, and an empty selection gives
    /// start == end.
    /// </summary>
    public int? AbsoluteSelectionEnd => AbsoluteSelectionStart is { } start
        ? checked(start + SelectionLength)
        : null;

    public int? AbsoluteCaretOffset => DocumentOffset is { } offset
        ? checked(offset + CaretOffset)
        : null;

    /// <summary>
    /// Defaults derive a lowercase key from ProcessName. For example, "Notepad" gives key "notepad"
    /// with display name "Notepad".
    /// </summary>
    public AppIdentity Application { get; init; } = new(
        ProcessName.ToLowerInvariant(),
        ProcessName,
        "");

    public AccessibilityFieldSignals FieldSignals { get; init; } = new(
        "Unknown",
        null,
        null,
        null,
        null,
        null,
        false,
        false,
        false,
        null,
        null,
        null,
        null,
        false,
        false,
        null,
        false,
        false);

    // True only when this snapshot describes host hint text rather than a
    // draft the user typed.
    public bool ShowingPlaceholder { get; init; }

    // The current-session record of any draft QuareLia itself inserted into
    // this exact field.
    public HostInsertedDraft HostInserted { get; init; }

    // The point size (not pixels) of the host font this snapshot's text was
    // taken from.
    public double HostFontPointSize { get; init; }

    /// <summary>
    /// Multiplies HostFontPointSize into pixels. A default of 1.0 leaves point and pixel sizes
    /// equal when unset.
    /// </summary>
    public double PixelsPerPoint { get; init; } = 1.0;

    public nint NativeFieldHandle { get; init; }

    public ScreenRect? SelectionEndCaret { get; init; }
    public ScreenRect? SelectionBounds { get; init; }
    internal ScreenRect? CanvasPageBounds { get; init; }
    internal string? CanvasPageIdentity { get; init; }
    internal ScreenRect? CanvasViewportBounds { get; init; }
    internal NativeSelectionPopoverGeometry? SelectionPopover { get; init; }
    internal ScreenRect? RephrasePlacementBounds { get; init; }
    internal ScreenRect? SourceLeadingCaret { get; init; }
    internal HostTextColors? VerifiedSourceTextColors { get; init; }
    internal HostTextColors? TextColors { get; init; }

    // Native display-emoji image evidence. Equality includes it as one opaque
    // value. Excluded from public init so no caller can graft an image
    // transcript from another source.
    internal IReadOnlyList<Run>? InlineRuns { get; init; }

    // Verified binary image evidence. Excluded from public init for the same
    // provenance reason as InlineRuns.
    internal InlineImageText? ImageText { get; init; }

    // A persisted Word document carrier. Kept out of public init exactly like
    // ImageText.
    internal WordDocumentText? WordText { get; init; }
    // Exact structural evidence.
    internal BlockBreaks? BlockBreaks { get; init; }

    public static TextSnapshot? FromProviderRanges(
        FieldIdentity field,
        string processName,
        string text,
        string selectionPrefix,
        string selectedText,
        string caretPrefix,
        ScreenRect fieldBounds,
        ScreenRect caretBounds,
        int? documentOffset = null)
    {
        int selectionStart = selectionPrefix.Length;
        // Computed in long so prefix plus selection lengths cannot overflow before the range
        // checks run.
        long selectionEnd = (long)selectionStart + selectedText.Length;
        int caretOffset = caretPrefix.Length;
        // A null offset is treated as 0 only for the int.MaxValue checks. DocumentOffset stays
        // null on the record, so the absolute properties still return null.
        long documentStart = documentOffset ?? 0;
        long absoluteSelectionEnd = documentStart + selectionEnd;
        long absoluteCaretOffset = documentStart + caretOffset;
        // Rejects windows whose absolute end would not fit in an int, so the checked additions in
        // the Absolute properties cannot throw for a record built here.
        long absoluteWindowEnd = documentStart + text.Length;

        // Any inconsistency makes the whole capture unusable, so the factory returns null instead
        // of clamping. The caret must sit at one end of the selection, and every range must lie
        // inside text on character boundaries.
        if (text.Length > MaximumWindowTextLength ||
            documentOffset is < 0 ||
            absoluteWindowEnd > int.MaxValue ||
            absoluteSelectionEnd > int.MaxValue ||
            absoluteCaretOffset > int.MaxValue ||
            selectionEnd > text.Length ||
            !text.StartsWith(selectionPrefix, StringComparison.Ordinal) ||
            !text.StartsWith(caretPrefix, StringComparison.Ordinal) ||
            !text.AsSpan(selectionStart, selectedText.Length).SequenceEqual(selectedText) ||
            !IsBoundary(text, selectionStart) ||
            !IsBoundary(text, (int)selectionEnd) ||
            !IsBoundary(text, caretOffset) ||
            (caretOffset != selectionStart && caretOffset != selectionEnd) ||
            !fieldBounds.IsValid ||
            !caretBounds.IsValid)
        {
            return null;
        }

        // Only DocumentOffset is set here. All other init members keep their defaults.
        return new(
            field,
            processName,
            text,
            selectionStart,
            selectedText.Length,
            caretOffset,
            fieldBounds,
            caretBounds)
        {
            DocumentOffset = documentOffset,
        };
    }

    /// <summary>
    /// True when offset splits no surrogate pair, so a range starting or ending there never cuts a
    /// character in half. Offsets 0 and text.Length always count as boundaries.
    /// </summary>
    private static bool IsBoundary(string text, int offset) =>
        offset >= 0 && offset <= text.Length &&
        (offset <= 0 ||
        offset >= text.Length ||
        !char.IsHighSurrogate(text[offset - 1]) ||
        !char.IsLowSurrogate(text[offset]));
}
