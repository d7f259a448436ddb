using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Controller;

/// <summary>What a platform tells the shared dispatcher about the text field at a moment.</summary>
public sealed record CaretProfile(
    bool TolerateCaretLagTail = false,
    bool AppendSpaceAtNewlineEnd = true,
    bool AxValueSplitsInlineEmoji = false,
    bool AxValueSpellsInlineEmojiShortcode = false,
    bool AxValueDropsBlockNewlines = false,
    bool AxValueOmitsInlineEmoji = false,
    bool AxSelectionDropsBlockNewlines = false)
{
    /// <summary>Default or unspecified: do not tolerate caret lag; append a space at newline end.</summary>
    public static CaretProfile Default { get; } = new();
}

/// <summary>What a platform read of a field says, with the caret in the middle.</summary>
public sealed record CaretRead(string Before, string After, CaretProfile Caret)
{
    /// <summary>
    /// The text before the caret, as the draft to continue.
    ///
    /// <para>
    /// When the platform may report the caret one keystroke late, the whitespace character
    /// right after the caret (a newline counts as a space) or the single word that ends the
    /// current line is added back to <see cref="Before"/>.
    /// </para>
    /// </summary>
    public string CompletionDraft
    {
        get
        {
            // With no text before the caret there is nothing to continue, and with no text after
            // it there is no lagged keystroke to take back.
            if (Before.Length == 0 || !Caret.TolerateCaretLagTail || After.Length == 0)
            {
                return Before;
            }

            // Characters() yields whole text elements, so a surrogate pair or combining sequence
            // is one entry, not a split UTF-16 unit.
            var first = After.Characters()[0];
            if (first.IsWhitespace())
            {
                // A draft already ending at a word boundary gains nothing from the lagged
                // whitespace, so it stays unchanged.
                if (SuggestionEngine.DraftEndsAtWordBoundary(Before))
                {
                    return Before;
                }

                if (first.IsNewline() && !Caret.AppendSpaceAtNewlineEnd)
                {
                    return Before;
                }

                // A lagged newline becomes a space so the draft keeps to its line; "Hello"
                // followed by "\nWorld" yields "Hello ".
                return Before + (first.IsNewline() ? " " : first);
            }

            // Only the current line is read; a lag word on a following line is never taken into
            // the draft.
            var restOfLine = RestOfLine(After);
            var lagWord = restOfLine.TakeWhile(c => !c.IsWhitespace()).ToArray();
            if (lagWord.Length == 0)
            {
                return Before;
            }

            // The word counts as lag only when it ends the line, with nothing but whitespace after
            // it; otherwise the caret is taken to sit mid-line.
            if (!restOfLine.Skip(lagWord.Length).All(c => c.IsWhitespace()))
            {
                return Before;
            }

            // The whole rest of line, trailing whitespace included, is appended, so the draft can
            // grow by more than the word.
            return Before + string.Concat(restOfLine);
        }
    }

    /// <summary>The caret is in the middle of a paragraph.</summary>
    public bool IsMidParagraphEdit
    {
        get
        {
            if (Before.Length == 0)
            {
                return false;
            }

            // Only the current line matters: text on later lines never makes this a mid-paragraph
            // edit.
            IEnumerable<string> restOfLine = RestOfLine(After);
            if (Caret.TolerateCaretLagTail)
            {
                // With lag tolerated, the first word after the caret may be the keystroke just
                // typed, so it does not count as following text.
                restOfLine = restOfLine.SkipWhile(c => !c.IsWhitespace());
            }

            return restOfLine.Any(c => !c.IsWhitespace());
        }
    }

    public string DiagnosticSummary
    {
        get
        {
            var draft = CompletionDraft;
            return
                $"beforeLen={Before.Count()} afterLen={After.Count()} " +
                $"draftLen={draft.Count()} caretLag={Caret.TolerateCaretLagTail} " +
                $"midPara={IsMidParagraphEdit} " +
                $"rawBoundary={SuggestionEngine.DraftEndsAtWordBoundary(Before)} " +
                $"effectiveBoundary={SuggestionEngine.DraftEndsAtWordBoundary(draft)} " +
                $"beforeTail=\"{Preview(Before.Suffix(40))}\" " +
                $"afterHead=\"{Preview(After.Prefix(40))}\" " +
                $"draftTail=\"{Preview(draft.Suffix(40))}\"";
        }
    }

    /// <summary>
    /// Lines end at the first newline element; a "\r\n" pair counts as one element.
    /// </summary>
    private static string[] RestOfLine(string text) =>
        [.. text.Characters().TakeWhile(c => !c.IsNewline())];

    /// <summary>
    /// Control and host characters are shown escaped so the summary stays on one log line.
    /// </summary>
    private static string Preview(string text) =>
        text.Replace("\r", "\\r", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal)
            .Replace("\t", "\\t", StringComparison.Ordinal)
            .Replace(ParagraphSuggestionPolicy.ByteOrderMark, "[BOM]", StringComparison.Ordinal)
            .Replace(ParagraphSuggestionPolicy.ObjectReplacement, "[OBJ]", StringComparison.Ordinal);
}

/// <summary>Policy for paragraph continuation shown at the mouse pointer.</summary>
public static class ParagraphSuggestionPolicy
{
    internal static readonly string ByteOrderMark = '\uFEFF'.ToString();
    internal static readonly string ObjectReplacement = '\uFFFC'.ToString();

    public const int AfterCaretCap = 600;

    public static CaretRead CaretSplit(this string text, int caret, CaretProfile caretProfile)
    {
        // A negative caret is read as the start of the field.
        caret = Math.Max(0, caret);
        // The long addition keeps caret plus the cap from overflowing near int.MaxValue; at most
        // AfterCaretCap characters past the caret are read.
        var fullText = Strip(
            text[..(int)Math.Min(text.Length, caret + (long)AfterCaretCap)]);
        // When the kept slice strips to nothing, the whole text is stripped instead.
        if (fullText.Length == 0)
        {
            fullText = Strip(text);
        }

        // Stripping can shorten the text, so the caret moves back by the characters stripped
        // before it and is clamped to the stripped length.
        var strippedCaret = Strip(text[..Math.Min(text.Length, caret)]).Length;
        var boundedCaret = Math.Min(strippedCaret, fullText.Length);
        return new CaretRead(
            fullText[..boundedCaret],
            fullText[boundedCaret..].Prefix(AfterCaretCap),
            caretProfile);
    }

    /// <summary>
    /// (paragraph, document without the current paragraph) built from the completion draft
    /// and the text after the caret, with any lag tail taken into the draft removed from the
    /// after-caret text; null when the paragraph is blank.
    /// </summary>
    public static (string Paragraph, string Document)? DocumentContinuationInput(CaretRead caretRead)
    {
        var draft = caretRead.CompletionDraft;
        // Characters the draft gained beyond Before are the lag tail taken from After, and are
        // dropped from it so they are not counted twice.
        var lagLength = Math.Max(0, draft.Length - caretRead.Before.Length);
        var after = lagLength > 0
            ? caretRead.After[Math.Min(lagLength, caretRead.After.Length)..]
            : caretRead.After;
        var (start, paragraph, _) = SuggestionEngine.CurrentParagraph(draft, draft.Length);
        if (paragraph.TrimmingWhitespacesAndNewlines().Length == 0)
        {
            return null;
        }

        // The document is the text before the current paragraph joined with the after-caret text,
        // leaving a gap where the paragraph is continued.
        var document = draft[..start] + after;
        return (paragraph, document);
    }

    /// <summary>Electron editors can normalize document line separators to LF.</summary>
    public static string WithLineFeeds(string text) =>
        text.Contains('\r')
            ? text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n')
            : text;

    /// <summary>Application-provided broad context, or the caret-length fallback.</summary>
    public static string DocumentBackgroundContext(string providerContext, string fallback, bool hasProvider) =>
        hasProvider && providerContext.TrimmingWhitespacesAndNewlines().Length > 0
            ? providerContext
            : fallback;

    /// <summary>
    /// The completion draft; when its current paragraph is blank and snapping is asked for,
    /// the text before a blank line the caret overshot instead.
    /// </summary>
    public static string ChatCompletionDraft(CaretRead caretRead, bool snapTrailingBlankLineOvershoot)
    {
        var draft = caretRead.CompletionDraft;
        if (ParagraphIsEmpty(draft))
        {
            // A caret overshot into a blank line falls back to the paragraph above; when no such
            // paragraph exists, the blank draft is kept.
            var snapped = SnappedTrailingBlankLineOvershoot(draft, caretRead.After, snapTrailingBlankLineOvershoot);
            if (snapped != null)
            {
                return snapped;
            }
        }

        return draft;
    }

    /// <summary>
    /// The text before the caret without its trailing newlines, when the caret sits inside a
    /// blank line run of at least two newlines and a paragraph precedes it; otherwise null.
    /// </summary>
    public static string? SnappedTrailingBlankLineOvershoot(string beforeCaret, string afterCaret, bool snapTrailingBlankLineOvershoot)
    {
        if (!snapTrailingBlankLineOvershoot)
        {
            return null;
        }

        var after = afterCaret.Characters();
        if (after.Length == 0 || !after[0].IsNewline())
        {
            return null;
        }

        var before = beforeCaret.Characters();
        var end = before.Length;
        while (end > 0 && before[end - 1].IsNewline())
        {
            end--;
        }

        var newlinesBefore = before.Length - end;
        var newlinesAfter = after.TakeWhile(c => c.IsNewline()).Count();
        // At least one newline must be before the caret, and the run must hold two or more in all;
        // a single trailing newline is a plain line break.
        if (newlinesBefore < 1 || newlinesBefore + newlinesAfter < 2)
        {
            return null;
        }

        var snapped = string.Concat(before[..end]);
        // Null when removing the newlines still leaves no paragraph.
        return ParagraphIsEmpty(snapped) ? null : snapped;
    }

    /// <summary>
    /// A requested (not proactive) continuation is skipped when the paragraph before the
    /// caret is blank.
    /// </summary>
    public static bool ShouldSkipBlankContinuation(string beforeCaret, bool isProactive) =>
        !isProactive && ParagraphIsEmpty(beforeCaret);

    internal static bool ParagraphIsEmpty(string beforeCaret)
    {
        var (_, paragraph, _) = SuggestionEngine.CurrentParagraph(beforeCaret, beforeCaret.Length);
        return paragraph.TrimmingWhitespacesAndNewlines().Length == 0;
    }

    private static string Strip(string text)
    {
        // The placeholder is split around so stripping host characters never touches it.
        if (!text.Contains(InlineEmojiRepair.UnresolvedImagePlaceholder, StringComparison.Ordinal))
        {
            return StripHostCharacters(text);
        }

        return string.Join(
            InlineEmojiRepair.UnresolvedImagePlaceholder,
            text.Split(InlineEmojiRepair.UnresolvedImagePlaceholder, StringSplitOptions.None).Select(StripHostCharacters));
    }

    private static string StripHostCharacters(string text)
    {
        var without = Removing(Removing(text, ByteOrderMark), ObjectReplacement);
        return without;
    }

    private static string Removing(string text, string find) =>
        !text.Contains(find, StringComparison.Ordinal)
            ? text
            : text.ReplacingOccurrences(find, "");
}
