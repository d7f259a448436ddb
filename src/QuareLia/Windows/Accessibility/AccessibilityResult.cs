/*
 * Immutable records hold one accessibility read of a text field. AccessibilityCapture pairs field
 * and application identity, signals, a native handle, a composition state and an optional tree
 * with a ProviderCapture. The ProviderCapture carries the text split around the selection and
 * caret, screen bounds, and optional labels, colors and canvas geometry.
 */
using System.Collections.Generic;
using QuareLia.Windows.Controller;
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.Accessibility;

internal sealed record ProviderCapture(
    string Text, string SelectionPrefix, string SelectedText, string CaretPrefix,
    ScreenRect FieldBounds, ScreenRect CaretBounds, string CaretSource,
    double HostFontPointSize = 0, int? DocumentOffset = null, string? DocumentTail = null,
    double PixelsPerPoint = 1, AccessibilityElement? FieldElement = null,
    WordListLabels? TextLabels = null, WordListLabels? DocumentTailLabels = null,
    HostTextColors? TextColors = null)
{
    /// <summary>
    /// These init-only members sit outside the positional list. They are set through object
    /// initializers or with expressions, and they still count in the record's generated equality.
    /// </summary>
    internal ScreenRect? SelectionEndCaret { get; init; }
    internal ScreenRect? SelectionBounds { get; init; }
    internal ScreenRect? CanvasPageBounds { get; init; }
    internal string? CanvasPageIdentity { get; init; }
    internal ScreenRect? CanvasViewportBounds { get; init; }
    internal NativeSelectionPopoverGeometry? SelectionPopover { get; init; }
    internal Monitoring.NativeCanvasReadOrigin? NativeCanvasOrigin { get; init; }
    internal bool CanonicalCollapsedCanvasProxy { get; init; }
    internal long ContentWindowHandle { get; init; }
}

/// <summary>
/// Record equality compares Labels by reference, so two instances whose labels match but sit in
/// different list objects are not equal.
/// </summary>
internal sealed record WordListLabels(
    IReadOnlyList<TextRange> Labels,
    bool StartsAtParagraph);

internal sealed record AccessibilityCapture(
    FieldIdentity Field, AppIdentity Application, AccessibilityFieldSignals Signals,
    ProviderCapture Provider, nint NativeFieldHandle,
    QuareLia.Windows.Monitoring.CompositionState Composition =
        QuareLia.Windows.Monitoring.CompositionState.Unknown,
    AccessibilityTree? Tree = null);
