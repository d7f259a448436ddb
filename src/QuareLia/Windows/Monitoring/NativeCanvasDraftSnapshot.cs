using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;
using QuareLia.Windows.UI;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// Immutable paragraph snapshot read from a native canvas editor. It holds the
/// complete host text and is attached to a text proxy only while the field
/// identity is unchanged.
/// </summary>
internal sealed record NativeCanvasDraftSnapshot(
    NativeCanvasReadOrigin Origin,
    ParagraphDraftSnapshot Paragraph,
    string? NativeHtml = null,
    HostTextColors? SourceColors = null,
    HostThemePreference? SourceSurface = null,
    double SourceFontPointSize = 0.0)
{
    internal long ReadStartedAt { get; init; }
    /// <summary>
    /// Characters from the caret to the paragraph end; the caret index must lie within
    /// ParagraphText or the range slice throws.
    /// </summary>
    internal string AfterCaretParagraph => Paragraph.ParagraphText[Paragraph.CaretInParagraph..];
    /// <summary>
    /// True only when the paragraph starts the document, the caret ends the paragraph, and more
    /// host text follows the caret.
    /// </summary>
    internal bool PrefixApplyScopeEligible =>
        Paragraph.ParagraphText.Length > 0
        && Paragraph.ParagraphRange.Location == 0
        && Paragraph.CaretInParagraph == Paragraph.ParagraphText.Length
        && Paragraph.ParagraphRange.End == Paragraph.CaretUtf16
        && Paragraph.CaretUtf16 < Paragraph.FullText.Length;

    internal bool Matches(NativeCanvasReadOrigin current) => Origin == current;

    internal TextSnapshot? AttachTo(TextSnapshot proxy, NativeCanvasReadOrigin current)
    {
        // A retained canonical proxy may arrive shortly after capture but must
        // not update across focus, role or identity changes.
        if (!Matches(current)
            || !proxy.FieldSignals.CanvasTextTarget || proxy.FieldSignals.ReadableCanvasDocument
            || proxy.Field.ProcessId != Origin.Source.ProcessId || proxy.Field.WindowHandle != Origin.Source.WindowHandle
            || proxy.Field.RuntimeId != Origin.Source.EditorRuntimeId)
            return null;
        // The proxy keeps its identity but takes the captured text with a collapsed caret, so
        // later edits see exactly what was read.
        return proxy with
        {
            Text = Paragraph.FullText,
            SelectionStart = Paragraph.CaretUtf16,
            SelectionLength = 0,
            CaretOffset = Paragraph.CaretUtf16,
            DocumentOffset = null,
            FieldSignals = proxy.FieldSignals with
            {
                ReadableCanvasDocument = true,
                CanvasAccessibilityRequired = false
            },
            NativeCanvasDraft = this,
            VerifiedSourceTextColors = SourceColors,
            VerifiedSourceSurfaceTheme = SourceSurface,
            HostFontPointSize = SourceFontPointSize
        };
    }

    internal static NativeCanvasDraftSnapshot? FromAcknowledgedSlices(
        NativeCanvasReadOrigin origin,
        string prefix,
        string suffix,
        string? nativeHtml = null,
        HostTextColors? sourceColors = null,
        HostThemePreference? sourceSurface = null,
        double sourceFontPointSize = 0.0)
    {
        // Both slices are required; the long sum keeps the 24,000 character cap check from
        // overflowing.
        if (prefix is null || suffix is null || (long)prefix.Length + suffix.Length > 24_000) return null;
        string text = prefix + suffix;
        // The caret sits at the join of prefix and suffix; for prefix "ab" and suffix "cd" the
        // text is "abcd" with caret 2.
        var paragraph = ParagraphDraftSnapshot.From(new TextSnapshot(
            new FieldIdentity(origin.Source.ProcessId, origin.Source.EditorRuntimeId, origin.Source.WindowHandle),
            "native-canvas", text, prefix.Length, 0, prefix.Length, origin.Viewport, origin.Caret));
        // Null when no paragraph can be derived from the joined text.
        return paragraph is null ? null : new NativeCanvasDraftSnapshot(origin, paragraph, nativeHtml, sourceColors,
            sourceSurface, sourceFontPointSize);
    }
}
