namespace QuareLia.Windows.Accessibility;

/// <summary>
/// A sticky note opened from OneNote: a WinUI window whose editor is a RichEditBox, its list
/// markers exposed as list items named by their labels rather than written into the text.
/// </summary>
internal static class OneNoteStickyNote
{
    /// <summary>The top-level window class of a WinUI desktop window.</summary>
    internal const string WindowClassName = "WinUIDesktopWin32WindowClass";

    /// <summary>The class of the note's editor element.</summary>
    internal const string EditorClassName = "RichEditBox";

    internal static bool IsWindowClass(string? windowClass) =>
        string.Equals(windowClass, WindowClassName, StringComparison.Ordinal);

    internal static bool IsEditorElement(string? controlType, string? className) =>
        controlType is "Document" or "Edit" && string.Equals(className, EditorClassName, StringComparison.Ordinal);

    internal static bool IsNoteEditor(AccessibilityFieldSignals signals) =>
        IsWindowClass(signals.WindowClassName) && IsEditorElement(signals.ControlType, signals.ClassName);

    /// <summary>Whether the paragraph at <paramref name="start"/> opens with one of the editor's list labels.</summary>
    internal static bool OpensWithListLabel(string text, int start, IReadOnlyCollection<string> labels) =>
        start >= 0 && start < text.Length
        && labels.Any(label => label.Length > 0 && start + label.Length <= text.Length
            && string.CompareOrdinal(text, start, label, 0, label.Length) == 0);
}
