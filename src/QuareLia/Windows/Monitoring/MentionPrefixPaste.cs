using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// A field that opens with the page's own mention (a reply's automatic @name, a composer's pills):
/// the mention is kept, and only the text typed after it is deleted and the rewrite pasted there.
/// </summary>
internal static class MentionPrefixPaste
{
    /// <summary>The field as planned, where the typed text after the mention starts, that text, and what replaces it.</summary>
    internal sealed record Plan(string Field, int TypedStart, string Typed, string Body);

    private const char NoBreakSpace = '\u00A0';

    /// <summary>How long the deletion of the typed text is given to show before the paste.</summary>
    private const int DeletePolls = 20;
    private const int DeletePollMilliseconds = 10;

    /// <summary>
    /// The plan for <paramref name="field"/> opening with <paramref name="prefix"/>: null when the
    /// field does not open with it or the rewrite leaves nothing to write after it. A rewrite that
    /// restates the mention has it taken off, since the field keeps its own.
    /// </summary>
    internal static Plan? PlanFor(string field, string prefix, string finalText)
    {
        var mention = prefix.Replace(NoBreakSpace, ' ');
        if (mention.TrimmingWhitespaces().Length == 0) return null;
        // The field is compared with its no-break spaces as spaces; the replacement keeps lengths,
        // so offsets carry over.
        var seen = field.Replace(NoBreakSpace, ' ');
        var start = seen.Length - seen.TrimStart(' ').Length;
        if (!seen[start..].StartsWith(mention, StringComparison.Ordinal)) return null;
        var typedStart = start + mention.Length;
        // The spaces after the mention stay with it.
        while (typedStart < seen.Length && seen[typedStart] == ' ') typedStart++;
        var rewrite = finalText.Replace(NoBreakSpace, ' ').TrimStart(' ');
        var body = rewrite.StartsWith(mention.TrimEnd(' '), StringComparison.Ordinal)
            ? finalText.TrimStart(' ', NoBreakSpace)[mention.TrimEnd(' ').Length..].TrimStart(' ', NoBreakSpace)
            : finalText.TrimStart(' ', NoBreakSpace);
        if (body.Length == 0) return null;
        return new Plan(field, typedStart, field[typedStart..], body);
    }

    /// <summary>The typed text after the mention, in the field's offsets; null when nothing was typed.</summary>
    internal static TextRange? TypedSpan(Plan plan) =>
        plan.Typed.Length > 0 ? new TextRange(plan.TypedStart, plan.Typed.Length) : null;

    internal static EditOutcome Apply(Plan plan, ITextSelection selection, Func<bool> stillFocused,
        IClipboardTransport clipboard, ISynthesizedKeys keys, Action<int> wait, CancellationToken token)
    {
        if (token.IsCancellationRequested || !stillFocused()) return EditOutcome.Rejected;
        if (selection.FieldText() is not { } read) return EditOutcome.Rejected;
        var field = Visible(read);
        var kept = plan.Field[..plan.TypedStart];
        // An earlier write may already have put the rewrite after the mention.
        if (field == Visible(kept + plan.Body)) return EditOutcome.Applied;
        // The field must still be what the plan was made of.
        if (field != Visible(plan.Field)) return EditOutcome.Rejected;
        if (plan.Typed.Length > 0)
        {
            var spans = new SpanSelection(selection, read, wait);
            var selected = spans.SelectVerified(plan.TypedStart, plan.Typed.Length, plan.Typed, false);
            if (!spans.Touched) return EditOutcome.Rejected;
            if (!selected.CanonicallyEqual(SpanSelection.WithoutByteOrderMark(plan.Typed)) || !stillFocused())
            {
                spans.Collapse(read.Length);
                return EditOutcome.FailedOrUnknown;
            }
            keys.Backspace(1);
            // The paste goes after the mention only once the typed text has gone.
            var gone = false;
            for (var poll = 0; poll < DeletePolls && !gone; poll++)
            {
                wait(DeletePollMilliseconds);
                // The spaces after the mention may go with the typed text or stay.
                gone = selection.FieldText() is { } now && Visible(now).TrimEnd(' ') == Visible(kept).TrimEnd(' ');
            }
            if (!gone) return EditOutcome.FailedOrUnknown;
        }
        else if (!selection.Select(read.Length, 0, read))
            return EditOutcome.Rejected;
        if (token.IsCancellationRequested || !stillFocused()) return EditOutcome.FailedOrUnknown;
        return ComposerPaste.PasteAndRestoreWhenLanded(plan.Body,
            () => selection.FieldText() is { } now && ClipboardRoundTrip.PastedTextLanded(plan.Body, now),
            clipboard, keys, wait);
    }

    /// <summary>The field as it shows: no byte order marks, no-break spaces as spaces, no trailing break.</summary>
    private static string Visible(string text) =>
        SpanSelection.WithoutByteOrderMark(text).Replace(NoBreakSpace, ' ').TrimEnd('\n', '\r');
}
