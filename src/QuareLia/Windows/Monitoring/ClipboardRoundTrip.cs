using System.Text;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Controller;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// Every paragraph rewrite puts the model's text on the clipboard and
/// pastes it in place of the old one, restoring the clipboard only once
/// the field shows the paste landed. A paste's delivery is asynchronous,
/// so restoring on a timer would hand applications holding their own
/// delayed copy of the pasted content — Electron editors, notably — the
/// original text by the time they read it.
/// </summary>
internal static class ClipboardRoundTrip
{
  /// <summary>The longest a paste-to-restore wait may take.</summary>
  internal const int RestoreMaximumPolls = 40;
  /// <summary>The gap between landing checks while waiting to restore.</summary>
  internal const int RestorePollMilliseconds = 50;
  /// <summary>How many ticks a synchronously rendered copy may take to arrive.</summary>
  internal const int CopyMaximumPolls = 24;
  /// <summary>The gap between copy arrival checks.</summary>
  internal const int CopyPollMilliseconds = 25;
  /// <summary>How long the clipboard may stay empty before the window is closed.</summary>
  internal const int ClearMaximumPolls = 20;
  /// <summary>The gap between empty-clipboard checks.</summary>
  internal const int ClearPollMilliseconds = 10;
  /// <summary>
  /// How long one paragraph rewrite may spend landing its pastes. The
  /// restore waits on the field reading as the whole rewrite, up to this
  /// many ticks.
  /// </summary>
  internal const int BurstRestoreMaximumPolls = 300;
  /// <summary>
  /// A field left isolated for this many ticks after it changed is read
  /// as a lost paste, so the burst budget stops protecting a clipboard
  /// nobody is pasting out of.
  /// </summary>
  internal const int BurstQuietPolls = 10;
  /// <summary>
  /// How long a selection paste's keystroke is allowed before the same
  /// request is written once more, in case the focused control absorbed
  /// the first.
  /// </summary>
  internal const int SelectionRepastePolls = 12;

  internal enum RestoreDecision
  {
    Restore,
    KeepWaiting,
    Abandon,
  }

  /// <summary>
  /// Restores only when the clipboard still carries the rewrite's content
  /// and the field shows the paste landed or the wait timed out; abandons
  /// when the writer copied something else, since their content is what
  /// the clipboard must keep.
  /// </summary>
  internal static RestoreDecision Restore(int currentChangeCount, int expectedChangeCount, bool fieldChanged, bool timedOut)
  {
    // A different change count means someone else wrote to the clipboard, and restoring would
    // destroy their copy.
    if (currentChangeCount != expectedChangeCount)
      return RestoreDecision.Abandon;
    if (fieldChanged || timedOut)
      return RestoreDecision.Restore;
    return RestoreDecision.KeepWaiting;
  }

  /// <summary>The whole rewrite shows once the field reads as exactly it, whatever keys the clipboard paste was typed as.</summary>
  internal static bool BurstPasteLanded(string field, string expected)
  {
    var whole = WhitespaceSquashed(expected);
    return whole.Length > 0 && WhitespaceSquashed(field) == whole;
  }

  /// <summary>
  /// The field must have changed from what it read before the rewrite and
  /// now read as the rewrite for the paste to count as landed.
  /// </summary>
  internal static bool BurstPasteLanded(string field, string expected, string before) =>
    field != before && BurstPasteLanded(field, expected);

  /// <summary>
  /// The burst restore keeps waiting once its own budget is spent while the
  /// rewrite has not visibly landed, until the burst budget runs out or the
  /// field has stayed quiet since it last changed.
  /// </summary>
  internal static RestoreDecision BurstRestore(int currentChangeCount, int expectedChangeCount, bool landed, int polls, int pollsSinceFieldChanged, int keysAhead)
  {
    // A rewrite typed `keysAhead` paste keystrokes pastes that many times;
    // the last one still needs the same landing window the first did.
    var maximumPolls = Math.Min(RestoreMaximumPolls + Math.Max(0, keysAhead), BurstRestoreMaximumPolls);
    // With keysAhead 5, the own budget is 45 polls, which is 2.25 s at 50 ms. It is capped at 300
    // polls, which is 15 s.
    var decision = Restore(currentChangeCount, expectedChangeCount, landed, polls >= maximumPolls);
    if (decision != RestoreDecision.Restore)
      return decision;
    // Past its own budget, an unlanded rewrite keeps the clipboard until the burst cap runs out or
    // the field has been quiet for 10 polls.
    if (landed || polls >= BurstRestoreMaximumPolls || pollsSinceFieldChanged >= BurstQuietPolls)
      return decision;
    return RestoreDecision.KeepWaiting;
  }

  internal enum SelectionPasteStep
  {
    Landed,
    Wait,
    Repaste,
    Stop,
  }

  /// <summary>
  /// What to do next while a selection paste is outstanding: it has landed
  /// once the field changed and carries the rewrite; a field that has not
  /// moved after the first write gets the request written once more.
  /// </summary>
  internal static SelectionPasteStep SelectionStep(string pasted, string field, string fieldBefore, int pollsSinceWrite, int writes, bool canRewrite)
  {
    // The field must both differ from its earlier reading and contain the rewrite. Text that was
    // already present does not count as landed.
    if (field != fieldBefore && PastedTextLanded(pasted, field))
      return SelectionPasteStep.Landed;
    // Only one rewrite is allowed (writes == 1), and only when the field has not moved at all. A
    // changed field may still be mid-paste, and a second paste could duplicate it.
    if (field == fieldBefore && canRewrite && writes == 1 && pollsSinceWrite >= SelectionRepastePolls)
      return SelectionPasteStep.Repaste;
    // Past RestoreMaximumPolls with no landing, waiting stops regardless of how many writes were
    // made.
    if (pollsSinceWrite < RestoreMaximumPolls)
      return SelectionPasteStep.Wait;
    return SelectionPasteStep.Stop;
  }

  /// <summary>Whether the rewrite is in the field.</summary>
  internal static bool PastedTextLanded(string pasted, string field)
  {
    var wanted = WhitespaceSquashed(pasted);
    return wanted.Length > 0 && WhitespaceSquashed(field).Contains(wanted, StringComparison.Ordinal);
  }

  /// <summary>Whether the selection the rewrite was typed over is all that is in the field.</summary>
  internal static bool SelectionCoversWholeField(string selected, string wholeField) =>
    Covered(selected).CanonicallyEqual(Covered(wholeField));

  /// <summary>
  /// Line breaks, BOMs and selection placeholders are removed so that a selection and the whole
  /// field compare by content alone.
  /// </summary>
  private static string Covered(string value) =>
    value.PlaceholderForm()
      .ReplacingOccurrences(ParagraphSuggestionPolicy.ByteOrderMark, "")
      .ReplacingOccurrences(InlineEmojiRepair.SelectionPlaceholder, "")
      .ReplacingOccurrences("\n", "");

  /// <summary>
  /// Comparing a pasted rewrite against the field: the same word break can
  /// arrive as a space, an NBSP, or a stretch of either, and an editor can
  /// add its own zero-width markers — none of that is a different rewrite.
  /// </summary>
  internal static string WhitespaceSquashed(string value)
  {
    var text = new StringBuilder(value.Length);
    var pendingSpace = false;
    foreach (var character in value.Characters())
    {
      if (character is "\uFEFF" or "\u200B")
        continue;
      if (character.IsWhitespace())
      {
        // Leading whitespace never emits a space, because the builder is still empty.
        if (!pendingSpace && text.Length > 0)
          text.Append(' ');
        pendingSpace = true;
        continue;
      }
      text.Append(character);
      pendingSpace = false;
    }
    // At most one space can trail here, but the loop removes it so that trailing whitespace never
    // affects equality.
    while (text.Length > 0 && text[^1] == ' ')
      text.Length -= 1;
    return text.ToString();
  }
}
