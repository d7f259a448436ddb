using System.Globalization;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;

namespace QuareLia.Windows.Monitoring;

/// Write in one native Word document. Word's own object model replaces the
/// text, one changed span at a time.
internal static class WordDocumentWrite
{
    /// Whether the field's signals spell a Word document.
    internal static bool Supports(AccessibilityFieldSignals signals)
        => WordDocumentText.Spells(signals);

    /// The write as paragraph edits: replacing the origin's paragraph wholesale
    /// would destroy what sits beside it, so minimal spans replace. Null when
    /// this is not the paragraph the read described, and the write falls back
    /// rather than guess where Word's paragraphs stop.
    internal static Plan? PlanFor(WritingContext origin, string finalText)
    {
        // The snapshot must carry Word's own paragraph text; without it there is no raw offset to
        // map the read onto.
        if (origin.Snapshot.WordText is not { } waypoint)
            return null;
        var ownPara = origin.Paragraph.ParagraphRange;
        var ownText = origin.Paragraph.ParagraphText;
        if (waypoint.ParagraphAround(ownPara) is not { } around)
            return null;
        var (paragraphLocation, paragraphText) = around;
        var label = waypoint.LabelLengthAt(ownPara.Location);
        // Maps the read's location into the raw paragraph, then steps past the label. Example: raw
        // 40, paragraph at 30, label 2 gives 12.
        var location = waypoint.ToRaw(ownPara.Location) - paragraphLocation + label;
        // The span must sit after the label, fit inside the paragraph and match the read character
        // for character; otherwise the plan is refused.
        if (location < label || location + ownText.Length > paragraphText.Length ||
            !paragraphText.AsSpan(location, ownText.Length).SequenceEqual(ownText.AsSpan()))
            return null;
        var spans = TextApplicationPolicy.ReplacementSpans(
            new TextRange(0, ownText.Length), ownText, finalText);
        var current = paragraphText;
        var steps = new List<Step>();
        foreach (var span in spans)
        {
            var start = location + span.Location;
            var length = span.Length;
            var replacement = span.Replacement;
            // A label in front of the content is selected together with an edit
            // at the content's start; a pure insertion there takes the first
            // character along so the selection is never empty.
            if (label > 0 && span.Location == 0 && length == 0 && ownText.Length > 0)
            {
                // Takes one whole text element, so a surrogate pair or combining sequence is never
                // split.
                length = StringInfo.GetNextTextElementLength(ownText);
                replacement += ownText[..length];
            }
            // An edit at the content's start widens the selection back over the label, so the
            // label is replaced along with it.
            var selectStart = label > 0 && span.Location == 0 ? start - label : start;
            var selectLength = start + length - selectStart;
            // Each step is computed against the paragraph as the previous steps left it, so
            // offsets stay valid in order.
            var after = current[..start] + replacement + current[(start + length)..];
            steps.Add(new Step(selectStart, selectLength, current.Substring(selectStart, selectLength),
                replacement, current, after));
            current = after;
        }
        // Emptying a labelled paragraph puts the caret before the label; otherwise it lands after
        // the new text.
        var caret = finalText.Length == 0 && label > 0 ? location - label : location + finalText.Length;
        // TextEnd is the original content's end, used to park the caret if a write began but
        // nothing was replaced.
        return new Plan(steps, current, caret, location + ownText.Length);
    }

    internal enum EditKind { Correction, Completion, Rephrase }

    /// Replaces through the open document's own model; more than one span is
    /// grouped under one named undo record so the edit undoes as one. Each
    /// span is selected and its text checked immediately before its write.
    /// Anything unconfirmed after a write began reports FailedOrUnknown.
    internal static EditOutcome Apply(
        WritingContext origin,
        AccessibilityObservation live,
        string finalText,
        EditKind kind,
        CancellationToken token,
        Func<bool> isFocusedField,
        IParagraphSelection selection,
        Func<IWordObjectModel?> openModel,
        Func<WritingContext> readBack)
    {
        if (token.IsCancellationRequested)
            return Rejected("cancelled");
        if (!origin.SameInput(live.Context))
            return Rejected("uia input changed");
        var eligible = kind switch
        {
            EditKind.Completion => origin.IsCompletionReconcileEligible,
            EditKind.Rephrase => origin.IsRephraseEligible,
            _ => origin.IsParagraphApplyEligible,
        };
        if (!eligible || !WritingContext.IsPlainParagraph(finalText))
            return Rejected("ineligible edit");
        if (!isFocusedField())
            return Rejected("focus changed");
        if (selection is null)
            return Rejected("no selection");
        var plan = PlanFor(origin, finalText);
        if (plan is null)
            return Rejected("the paragraph is not where the read put it");
        // No changed spans means the document already holds the final text, so nothing is opened.
        if (plan.Steps.Count == 0)
            return EditOutcome.Applied;

        using var model = openModel();
        if (model is null)
            return Rejected("no object model");
        var wrote = false;
        var replaced = false;
        try
        {
            // A single span is already one undo step in Word; only several spans need the named
            // grouping.
            using var undo = plan.Steps.Count > 1 ? model.BeginUndoRecord("QuareLia") : null;
            foreach (var step in plan.Steps)
            {
                if (token.IsCancellationRequested)
                    return Unconfirmed("cancelled mid-write");
                // Before the first write a failed selection leaves the document untouched and is a
                // clean rejection.
                if (!selection.Select(step.ParagraphBefore, step.SelectStart, step.SelectLength))
                    return wrote ? Unconfirmed("span not selected") : Rejected("span not selected");
                // Selection has moved the host's caret, so from here any failure is reported as
                // unconfirmed.
                wrote = true;
                // Guards against the user typing between the read and this write.
                if (selection.SelectedText() != step.Selected)
                    return Unconfirmed("selected span changed");
                if (!model.ReplaceSelection(step.Replacement))
                    return Unconfirmed("span not replaced");
                replaced = true;
            }
        }
        catch (Exception exception)
        {
            DevelopmentDiagnostics.ErrorLine(
                $"apply unconfirmed: {exception.GetType().Name} " +
                $"(0x{exception.HResult:X8}) after changing the host");
            return EditOutcome.FailedOrUnknown;
        }
        finally
        {
            // The caret was moved but no text changed; it is put back at the paragraph's end
            // rather than left on a stray selection.
            if (wrote && !replaced)
                selection.Select(plan.Steps[0].ParagraphBefore, plan.TextEnd, 0);
        }
        DevelopmentDiagnostics.NoticeLine(
            $"apply: spans={plan.Steps.Count} undo={(plan.Steps.Count < 2 ? "single" : "grouped")}");
        // The caret move is best effort; the read-back below decides the outcome.
        _ = selection.Select(plan.FinalParagraph, plan.Caret, 0);
        return TextApplicationPolicy.MatchesAppliedResult(origin, finalText, readBack())
            ? EditOutcome.Applied
            : Unconfirmed("result differs");
    }

    private static EditOutcome Rejected(string reason)
    {
        DevelopmentDiagnostics.NoticeLine("apply bail: " + reason);
        return EditOutcome.Rejected;
    }

    private static EditOutcome Unconfirmed(string reason)
    {
        DevelopmentDiagnostics.NoticeLine("apply unconfirmed: " + reason);
        return EditOutcome.FailedOrUnknown;
    }

    internal sealed record Step(
        int SelectStart,
        int SelectLength,
        string Selected,
        string Replacement,
        string ParagraphBefore,
        string ParagraphAfter);

    internal sealed record Plan(
        IReadOnlyList<Step> Steps,
        string FinalParagraph,
        int Caret,
        int TextEnd);
}
