using System;
using System.Threading;
using QuareLia.Windows;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Monitoring
{
	/// <summary>
	/// Replaces an edit box that holds only the suggestion paragraph by selecting the field and
	/// deleting it, then pasting.
	///
	/// Bounded: it makes a fixed number of select-all and clear attempts, each judged by observing
	/// what the field holds rather than by counting, and it gives up rather than spin when the field
	/// never empties.
	/// </summary>
	internal static class SelectAllClearPaste
	{
		/// <summary>
		/// Each a fresh select-all and clear attempt, since the delete can occasionally be swallowed by
		/// WebView2's IME.
		/// </summary>
		internal const int Attempts = 4;

		/// <summary>
		/// How long the select-all is given to settle before the clear.
		/// </summary>
		internal const int SelectionSettleMilliseconds = 30;

		/// <summary>
		/// Polls that decide deleted versus undetermined — deliberately not a per-character schedule, so
		/// every poll degrades the same way.
		/// </summary>
		internal const int ClearPolls = 15;

		/// <summary>
		/// 15 polls of 20 ms give about 300 ms per attempt to see the field empty before the
		/// residual backspaces are sent.
		/// </summary>
		internal const int ClearPollMilliseconds = 20;

		/// <summary>
		/// Replaces a whole-content composer with <paramref name="finalText"/>: select everything, clear it,
		/// verify empty, paste. A paragraph that is not the whole field goes through the paragraph paths instead.
		/// </summary>
		internal static EditOutcome Retype(WritingContext origin, string finalText,
				Func<(string Field, int Caret, bool Composing)?> read, string? lastField,
				IClipboardTransport clipboard, ISynthesizedKeys keys, Action<int> wait, CancellationToken token,
				ITextSelection? selection = null)
		{
			// Only a paragraph that starts at 0 and reaches the end of the field uses select-all.
			// A partial paragraph goes through a selection paste when a selection channel exists
			// and the host accepts it, and through backspace-and-paste otherwise.
			if (!IsWholeField(origin.Snapshot.Text, origin.Paragraph!.ParagraphRange))
			{
				if (selection == null || !ParagraphSelectionPaste.Takes(origin.Snapshot))
					return ParagraphBackspacePaste.Apply(origin.Snapshot.Text,
							origin.Snapshot.CaretOffset, origin.Paragraph.ParagraphRange, finalText,
							origin.Host.Apply.MoveToParagraphEndBeforeDelete,
							clipboard, keys, FieldCaret, wait, token);
				return ParagraphSelectionPaste.Apply(origin.Snapshot.Text,
						origin.Snapshot.CaretOffset, origin.Paragraph.ParagraphRange, finalText,
						origin.Host.Apply.MoveToParagraphEndBeforeDelete, selection,
						clipboard, keys, FieldCaret, wait, token);
			}

			ParagraphBackspacePaste.FieldCaret? FieldCaret() =>
					read() is { } current ? new ParagraphBackspacePaste.FieldCaret(current.Field, current.Caret) : null;

			bool FieldIsEmpty()
			{
				if (read() is not { } current)
					return false;
				// A field still in IME composition counts as empty. An unreadable field never
				// does.
				return current.Composing || ProactiveComposerWrite.IsEmptyDraft(current.Field);
			}

			string FieldContent()
			{
				var cons = read();
				var field = cons?.Field;
				// When the read fails, the last known content is used, so the residual count is
				// not lost.
				field ??= lastField;
				lastField = field;
				return field;
			}
			return Apply(finalText, FieldContent, FieldIsEmpty, clipboard, keys, wait, token);
		}

		/// <summary>
		/// Seam kept separate from <see cref="Retype"/> so the field read and the delete can be simulated
		/// without a live accessibility tree.
		/// </summary>
		internal static EditOutcome Apply(string text, Func<string> fieldText, Func<bool> isEmpty,
				IClipboardTransport clipboard, ISynthesizedKeys keys, Action<int> wait, CancellationToken token)
		{
			// An empty replacement would only delete the field, so it is rejected before any keys
			// are sent.
			if (text.Length == 0 || token.IsCancellationRequested)
				return EditOutcome.Rejected;

			var deleted = false;
			for (var attempt = 0; attempt < Attempts && !deleted; attempt++)
			{
				keys.SelectAll();
				wait(SelectionSettleMilliseconds);
				keys.Backspace(1);
				for (var poll = 0; poll < ClearPolls; poll++)
				{
					wait(ClearPollMilliseconds);
					if (isEmpty())
					{
						deleted = true;
						break;
					}
				}
				if (deleted)
					break;

				// A field that settles short of empty: backspace the characters that remain and poll
				// in proportion to them.
				var residual = Characters(fieldText());
				if (residual > 0)
					keys.Backspace(residual);
				// The tail poll scales with what remains but is clamped to between 15 and 400
				// polls. For example, 2,000 residual characters give 200 polls, about 4 s.
				var tail = Math.Min(400, Math.Max(ClearPolls, residual / 10));
				for (var poll = 0; poll < tail; poll++)
				{
					wait(ClearPollMilliseconds);
					if (isEmpty())
					{
						deleted = true;
						break;
					}
				}
			}
			if (!deleted)
			{
				DevelopmentDiagnostics.Skipped("apply", "select_all_clear_never_emptied_the_field");
				return EditOutcome.FailedOrUnknown;
			}

			// The paste counts as landed once the field is no longer empty.
			return ComposerPaste.PasteAndRestoreWhenLanded(text, () => !isEmpty(), clipboard, keys, wait);
		}

		/// <summary>
		/// Length in the unit the backspaces were sent in — the same
		/// <c>QuareLia.Windows.LLM.SwiftText</c> count, so the count and the work agree on what one key deletes.
		/// </summary>
		internal static int Characters(string field)
		{
			// The byte-order mark and surrounding whitespace are dropped first, so characters that
			// backspaces would not need to delete are not counted.
			var withoutBOM = SwiftText.ReplacingOccurrences(field, ParagraphSuggestionPolicy.ByteOrderMark, "");
			return SwiftText.Count(SwiftText.TrimmingWhitespacesAndNewlines(withoutBOM));
		}

		/// <summary>
		/// Whether a span covers every character the field holds.
		/// </summary>
		internal static bool IsWholeField(string field,
				TextRange paragraph) => paragraph.Location == 0 && (paragraph.Location + paragraph.Length >= field.Length);
	}
}
