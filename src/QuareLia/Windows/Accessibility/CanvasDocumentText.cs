/*
 * Judges whether document text read through accessibility is real content. IsDefaultProxy spots
 * placeholder text. IsReadable accepts text only on a document page body with a collapsed
 * selection, at most 24000 characters and at least one visible character.
 */
using System.Globalization;
using System.Text;
using QuareLia.Windows.Context;

namespace QuareLia.Windows.Accessibility;

internal static class CanvasDocumentText
{
    /// <summary>
    /// Empty text is excluded first, because All is true for an empty string. Text that echoes the
    /// accessible name, or holds only zero-width and object-replacement characters, counts as a
    /// proxy.
    /// </summary>
    internal static bool IsDefaultProxy(string text, string accessibleName) =>
        text.Length > 0
        && (text == accessibleName ||
            text.All(character => character is '\u200B' or '\uFEFF' or '\uFFFC'));

    /// <summary>
    /// The shared prefix gives the selection start, so any non-empty selection fails the
    /// zero-length check in IsReadable.
    /// </summary>
    internal static bool IsReadableRanges(
        bool documentBody,
        string path,
        string text,
        string selectionPrefix,
        string selectedText,
        string caretPrefix,
        bool boundByText,
        bool rangesWithinDocument) =>
        (boundByText || rangesWithinDocument)
        && selectionPrefix == caretPrefix
        && text.StartsWith(selectionPrefix, StringComparison.Ordinal)
        && IsReadable(
            documentBody,
            path,
            text,
            selectionPrefix.Length,
            selectedText.Length);

    /// <summary>
    /// A start between a high and a low surrogate would split one character, so that start is
    /// rejected.
    /// </summary>
    internal static bool IsReadable(
        bool documentBody,
        string path,
        string? text,
        int? selectionStart,
        int selectionLength) =>
        documentBody
        && GoogleDocsContextProvider.IsDocumentPage(path)
        && text is not null
        && selectionStart is >= 0 and var start && start <= text.Length
        && selectionLength == 0
        && (start == 0 || start == text.Length
            || !(char.IsHighSurrogate(text[start - 1]) && char.IsLowSurrogate(text[start])))
        && text.Length <= 24000
        && text.EnumerateRunes().Any(rune =>
            rune.Value != 0xFFFC
            && !Rune.IsWhiteSpace(rune)
            && Rune.GetUnicodeCategory(rune) is not (
                UnicodeCategory.Control or
                UnicodeCategory.Format or
                UnicodeCategory.Surrogate));
}
