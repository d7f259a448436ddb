/*
 * Decides whether a selection popover in the editor can be used. Its structure must hold, with
 * exactly one visible candidate carrying the expected class tokens and a frame inside the
 * viewport. Its copy must also be current for the same source and input revision.
 */
namespace QuareLia.Windows.Accessibility;

internal static class CanvasSelectionPopover
{
    internal static bool IsUsable(
        bool documentBody,
        string classes,
        string editorClasses,
        int candidateCount,
        bool visible,
        bool sameSource,
        bool currentCopy,
        bool currentInputRevision,
        ScreenRect frame,
        ScreenRect viewport) =>
        HasStructure(documentBody,
            classes,
            editorClasses,
            candidateCount,
            visible,
            frame,
            viewport)
        && HasCurrentCopy(sameSource, currentCopy, currentInputRevision);

    internal static bool HasCurrentCopy(
        bool sameSource,
        bool currentCopy,
        bool currentInputRevision) =>
        sameSource && currentCopy && currentInputRevision;

    /// <summary>
    /// Needs exactly one editor and a non-empty owner, so two empty names never count as the same
    /// editor.
    /// </summary>
    internal static bool IsSameEditor(
        int editorCount,
        string owningEditor,
        string candidateParent) =>
        editorCount == 1
        && !string.IsNullOrEmpty(owningEditor)
        && string.Equals(owningEditor, candidateParent, StringComparison.Ordinal);

    /// <summary>
    /// Containment is inclusive, so a frame whose edges touch the viewport's edges still passes.
    /// </summary>
    internal static bool HasStructure(
        bool documentBody,
        string classes,
        string editorClasses,
        int candidateCount,
        bool visible,
        ScreenRect frame,
        ScreenRect viewport) =>
        documentBody
        && candidateCount == 1
        && visible
        && HasToken(classes, "inlineFabBubbleContainer")
        && HasToken(editorClasses, "kix-appview-editor")
        && frame.IsValid
        && frame.Width > 0
        && viewport.IsValid
        && frame.X >= viewport.X
        && frame.Y >= viewport.Y
        && frame.Right <= viewport.Right
        && frame.Bottom <= viewport.Bottom;

    /// <summary>
    /// Tokens split on space, tab, CR, LF and form feed, and must match a whole token
    /// case-sensitively; null classes give false.
    /// </summary>
    private static bool HasToken(string? classes, string token) =>
        classes?.Split([' ', '\t', '\r', '\n', '\f'],
            StringSplitOptions.RemoveEmptyEntries).Contains(
            token, StringComparer.Ordinal) == true;
}
