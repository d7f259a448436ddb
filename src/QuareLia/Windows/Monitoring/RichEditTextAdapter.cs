using System;
using System.Threading;
using QuareLia.Windows;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;

namespace QuareLia.Windows.Monitoring
{
	/// <summary>
	/// Applies a staged rewrite to a <c>RichEditD2DPT</c> field through the control's native selection and
	/// replace calls instead of selecting text and typing over it.
	///
	/// Why: the keyboard path depends on what the application does with its own input events, which no
	/// window message, composition API or UI Automation request can change. Removing that step removes
	/// the problem rather than compensating for it, and the verified field handle still cannot be mistaken
	/// for another field.
	/// </summary>
	internal static class RichEditTextAdapter
	{
		/// <summary>
		/// Production channel for the native selection, replace and undo-group calls; tests pass
		/// their own transport through ApplyForTesting instead.
		/// </summary>
		private static readonly IRichEditTransport Native = new Win32RichEditTransport();

		/// <summary>
		/// Fallback used only when the native write ends as FailedOrUnknown; tests may pass null to
		/// turn the fallback off.
		/// </summary>
		private static readonly IParagraphRepaste RealRepaste = new ParagraphRepaste();

		/// <summary>
		/// Ordinal and case-sensitive, so only this exact window class name is handled here.
		/// </summary>
		internal static bool Supports(AccessibilityFieldSignals signals) =>
				string.Equals( signals.ClassName , "RichEditD2DPT", StringComparison.Ordinal);

		/// <summary>
		/// Whether the field may accept a write right now.
		///
		/// Always <see cref="CompositionState.Unknown"/>. The caller
		/// must decline rather than treat that as "clear".
		/// </summary>
		internal static CompositionState Composition(nint fieldHandle) =>
				CompositionState.Unknown;

		/// <summary>
		/// The three Apply overloads differ only in which eligibility flag ApplyReplacement checks:
		/// correction, completion or rephrase.
		/// </summary>
		internal static EditOutcome Apply(AccessibilityReader source, AccessibilityObservation live,
				ParagraphEdit edit, CancellationToken token, bool focused = true) =>
				ApplyReplacement(new FieldAccess( source, focused),
						live, edit.LiveOrigin, edit.FinalText, EditKind.Correction, token, Native, RealRepaste);

		internal static EditOutcome Apply(AccessibilityReader source, AccessibilityObservation live,
				CompletionEdit edit, CancellationToken token, bool focused = true) =>
				ApplyReplacement(new FieldAccess( source, focused),
						live, edit.LiveOrigin, edit.FinalText, EditKind.Completion, token, Native, RealRepaste);

		internal static EditOutcome Apply(AccessibilityReader source, AccessibilityObservation live,
				RephraseEdit edit, CancellationToken token, bool focused = true) =>
				ApplyReplacement(new FieldAccess( source, focused),
						live, edit.LiveOrigin, edit.FinalText, EditKind.Rephrase, token, Native, RealRepaste);

		/// <summary>
		/// Seams across the two things a test cannot supply in-process: the accessibility tree and the
		/// native selection/insert channel. Both touch another process's heap and the last
		/// foreground window, which would make a mistake non-reversible on the developer's desktop.
		///
		/// Internal rather than public so the suite can reach it through
		/// <c>InternalsVisibleTo</c> without making that overload public.
		/// </summary>
		internal static EditOutcome ApplyForTesting(AccessibilityReader source, AccessibilityObservation live,
				ParagraphEdit edit, CancellationToken token, IRichEditTransport transport, bool focused = true,
				IParagraphRepaste repaste = null) =>
				ApplyReplacement(new FieldAccess( source, focused),
						live, edit.LiveOrigin, edit.FinalText, EditKind.Correction, token, transport, repaste);

		internal static EditOutcome ApplyForTesting(AccessibilityReader source, AccessibilityObservation live,
				CompletionEdit edit, CancellationToken token, IRichEditTransport transport, bool focused = true,
				IParagraphRepaste repaste = null) =>
				ApplyReplacement(new FieldAccess( source, focused),
						live, edit.LiveOrigin, edit.FinalText, EditKind.Completion, token, transport, repaste);

		internal static EditOutcome ApplyForTesting(AccessibilityReader source, AccessibilityObservation live,
				RephraseEdit edit, CancellationToken token, IRichEditTransport transport, bool focused = true,
				IParagraphRepaste repaste = null) =>
				ApplyReplacement(new FieldAccess( source, focused),
						live, edit.LiveOrigin, edit.FinalText, EditKind.Rephrase, token, transport, repaste);

		/// <summary>
		/// Checks run cheapest first, and every one before the first native write returns Rejected,
		/// meaning the host is untouched. Only failures after the write begins are FailedOrUnknown.
		/// </summary>
		private static EditOutcome ApplyReplacement(FieldAccess source, AccessibilityObservation live,
				WritingContext origin, string finalText, EditKind kind, CancellationToken token,
				IRichEditTransport transport, IParagraphRepaste repaste)
		{
			var field = live.NativeFieldHandle;
			if (token.IsCancellationRequested)
				return Rejected( "cancelled");

			// Cheap precondition before the two UIA round trips the write needs: if the field has already
			// moved on there is nothing to gain by verifying geometry and provenance against it.
			if (!origin.SameInput(live.Context))
				return Rejected( "uia_input_changed");

			// Corrections and any kind not listed fall back to the paragraph-apply flag.
			var eligible = kind switch
			{
				EditKind.Completion => origin.IsCompletionReconcileEligible,
				EditKind.Rephrase => origin.IsRephraseEligible,
				_ => origin.IsParagraphApplyEligible,
			};
			if (!eligible || !WritingContext.IsPlainParagraph(finalText))
				return Rejected( "ineligible_edit");

			// The reason logged depends on the mode: a focused read that lost its field means
			// focus moved, and an unfocused read means the handle now points somewhere else.
			if (!source.IsField(origin, field))
				return Rejected( source.Focused ? "focus_changed" : "field_changed");

			// The write needs absolute offsets for both the paragraph and the original selection,
			// because the selection is put back if nothing gets replaced.
			if (TextApplicationPolicy.AbsoluteParagraphRange(origin) is not { } paragraph ||
					origin.Snapshot.AbsoluteSelectionStart is not { } selectionStart ||
					origin.Snapshot.AbsoluteSelectionEnd is not { } selectionEnd)
				return Rejected( "host_offsets_unavailable");

			if (!transport.TryReadSelection(field, out var start, out var end))
				return Rejected( "native_selection_unavailable");

			// The native selection must equal the one captured in the snapshot. The logged actual
			// length is unchecked, so a reversed selection prints a negative or wrapped number
			// instead of throwing.
			if (!TextApplicationPolicy.MatchesNativeSelection(origin, start, end))
				return Rejected( "native_selection_changed",
						$"expected={origin.Snapshot.AbsoluteSelectionStart}+{origin.Snapshot.SelectionLength} " +
						$"actual={start}+{unchecked(end - start)}");

			// Closes the control's current typing group before the write. If that fails, the
			// method returns with nothing changed.
			if (!transport.StopGroupTyping(field))
				return EditOutcome.Rejected;

			// A second read after StopGroupTyping, because the field may have changed during the
			// native round trips above.
			var fresh = source.Read(origin, field);
			if (token.IsCancellationRequested || !source.IsField(origin, field) || !origin.SameInput(fresh.Context))
				return EditOutcome.Rejected;

			EditOutcome outcome;
			try
			{
				outcome = Write(source, origin, finalText, token, transport, field, paragraph, selectionStart, selectionEnd);
			}
			catch (Exception exception)
			{
				DevelopmentDiagnostics.ErrorLine("apply unconfirmed: " + exception.GetType().Name +
						$" (0x{unchecked((uint)exception.HResult):X8}) after changing the host");
				outcome = EditOutcome.FailedOrUnknown;
			}
			// Only an unconfirmed write is retried. Applied and Rejected return as they are, and a
			// null repaste turns the retry off.
			if (outcome != EditOutcome.FailedOrUnknown || repaste == null)
				return outcome;
			return Repaste(source, origin, finalText, token, transport, field, repaste);
		}

		private static EditOutcome Repaste(FieldAccess source, WritingContext origin, string finalText,
				CancellationToken token, IRichEditTransport transport, nint field, IParagraphRepaste repaste)
		{
			// The retry sends synthesized input, so it needs the field to still have focus. An
			// unfocused observation never retries.
			if (token.IsCancellationRequested || !source.IsField(origin, field) || !source.Focused)
				return EditOutcome.FailedOrUnknown;
			var context = source.Read(origin, field).Context;
			if (context?.Paragraph is not { } paragraph)
				return EditOutcome.FailedOrUnknown;
			// Paragraph offsets are relative to the document offset, so with an offset of 40 and a
			// paragraph at 5 the absolute start is 45. A missing offset counts as 0.
			var offset = context.Snapshot.DocumentOffset ?? 0;
			var selection = transport.TryReadSelection(field, out var start, out var end)
					? new TextRange(start, unchecked(end - start)) : (TextRange?)null;
			var select = ParagraphSelectPaste.Select(
					new TextRange(offset + paragraph.ParagraphRange.Location, paragraph.ParagraphRange.Length),
					context.Snapshot.AbsoluteCaretOffset ?? offset, selection);
			DevelopmentDiagnostics.NoticeLine("apply: retrying the paragraph as a select and paste " +
					$"(right={select.Forward} shiftLeft={select.Backward})");
			return repaste.Apply(finalText, select, () => source.Read(origin, field).Snapshot?.Text ?? "", token);
		}

		/// <summary>Arrives with the exact absolute paragraph range.</summary>
		private static EditOutcome Write(FieldAccess source, WritingContext origin, string finalText,
				CancellationToken token, IRichEditTransport transport, nint field, TextRange range,
				int originSelectionStart, int originSelectionEnd)
		{
			// Selects the whole paragraph first so the prepared-selection check can compare it
			// against the accessibility view before any text changes.
			if (!transport.SetSelection(field, range.Location, range.End))
				return Unconfirmed("paragraph_not_selected");

			var replacement = range;
			var replaced = false;
			try
			{
				var selected = source.Read(origin, field);
				if (token.IsCancellationRequested || !source.IsField(origin, field) ||
						!TextApplicationPolicy.MatchesPreparedSelection(origin, selected.Context) ||
						!transport.TryReadSelection(field, out var start, out var end) || start != range.Location ||
						end != range.End)
					return Unconfirmed("selected_paragraph_changed");
				if (token.IsCancellationRequested || !source.IsField(origin, field))
					return Unconfirmed("cancelled_after_selecting");

				// The rewrite is split into spans so only the changed parts are replaced. With
				// more than one span they are wrapped in a single undo group, so one undo reverts
				// them all, when the transport offers one.
				var replacementSpans =
						TextApplicationPolicy.ReplacementSpans(range, origin.Paragraph!.ParagraphText, finalText);
				var undoGroup =
						(replacementSpans.Count > 1) ? transport.BeginUndoGroup(field) : null;
				try
				{
					foreach (var item in replacementSpans)
					{
						// Each span is selected and read back before it is replaced. A mismatch
						// stops at once, and earlier spans stay replaced.
						if (!transport.SetSelection(field, item.Location, item.End))
							return Unconfirmed("span_not_selected");
						// Tracks the last selection set, so the finally block can tell whether the
						// control still shows a selection this method made.
						replacement = new TextRange(item.Location, item.Length);
						if (!transport.TryReadSelection(field, out var start2, out var end2) || start2 != item.Location ||
								end2 != item.End)
							return Unconfirmed("selected_span_changed");
						if (!transport.ReplaceSelection(field, item.Replacement))
							return Unconfirmed("span_not_replaced");
						replaced = true;
					}
				}
				finally
				{
					undoGroup?.Dispose();
				}

				DevelopmentDiagnostics.NoticeLine(
						$"apply: spans={replacementSpans.Count} undo=" +
						((replacementSpans.Count < 2) ? "single" : ((undoGroup == null) ? "per_span" : "grouped")));

				// Moves the caret to the end of the new text. The length is in UTF-16 units, which
				// is the same unit the ranges use.
				var caret = range.Location + finalText.Length;
				transport.SetSelection(field, caret, caret);
				transport.StopGroupTyping(field);
				var result = source.Read(origin, field);
				return TextApplicationPolicy.MatchesAppliedResult(origin, finalText, result.Context)
						? EditOutcome.Applied : Unconfirmed( "result_differs");
			}
			finally
			{
				// If nothing was replaced and the field still shows this method's selection, the
				// user's original selection is put back. A selection the user has changed is left
				// alone.
				if (!replaced && source.IsField(origin, field) &&
						transport.TryReadSelection(field, out var start3, out var end3) && start3 == replacement.Location &&
						end3 == replacement.End)
					transport.SetSelection(field, originSelectionStart, originSelectionEnd);
			}
		}

		/// <summary>
		/// The one line that says why a write declined, so the next failure can be read off the console
		/// rather than re-derived from a stack of guesses.
		/// </summary>
		private static EditOutcome Rejected(string reason, string? details = null)
		{
			DevelopmentDiagnostics.NoticeLine("apply bail: " + reason.Replace('_', ' ') +
					(details == null ? "" : " (" + details + ")"));
			return EditOutcome.Rejected;
		}

		private static EditOutcome Unconfirmed(string reason)
		{
			DevelopmentDiagnostics.NoticeLine("apply unconfirmed: " + reason.Replace('_', ' '));
			return EditOutcome.FailedOrUnknown;
		}

		private readonly record struct FieldAccess(AccessibilityReader Source, bool Focused)
		{
			/// <summary>
			/// In focused mode the current focus is read. Otherwise the snapshot is re-targeted at
			/// the verified handle.
			/// </summary>
			internal AccessibilityObservation Read(WritingContext origin, nint field) => this.Focused
					? this.Source.Read()
					: this.Source.ReadField(origin.Snapshot with { NativeFieldHandle = field });

			internal bool IsField(WritingContext origin, nint field) => this.Focused
					? this.Source.IsFocusedField(origin.Snapshot, field) : this.Source.IsField(origin.Snapshot, field);
		}

		private enum EditKind
		{
			Correction,
			Completion,
			Rephrase,
		}
	}
}
