using System;
using System.Collections.Generic;
using QuareLia.Windows.Accessibility;

namespace QuareLia.Windows.Context;

/// <summary>
/// Google Docs: canvas-rendered, so the editor is reached through its text-event target, its caret
/// element and its page tiles rather than through an editable text field.
/// </summary>
internal sealed class GoogleDocsContextProvider : IAppContextProvider
{
    internal const string Host = "docs.google.com";

    private static readonly string[] EditorSegments = { "document", "spreadsheets", "presentation", "drawings" };

    /// <summary>
    /// Whether a document editor page is open: at the serving root, or under one of the editors'
    /// path namespaces.
    /// </summary>
    internal static bool IsEditorPage(string? path)
    {
        // An empty or missing path is the serving root, which counts as an editor page.
        if (string.IsNullOrEmpty(path))
            return true;
        ReadOnlySpan<char> rest = path.AsSpan();
        if (rest.StartsWith("/", StringComparison.Ordinal))
            rest = rest[1..];
        // Paths may name an account domain first (/a/<domain>/document/d/<id>); the editor
        // segment follows it.
        if (rest.StartsWith("a/", StringComparison.Ordinal) && rest[2..].IndexOf('/') is > 0 and var account)
            rest = rest[(2 + account + 1)..];
        var end = rest.IndexOf('/');
        // Only the first segment after the optional account prefix is compared, and case is
        // ignored.
        ReadOnlySpan<char> segment = end < 0 ? rest : rest[..end];
        foreach (var editor in EditorSegments)
            if (segment.Equals(editor, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// Whether the page addresses a document editor: the exact <c>document</c> segment, after the
    /// optional account prefix.
    /// </summary>
    internal static bool IsDocumentPage(string? path)
    {
        // Unlike the editor check, an empty path is not a document page.
        if (string.IsNullOrEmpty(path))
            return false;
        ReadOnlySpan<char> rest = path.AsSpan();
        if (rest.StartsWith("/", StringComparison.Ordinal))
            rest = rest[1..];
        if (rest.StartsWith("a/", StringComparison.Ordinal) && rest[2..].IndexOf('/') is > 0 and var account)
            rest = rest[(2 + account + 1)..];
        var end = rest.IndexOf('/');
        var segment = end < 0 ? rest : rest[..end];
        return segment.Equals("document", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether the provider applies: on any other host always, and on the Docs host only on an
    /// editor page.
    /// </summary>
    internal static bool AppliesOnPage(string? declaredHost, string? path) =>
        declaredHost is null || !string.Equals(declaredHost, Host, StringComparison.OrdinalIgnoreCase)
        || IsEditorPage(path);

    public bool Supports(AppIdentity application, AccessibilityFieldSignals signals) => false;

    public IReadOnlySet<string> SupportedHosts { get; } = new HashSet<string>(new[] { Host }, StringComparer.Ordinal);

    public AppBehaviorOverrides BehaviorOverrides { get; } = new();

    /// <summary>
    /// These settings are consumed by the host's paragraph and extraction code; the flags here only
    /// switch them on for this page.
    /// </summary>
    public WindowsHostOverrides HostOverrides { get; } = new(
        Paragraph: new ParagraphOverrides(
            Apply: new ApplyOverrides(
                RejectsBulkInsertWhileComposing: true),
            Emission: new EmissionOverrides(
                RejectCorrectionWordsMismatchingLatin: true)),
        TextExtraction: new TextExtractionHostOverrides(
            Apply: new TextExtractionApplyOverrides(UseKeyboardMoveLastObservation: true)));

    /// <summary>
    /// The canvas editor's text-event target, caret and page tiles, by their class and DOM names.
    /// </summary>
    public string? CanvasTextTargetClass => "docs-texteventtarget-iframe";
    public string? CanvasCaretDomIdentifier => "kix-current-user-cursor-caret";
    public string? CanvasPageClass => "kix-canvas-tile-content";

    public bool ReadsCompositionFromInputMethod => true;
}
