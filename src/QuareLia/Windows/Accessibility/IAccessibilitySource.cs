using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.Accessibility;

// This is the testable seam; tests feed a recorded tree.
internal sealed record AccessibilitySourceRead(
    string Category,
    AccessibilityCapture? Capture = null)
{
    /// <summary>
    /// Set when the read also reports that focus left a previously observed field.
    /// </summary>
    internal FieldLeft? LeftField { get; init; }
}

/// <summary>
/// WindowRemains distinguishes leaving a field within the same window from the window itself going
/// away.
/// </summary>
internal sealed record FieldLeft(FieldIdentity Field, bool WindowRemains)
{
    internal string? ShownPage { get; init; }
    internal string ShownTitle { get; init; } = "";
}

internal interface IAccessibilitySource : IDisposable
{
    AccessibilitySourceRead Capture(
        Func<AppIdentity, AccessibilityFieldSignals, bool> shouldRead,
        Func<AppIdentity, bool> readsWindowContext);

    // Whether nativeFieldHandle is the accessibility identity of a field whose role signals
    // have been evaluated under an identity already.
    // When WindowServer cannot name the focused window's element (Chromium raises its screen
    // coordinates several layers away, and an observed process is not always its target),
    // the carried handle is the only identity source.
    // An unevaluated handle must not authorize anything per se: invalid roles (a web
    // catch-all in an accessibility-only application) and a handle the application reused for
    // a different element denote different fields and must not become observable on the
    // claim of a handle match.
    // Handle equality alone therefore never yields Observed; it only keeps a read alive.
    bool IsFocusedField(FieldIdentity field, nint nativeFieldHandle);

    // Whether the focused element presents the accessibility signature of an off-screen text
    // target -- a Chromium-family field from its own ancestors, an Apple application field
    // from its window (neither yields off-screen geometry, so the whole-screen acceptance
    // never condemns it).
    // The snapshot's element signature is whatever the most recent capture recorded.
    bool IsFocusedCanvasTarget(TextSnapshot snapshot)
        => IsFocusedField(snapshot.Field, 0);

    // The composer's current field under its accessibility token (Notes' body text view, the
    // same view an unprefixed transcript field resolves to; Mail's body is element 0 of its
    // window tree).
    // Unlike window capture this checks no read context – the whole window is never stored.
    // Nothing when the field can no longer be attributed to the application.
    AccessibilitySourceRead CaptureField(
        FieldIdentity field,
        nint nativeFieldHandle,
        Func<AppIdentity, AccessibilityFieldSignals, bool> shouldRead,
        Func<AppIdentity, bool> readsWindowContext)
        => new("FieldReadUnavailable");

    /// <summary>
    /// Sources without field attribution never recognise a field.
    /// </summary>
    bool IsField(FieldIdentity field, nint nativeFieldHandle) => false;

    // Mark one field as read continuously again (capture-end of its coverage episode);
    // the next write is caught as something changing.
    // In a window capture, the main-window walk resets these marks instead and reads every
    // field afresh.
    void KeepWatching(FieldIdentity field) { }

    /// <summary>
    /// The default reports the window as unreadable rather than reading it, so only sources that
    /// implement it capture window context.
    /// </summary>
    AccessibilitySourceRead CaptureWindow(Func<AppIdentity, bool> readsWindowContext)
        => new("WindowReadUnavailable");

    ITextSelection? TextSelection(FieldIdentity field) => null;

    // A parenthesized summary of the last window capture's walk (diagnostic only).
    string? LastReadParts => null;

    // The composer's formatting differs per paragraph, so a caret inside a block quote reports the
    // body level as its current indentation.
    // Where the source can locate the paragraph the caret is in, that paragraph's authored
    // indentation and (for a list item) kind say what the draft would actually use.
    // Each value folds on its own – one of the pair may be absent or ambiguous.
    IParagraphSelection? ParagraphSelection(FieldIdentity field) => null;

    // The command-to-layout translation reads each paragraph's authored block layout, since
    // the indent commands apply to the selected paragraphs and the default follows the last
    // paragraph's level.
    IParagraphFormatting? ParagraphFormatting(FieldIdentity field) => null;
}

/// <summary>
/// NativeFieldHandle 0 means no handle was carried with the observation.
/// </summary>
internal sealed record AccessibilityObservation(
    string Category,
    TextSnapshot? Snapshot = null,
    ProviderCapture? Capture = null,
    WritingContext? Context = null,
    nint NativeFieldHandle = 0,
    CompositionState Composition = CompositionState.Unknown,
    AccessibilityTree? Tree = null)
{
    internal FieldLeft? LeftField { get; init; }
}

/// <summary>
/// Replays one fixed read, applying the same per-application and window-context gates a live source
/// would.
/// </summary>
internal sealed class RecordedAccessibilitySource(AccessibilitySourceRead read) : IAccessibilitySource
{
    public AccessibilitySourceRead Capture(
        Func<AppIdentity, AccessibilityFieldSignals, bool> shouldRead,
        Func<AppIdentity, bool> readsWindowContext)
    {
        // A password field is never screened through shouldRead; the recorded read is returned as
        // it stands.
        if (read.Capture is { } capture && !capture.Signals.IsPassword)
        {
            // A non-password capture passes only if shouldRead accepts its application and
            // signals; otherwise the category alone is reported and the capture is dropped.
            return shouldRead(capture.Application, capture.Signals)
                ? read
                : new AccessibilitySourceRead("UnsupportedApplication");
        }
        return read;
    }

    /// <summary>
    /// The recorded source treats a field as focused only when both the identity and the native
    /// handle match the recorded capture; handle 0 matches only a capture recorded with 0.
    /// </summary>
    public bool IsFocusedField(FieldIdentity field, nint nativeFieldHandle)
        => read.Capture is { } capture && capture.Field == field && capture.NativeFieldHandle == nativeFieldHandle;

    public AccessibilitySourceRead CaptureWindow(Func<AppIdentity, bool> readsWindowContext)
    {
        // A read with no capture is returned unchanged; with a capture, window context is kept
        // only where readsWindowContext allows that application.
        if (read.Capture is not { } capture || readsWindowContext(capture.Application)) return read;
        return new AccessibilitySourceRead("UnsupportedApplication");
    }

    public void Dispose() { }
}
