namespace QuareLia.Windows.Monitoring;

using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;
using System.Threading;

/// <summary>
/// Correction by appending: the user typed the paragraph's start and the caret is
/// still at its end, so the missing tail is pasted there.
/// </summary>
internal static class CaretExtensionPaste
{
  /// <summary>
  /// The text that completes the paragraph from the caret, or null when touching it
  /// could delete or reorder what the user typed — the caret must sit at the paragraph's
  /// end, the selection must stay a caret, and the model's version must extend what is there.
  /// </summary>
  internal static string? Extension(
    string paragraph,
    string finalText,
    int caret,
    int paragraphEnd,
    int selectionLength)
  {
    // A non-empty selection or a caret short of the paragraph's end means a paste would overwrite
    // or split what the user typed, so nothing is offered.
    if (caret != paragraphEnd || selectionLength != 0)
      return null;

    // The byte order mark is stripped from both sides so it cannot break the prefix match between
    // visible texts.
    var paragraphText = paragraph.ReplacingOccurrences(ParagraphSuggestionPolicy.ByteOrderMark, "");
    var finalCorrected = finalText.ReplacingOccurrences(ParagraphSuggestionPolicy.ByteOrderMark, "");
    // The model's text must strictly extend the paragraph. An equal-length match leaves nothing to
    // paste, and any edit inside the typed part disqualifies it. For example, "Hel" against
    // "Hello" passes.
    if (!finalCorrected.HasPrefix(paragraphText) || finalCorrected.Length <= paragraphText.Length)
      return null;

    // For example, "Hel" and "Hello" give "lo".
    return finalCorrected[paragraphText.Length..];
  }

  /// <summary>
  /// Paste at the caret and restore the clipboard once the field shows the paste landed.
  /// </summary>
  internal static EditOutcome Apply(string extension, Func<string> readField, IClipboardTransport clipboard, ISynthesizedKeys keys, Action<int> wait)
  {
    // Any change from this snapshot counts as landed, because only text is being added.
    var before = readField();
    return ComposerPaste.PasteAndRestoreWhenLanded(extension, () => readField() != before, clipboard, keys, wait);
  }

  /// <summary>
  /// The extension is pasted at the caret and its delivery is verified against the
  /// same bounded budget as every other paste — never one read of a field the shell has
  /// not redrawn yet. An unknown result is reported as such.
  /// </summary>
  internal static EditOutcome ApplyChecked(
    string extension,
    string finalText,
    string fieldBefore,
    Func<string> readField,
    IClipboardTransport clipboard,
    ISynthesizedKeys keys,
    Action<int> wait,
    CancellationToken token)
  {
    if (token.IsCancellationRequested)
      return EditOutcome.Rejected;

    // This keeps the last value the landing poll read, so the result check can reuse it before
    // reading the field again.
    string? shown = null;
    var outcome = ComposerPaste.PasteAndRestoreWhenLanded(extension, () => (shown = readField()) != fieldBefore, clipboard, keys, wait);
    if (outcome == EditOutcome.Rejected)
      return EditOutcome.Rejected;

    // The field may have been redrawn after the last poll, so one fresh read gets a second chance
    // before the outcome is called unknown.
    if (shown != null && Holds(shown, finalText))
      return EditOutcome.Applied;
    if (Holds(readField(), finalText))
      return EditOutcome.Applied;

    return EditOutcome.FailedOrUnknown;
  }

  /// <summary>
  /// The field can show NBSPs where the rewrite has spaces, so a second comparison is made with
  /// both sides normalised.
  /// </summary>
  private static bool Holds(string field, string finalText) =>
    field.ContainsCharacters(finalText)
    || field.Replace('\u00A0', ' ').ContainsCharacters(finalText.Replace('\u00A0', ' '));
}
