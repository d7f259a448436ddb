using System.Text;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Monitoring;

/// The per-app ways an edited selection is put back on the clipboard as it was copied. Stateless — everything it does is a projection of the host, the copied
/// selection, or the fix.
internal static class SelectionFormat
{
    internal static SelectionHost HostFor(TextSnapshot snapshot) => new(
        AppContextRegistry.HostProfile(snapshot).Apply,
        AppContextRegistry.RichParagraphHtmlTelegramMarkup(snapshot),
        OneNoteParagraphPaste.Supports(snapshot.FieldSignals),
        AppContextRegistry.Profile(snapshot).Selection.PasteBlankLinesAsBlocks);

    /// Whether the copy, as this host works it, is worth taking now that it must be reformatted — one caused by the edit, not the host's standing diet, so an
    /// unrelated rich copy is left as copied.
    internal static bool UsesCopy(SelectionHost host, string replacement = "") => host.OneNotePage ||
        host.Apply?.RichReplaceViaClipboardDelta == true || host.Apply?.RichReplaceViaSignalWebData == true ||
        host.Apply?.RichReplaceViaNotionWebData == true || host.Apply?.ReconstructInlineFormat == true ||
        host.Apply?.DocsParagraphHtmlPaste == true ||
        host.Apply?.RichParagraphViaHtmlClipboard == true || host.Apply?.RichReplaceViaHtmlClipboard == true ||
        host.Apply?.MarkdownClipboardTransplant == true || host.Apply?.ProseMirrorParagraphPaste == true ||
        (host.PasteBlankLinesAsBlocks && HasBlankLine(replacement));

    /// The copy's text as the app copies it: a block-per-line app copies its own paragraphs, everywhere else the plain text is what was copied.
    internal static string CopiedText(CopiedSelection copied, ApplyProfile apply)
    {
        // Notion's block copy is read as the selected blocks joined by newlines; failing that,
        // when native runs parse, the HTML fragment's text is used. Otherwise the checks below
        // apply.
        if (apply.RichReplaceViaNotionWebData && copied.CustomData is { } notionCopy)
        {
            if (NotionRichText.SelectedBlockTexts(notionCopy) is { } blocks) return string.Join("\n", blocks);
            if (NotionRichText.NativeRuns(notionCopy) != null && ClipboardHtml.Fragment(copied.Html) is { } fragment) return NotionRichText.PlainText(fragment);
        }
        if (apply.CopiedPlainIsHtml) return NotionRichText.PlainText(copied.Plain);
        if (apply.CopiedPlainDoublesParagraphBreaks && ClipboardHtml.Fragment(copied.Html) is { } source) return ParagraphText(source);
        return copied.Plain;
    }

    /// The selection as the plain clipboard replaces it: spans a plain copy dropped are reapplied, the rest is the correction.
    internal static string PlainReplacement(string selected, string replacement, ApplyProfile apply) =>
        apply.PlainInPlaceSpanReplace ? DiscordMarkdown.ReapplySelectionFormatting(selected, replacement) : replacement;

    /// Whether the copy was of the app's selection, what could make the plain copy misleading.
    internal static bool CopyIsSelection(CopiedSelection copied, string selected, bool fieldReported, ApplyProfile apply)
    {
        var copiedPlain = CopiedText(copied, apply);
        // An exact match is enough; the looser Markdown transplant or paragraph check is used only
        // when the field itself reported the selection.
        return RephraseSelection.SameText(copiedPlain, selected) || (fieldReported && (apply.MarkdownClipboardTransplant
            ? ObsidianMarkdown.Transplant(copiedPlain, selected, selected) != null
            : CanvasParagraphPaste.CopyIsParagraph(copiedPlain, selected)));
    }

    /// What puts the edited selection back on the clipboard, trying in order the ways each app's copy is rebuilt, a plain copy otherwise: OneNote's copied HTML
    /// is patched; Slack's and Signal's web custom data is patched through their codecs; Notion's native custom data is patched through its codec; the copied
    /// HTML fragment is rebuilt around the edit for hosts that read HTML; Discord's and Obsidian's Markdown copies take the edit into their source; a ProseMirror
    /// copy gets the edit back as paragraphs carrying the copied slice.
    internal static SelectionPayload Payload(CopiedSelection copied, string replacement, string analyzed, SelectionHost host, bool docsDocumentBody = false)
    {
        var plain = new SelectionPayload(replacement);
        var apply = host.Apply;
        var fragment = ClipboardHtml.Fragment(copied.Html) ?? "";
        // OneNote is checked first because a OneNote page is handled by patching the HTML whatever
        // the apply profile says; when patching fails, plain text is used.
        if (host.OneNotePage)
        {
            var html = OneNoteClipboardHtml.Patched(copied.Html, copied.Plain, replacement);
            return html == null ? plain : plain with { Html = html };
        }
        if (apply.RichReplaceViaClipboardDelta || apply.RichReplaceViaSignalWebData)
        {
            // Without custom data there is nothing for the codec to patch, so the edit goes back
            // as plain text.
            if (copied.CustomData is not { } webData) return plain;
            var patchedSpan = apply.RichReplaceViaClipboardDelta ? SlackDelta.PatchedSpanWebCustomData(webData, replacement) : SignalRichText.PatchedSpanWebCustomData(webData, replacement);
            return patchedSpan == null ? plain : WebData(copied, patchedSpan, plain);
        }
        // A Notion copy of blocks is patched block by block and lands as the replacement's lines; one covering whole blocks goes back empty.
        if (apply.RichReplaceViaNotionWebData && copied.CustomData is { } notionSelectionData && NotionRichText.CopiesBlocks(notionSelectionData))
        {
            // Copying whole blocks returns an empty payload rather than the replacement.
            if (NotionRichText.CopiesWholeBlocks(notionSelectionData)) return new SelectionPayload("");
            if (NotionRichText.PatchedBlocksWebCustomData(notionSelectionData, replacement) is not { } patchedSelection) return plain;
            return WebData(copied, patchedSelection, plain) with { LandsAsLines = replacement.Split('\n') };
        }
        // Any other Notion copy is patched through the codec as a whole.
        if (apply.RichReplaceViaNotionWebData && copied.CustomData is { } notionData &&
            NotionRichText.PatchedWebCustomData(notionData, replacement, analyzed) is { } patched)
            return WebData(copied, patched, plain);
        if (apply.ReconstructInlineFormat)
            return Built(NotionRichText.ReformattedHtml(fragment, replacement, false, false), null);
        if (apply.DocsParagraphHtmlPaste)
            return Built(RichRunHtml.ReformattedHtmlExplicit(fragment, replacement, unhighlightedBackground: "#ffffff", preserveMovedTokens: docsDocumentBody), null);
        if (apply.RichParagraphViaHtmlClipboard)
        {
            var html = host.TelegramMarkup ? TelegramWebRichText.ReformattedHtml(fragment, replacement)
                : apply.RichParagraphHtmlExplicitStyles ? RichRunHtml.ReformattedHtmlExplicit(fragment, replacement)
                : NotionRichText.ReformattedHtml(fragment, replacement, true, true);
            // When the HTML cannot be rebuilt, the blank-line fallback is tried before plain text;
            // copied source markers are kept only for the explicit-style rebuild.
            return html == null ? BlankLineOrPlain() : Built(html, apply.RichParagraphHtmlExplicitStyles ? copied.SourceMarkers : null);
        }
        if (apply.RichReplaceViaHtmlClipboard)
            return RichRunHtml.ReformattedHtml(fragment, replacement) is { } runHtml ? Built(runHtml, null) : BlankLineOrPlain();
        if (apply.PlainInPlaceSpanReplace)
            return new SelectionPayload(DiscordMarkdown.ReapplySelectionFormatting(copied.Plain, replacement));
        if (apply.MarkdownClipboardTransplant)
            return new SelectionPayload(ObsidianMarkdown.Transplant(copied.Plain, analyzed, replacement) ?? replacement);
        // The ProseMirror route applies only when the copy carries a data-pm-slice attribute;
        // without one it falls through to the blank-line fallback.
        if (apply.ProseMirrorParagraphPaste && ProseMirrorSlice(fragment) is { } slice)
            return plain with { Html = ClipboardHtml.Envelope(ProseMirrorParagraphs(replacement, slice)) };
        return BlankLineOrPlain();

        // Where the host pastes blank lines as blocks, the replacement goes back in the copied fragment's own spelling of its lines; otherwise it is plain.
        SelectionPayload BlankLineOrPlain() => host.PasteBlankLinesAsBlocks && BlankLineBlocks(replacement, fragment) is { } html
            ? plain with { Html = ClipboardHtml.Envelope(html) }
            : plain;

        // A null build falls back to plain text; otherwise line breaks become br before the HTML
        // is wrapped, and Source defaults to empty.
        SelectionPayload Built(string? built, IReadOnlyList<ClipboardFlavour>? source) => built == null ? plain
            : plain with { Html = ClipboardHtml.Envelope(LineBreaksAsHtml(built)), Source = source ?? [] };
    }

    /// A single trailing line break a block-level copy carries past its text.
    internal static string WithoutTrailingLineBreak(string text) =>
        text.EndsWith("\r\n", StringComparison.Ordinal) ? text[..^2] : text.EndsWith('\n') || text.EndsWith('\r') ? text[..^1] : text;

    /// How many trailing line breaks the copy carries past its last line.
    internal static int TrailingLineBreaks(string text)
    {
        var count = 0;
        // Strips one break at a time until nothing changes, so "a\r\n\n" counts 2, with "\r\n"
        // counted as one break.
        for (string stripped; (stripped = WithoutTrailingLineBreak(text)).Length < text.Length; text = stripped) count++;
        return count;
    }

    internal static string WithoutTrailingLineBreaks(string text, int count)
    {
        for (var index = 0; index < count; index++)
        {
            var stripped = WithoutTrailingLineBreak(text);
            // Stops early once no break is left, so int.MaxValue strips every trailing break
            // without overrunning.
            if (stripped.Length >= text.Length) break;
            text = stripped;
        }
        return text;
    }

    /// Whether the edit left the copied selection's text untouched and only gave back some of its trailing line breaks, for the host to send those back as the presses that stand for them.
    internal static bool GaveBackOnlyBreaks(string before, string after) => TrailingLineBreaks(after) < TrailingLineBreaks(before) &&
        string.Equals(WithoutTrailingLineBreaks(before, int.MaxValue), WithoutTrailingLineBreaks(after, int.MaxValue), StringComparison.Ordinal);

    /// A line break on the clipboard is a paragraph break in the apps this row reformats, so any carried through from the edited text become the ones those
    /// apps break a paragraph with.
    internal static string LineBreaksAsHtml(string html) =>
        html.Replace("\r\n", "<br>", StringComparison.Ordinal).Replace("\n", "<br>", StringComparison.Ordinal);

    /// The edited selection's custom data, or for a Gecko copy the copied entries' container rebuilt around the new value.
    private static SelectionPayload WebData(CopiedSelection copied, byte[] patched, SelectionPayload plain)
    {
        // A non-Gecko copy keeps its patched bytes and copy source as they are; a Gecko copy needs
        // its entries rewrapped, and an entry parse failure falls back to plain text.
        if (!copied.CustomDataFromGecko) return plain with { CustomData = patched, Source = copied.CopySource };
        var entries = SlackDelta.Entries(patched);
        return entries == null ? plain : plain with { GeckoContainer = GeckoCustomData.Container(entries) };
    }

    /// A paragraph-per-line app's reading of its own copied HTML: breaks inside the line are spaces, the line's own closing break is dropped.
    internal static string ParagraphText(string html)
    {
        // Drops a br that directly closes a p, div, li or heading, since that break ends the line
        // the block already ends and would otherwise add an empty line.
        html = IcuRegex.Replace(html, "<br(?!\\w)[^>]*>(?=\\s*</(p|div|li|h[1-6])\\s*>)", "", true);
        html = IcuRegex.Replace(html, "<br(?!\\w)[^>]*>", "<br>", true);
        // Lines holding only whitespace are emptied, so a blank paragraph reads as "" rather than
        // as the spaces it held.
        return string.Join("\n", NotionRichText.PlainText(html).Split('\n').Select(line => line.TrimmingWhitespaces().Length == 0 ? "" : line));
    }

    internal sealed record LineSpelling(string? Tag, string Blank, string? Slice);

    /// The line text of copied HTML, split at <c>br</c> and block boundaries with entities decoded. Null where the HTML has a block the lines cannot keep — a
    /// heading, a table, a list — or where no line has text.
    internal static IReadOnlyList<string>? CopiedLines(string html) =>
        LineWalk.Of(html) is { Lines: var lines } && lines.Any(line => line.Length > 0) ? lines : null;

    /// Per copied line, the ranges of its text that came from <c>contenteditable="false"</c> elements. Null where the marked walk does not line up with the
    /// copied lines.
    internal static IReadOnlyList<IReadOnlyList<TextRange>>? CopiedTags(string html)
    {
        // The unmarked walk is the reference for the lines; the marked walk must produce the same
        // line count or the ranges cannot be attached line by line.
        if (CopiedLines(html) is not { } lines || LineWalk.Of(html, marksTags: true) is not { Lines: var expected } || expected.Count != lines.Count) return null;
        // With no marked text, every copied line gets an empty range list, one per line.
        if (!expected.Any(line => line.Contains(LineWalk.MarkStart))) return [.. lines.Select(_ => (IReadOnlyList<TextRange>)[])];
        var result = new List<IReadOnlyList<TextRange>>();
        foreach (var (marked, copied) in expected.Zip(lines))
        {
            var plain = new StringBuilder();
            List<TextRange> ranges = [];
            int? rangeStart = null;
            foreach (var character in marked)
                switch (character)
                {
                    // Marks can nest or repeat when text runs inside one contenteditable="false"
                    // element are split by inline tags, so a range opens at the current plain
                    // length and closes only if it has gained text.
                    case '\uE000': rangeStart = plain.Length; break;
                    case '\uE001':
                        if (rangeStart is { } start && plain.Length > start)
                        {
                            // A range that starts exactly where the previous one ended is merged
                            // into it, so two runs of one marked element give one range, e.g.
                            // (0,3) and (3,4) become (0,7).
                            if (ranges.Count > 0 && ranges[^1] is { } last && last.End == start) ranges[^1] = last with { Length = last.Length + plain.Length - start };
                            else ranges.Add(new TextRange(start, plain.Length - start));
                        }
                        rangeStart = null;
                        break;
                    default: plain.Append(character); break;
                }
            // The marked line's leading spaces shift its ranges; its trimmed text must be the copied line.
            var running = plain.ToString();
            // Counts the leading spaces or tabs the trim below removes, so each range can be moved
            // from the marked line's offsets onto the trimmed copied line's offsets.
            var leading = 0;
            while (leading < running.Length && running[leading].IsSpaceOrTab()) leading++;
            var trimmed = running.TrimmingWhitespaces();
            // The marked text stripped of its markers must match the unmarked line; any difference
            // means the two walks split the HTML differently and no ranges are reported.
            if (trimmed != copied) return null;
            // Each range is kept without the spaces at its edges.
            List<TextRange> spans = [];
            foreach (var span in ranges)
            {
                // Ranges are clamped to the trimmed line, e.g. a range at 2..6 on a line with 2
                // leading spaces and trimmed length 3 becomes 0..3 before its edge spaces are
                // dropped.
                var start = Math.Max(0, span.Location - leading);
                var end = Math.Min(trimmed.Length, span.End - leading);
                while (start < end && trimmed[start].IsSpaceOrTab()) start++;
                while (end > start && trimmed[end - 1].IsSpaceOrTab()) end--;
                if (end > start) spans.Add(new TextRange(start, end - start));
            }
            result.Add(spans);
        }
        return result;
    }

    private sealed class LineWalk
    {
        // Private-use markers around the text of a tagged copy's contenteditable="false" elements.
        internal const char MarkStart = '\uE000';
        internal const char MarkEnd = '\uE001';

        internal List<string> Lines { get; } = [];
        internal Dictionary<string, int> Tags { get; } = new(StringComparer.Ordinal);
        internal string? Blank { get; private set; }
        internal bool BreaksLines { get; private set; }

        private sealed class Block(string tag)
        {
            internal string Tag { get; } = tag;
            internal List<StringBuilder> Parts { get; set; } = [new StringBuilder()];
            internal bool Words { get; set; }
            internal bool Child { get; set; }
            internal bool Break { get; set; }
            internal bool NoBreakSpace { get; set; }
            internal bool BreakAfterWords { get; set; }
        }

        internal static LineWalk? Of(string html, bool marksTags = false)
        {
            var walk = new LineWalk();
            // A copied page's source is not its text: CSS in a <style>, a document header in a <head>, and a comment are none of the words and none of the lines.
            var source = IcuRegex.Replace(html, "<!--[\\s\\S]*?-->|<(head|style|script|title)(?!\\w)[^>]*>[\\s\\S]*?</\\1\\s*>", "", true);
            // The bottom block has an empty tag and stands for text outside any block; it is
            // flushed last and never popped.
            var stack = new List<Block> { new("") };
            var nonEdit = new List<(string Name, bool Marked, int Depth)>();
            var index = 0;
            while (index < source.Length)
            {
                var block = stack[^1];
                string tag;
                bool closing;
                // A '<' with no closing '>' is read as text, not as a tag.
                if (source[index] == '<' && TagEnd(source, index) is { } nextIndex)
                {
                    tag = source[(index + 1)..nextIndex];
                    index = nextIndex + 1;
                    closing = tag.StartsWith('/');
                    var name = new string((closing ? tag[1..] : tag).TakeWhile(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                    // A list, heading, quote, preformatted block or table has lines the walk cannot keep.
                    if (FlattenedBlocks.Contains(name)) return null;
                    if (name == "br")
                    {
                        // A br carrying the Apple-interchange-newline class is skipped, so it
                        // neither breaks a line nor counts as a break.
                        if (tag.Contains("Apple-interchange-newline", StringComparison.Ordinal)) continue;
                        block.Break = true;
                        // Words after a break that followed words show the copy breaks lines inside one block.
                        if (block.Words) block.BreakAfterWords = true;
                        block.Parts.Add(new StringBuilder());
                        continue;
                    }
                    if (LineBlocks.Contains(name) || ContainerBlocks.Contains(name))
                    {
                        if (!closing)
                        {
                            // Text before a nested block is flushed first, so it forms its own
                            // lines ahead of the child's lines.
                            walk.Flush(block, false);
                            block.Child = true;
                            // A p or div is counted by its tag; a container holds its contents without one.
                            stack.Add(new Block(LineBlocks.Contains(name) ? name : ""));
                        }
                        else if (stack.Count > 1)
                        {
                            var popped = stack[^1];
                            stack.RemoveAt(stack.Count - 1);
                            walk.Flush(popped, true);
                            // Inline elements opened inside the closed block are forgotten, so an
                            // unclosed marked span cannot mark text after its block.
                            nonEdit.RemoveAll(element => element.Depth > stack.Count);
                        }
                    }
                    else if (name.Length > 0 && !VoidElements.Contains(name) && !tag.EndsWith('/'))
                    {
                        // The open inline elements, noting those marked contenteditable="false".
                        if (!closing) nonEdit.Add((name, IcuRegex.IsMatch(tag, "contenteditable\\s*=\\s*[\"']?false(?!\\w)", true), stack.Count));
                        else if (nonEdit.FindLastIndex(element => element.Name == name) is { } opened and >= 0) nonEdit.RemoveRange(opened, nonEdit.Count - opened);
                    }
                    continue;
                }
                var next = source.IndexOf('<', index + 1);
                if (next < 0) next = source.Length;
                // Whitespace runs collapse to one space before entities are decoded, so a decoded
                // &nbsp; survives as U+00A0 and is not collapsed.
                var run = DecodedEntities(IcuRegex.Replace(source[index..next], "[ \\t\\n\\r]+", " ", false));
                index = next;
                // Whitespace-only text, including a lone nonbreaking space, is not words; U+00A0
                // alone marks the block as a possible blank line.
                if (RephraseSelection.Cleaned(run).Characters().Any(character => !character.IsWhitespace())) { if (block.BreakAfterWords) walk.BreaksLines = true; block.Words = true; }
                else if (run.Contains('\u00A0')) block.NoBreakSpace = true;
                if (marksTags && nonEdit.Any(element => element.Marked)) { block.Parts[^1].Append(MarkStart).Append(run).Append(MarkEnd); continue; }
                block.Parts[^1].Append(run);
            }
            // Blocks left open at the end are closed innermost first, as if their end tags had
            // been present.
            while (stack.Count > 1) { var block = stack[^1]; stack.RemoveAt(stack.Count - 1); walk.Flush(block, true); }
            walk.Flush(stack[0], false);
            return walk;
        }

        /// The index of the <c>&gt;</c> that ends the tag at <paramref name="start"/>, passing over quoted attribute values.
        private static int? TagEnd(string source, int start)
        {
            char? quote = null;
            for (var index = start + 1; index < source.Length; index++)
                if (quote is { } open) { if (source[index] == open) quote = null; }
                else if (source[index] is '"' or '\'') quote = source[index];
                else if (source[index] == '>') return index;
            return null;
        }

        private void Flush(Block block, bool closing)
        {
            try
            {
                if (!block.Words)
                {
                    // A textless block adds a line only when it is a closed p or div with no child
                    // blocks; containers, open flushes and parents of children add nothing.
                    if (!closing || block.Child || block.Tag.Length == 0) return;
                    // A closed block with no text but a break or a nonbreaking space, or an empty p, is a blank line.
                    if (block.Break || block.NoBreakSpace) { Lines.Add(""); Blank ??= block.Break ? "<br>" : "&nbsp;"; }
                    else if (block.Tag == "p") Lines.Add("");
                    return;
                }
                var pieces = block.Parts.Select(part => part.ToString()).ToList();
                // A final whitespace-only piece after a br is dropped, so a trailing br does not
                // add an empty line.
                if (pieces.Count > 1 && pieces[^1].Characters().All(character => character.IsWhitespace())) pieces.RemoveAt(pieces.Count - 1);
                foreach (var piece in pieces)
                {
                    var trimmed = piece.TrimmingWhitespaces();
                    Lines.Add(trimmed);
                    // Only p or div lines with text are counted, and Spelling uses these counts to
                    // choose the dominant tag.
                    if (trimmed.Length > 0 && block.Tag.Length > 0) Tags[block.Tag] = Tags.GetValueOrDefault(block.Tag) + 1;
                }
            }
            finally
            {
                // The finally block resets the state even on the early returns, so text after a
                // child block starts a fresh line.
                block.Parts = [new StringBuilder()];
                block.Words = false;
                block.Break = false;
                block.NoBreakSpace = false;
                block.BreakAfterWords = false;
            }
        }
    }

    private static readonly HashSet<string> LineBlocks = new(StringComparer.Ordinal) { "p", "div" };
    private static readonly HashSet<string> ContainerBlocks = new(StringComparer.Ordinal)
    { "body", "section", "article", "header", "footer", "main", "aside", "nav", "figure", "form", "fieldset", "address", "center" };
    // Blocks whose lines the walk cannot keep.
    private static readonly HashSet<string> FlattenedBlocks = new(StringComparer.Ordinal)
    { "li", "h1", "h2", "h3", "h4", "h5", "h6", "blockquote", "pre", "table", "dl" };
    private static readonly HashSet<string> VoidElements = new(StringComparer.Ordinal)
    { "area", "base", "col", "embed", "hr", "img", "input", "link", "meta", "param", "source", "track", "wbr" };

    /// Whether the text has a blank line between lines with text.
    internal static bool HasBlankLine(string text) => HasBlankLine(Lines(text));

    /// How the copied HTML spells its lines — the block tag it uses, its blank line and its ProseMirror slice — or null where the copy has no line structure.
    internal static LineSpelling? Spelling(string html)
    {
        if (LineWalk.Of(html) is not { } walk) return null;
        var slice = ProseMirrorSlice(html);
        // Without tagged lines, br-separated lines give a tagless spelling; a copy that has
        // neither yields null.
        if (walk.Tags.Count == 0) return walk.BreaksLines ? new LineSpelling(null, "", slice) : null;
        // A tie goes to div.
        var tag = walk.Tags.GetValueOrDefault("p") > walk.Tags.GetValueOrDefault("div") ? "p" : "div";
        // A ProseMirror copy spells a blank line as an empty block; otherwise the copy's own blank
        // spelling, or "<br>" by default.
        return new LineSpelling(tag, slice != null ? "" : walk.Blank ?? "<br>", slice);
    }

    /// The text as HTML lines in the copy's own spelling, or null where the text has no blank line or the copy no line structure.
    internal static string? BlankLineBlocks(string text, string copiedHtml)
    {
        var lines = Lines(text);
        if (!HasBlankLine(lines) || Spelling(copiedHtml) is not { } spelling) return null;
        if (spelling.Tag is not { } tag)
            return string.Join("<br>", lines.Select(line => line.IsBlank() ? "" : line.EscapedHtml()));
        // Only the first block carries the slice attribute, as the copied ProseMirror fragment
        // did.
        return string.Concat(lines.Select((line, index) => $"<{tag}{(index == 0 && spelling.Slice is { } slice ? $" data-pm-slice=\"{slice}\"" : "")}>{(line.IsBlank() ? spelling.Blank : line.EscapedHtml())}</{tag}>"));
    }

    private static List<string> Lines(string text)
    {
        List<string> lines = [];
        var line = new StringBuilder();
        foreach (var character in text.Characters())
            if (!character.IsNewline()) line.Append(character);
            else { lines.Add(line.ToString()); line.Clear(); }
        lines.Add(line.ToString());
        return lines;
    }

    private static bool HasBlankLine(List<string> lines)
    {
        var first = lines.FindIndex(line => !line.IsBlank());
        var last = lines.FindLastIndex(line => !line.IsBlank());
        // Leading and trailing blank lines are ignored, so "\na\n" has none while "a\n\nb" has
        // one; all-blank text gives false.
        return first >= 0 && lines.Skip(first).Take(last - first + 1).Any(line => line.IsBlank());
    }

    private static bool IsBlank(this string line) => RephraseSelection.Cleaned(line).Characters().All(character => character.IsWhitespace());

    private static string EscapedHtml(this string text) => text.Replace("&", "&amp;", StringComparison.Ordinal)
        .Replace("<", "&lt;", StringComparison.Ordinal).Replace(">", "&gt;", StringComparison.Ordinal);

    private static string DecodedEntities(string run)
    {
        if (!run.Contains('&')) return run;
        // &amp; is decoded last, so "&amp;lt;" becomes "&lt;" and not "<".
        foreach (var (entity, character) in new (string, string)[] { ("&nbsp;", "\u00A0"), ("&#160;", "\u00A0"), ("&lt;", "<"), ("&gt;", ">"), ("&quot;", "\""), ("&#39;", "'"), ("&apos;", "'"), ("&amp;", "&") })
            run = run.Replace(entity, character, StringComparison.Ordinal);
        return run;
    }

    /// The value of the copy's <c>data-pm-slice</c> attribute, or null where it has none.
    internal static string? ProseMirrorSlice(string html) => IcuRegex.FirstMatch(html, "data-pm-slice=\"[^\"]*\"") is { } match
        ? html.Substring(match.Index + "data-pm-slice=\"".Length, match.Length - "data-pm-slice=\"".Length - 1) : null;

    /// The text's lines as ProseMirror paragraphs, the first carrying the copied slice attribute.
    internal static string ProseMirrorParagraphs(string text, string slice) =>
        string.Concat(text.Split('\n').Select((line, index) => (index == 0 ? $"<p data-pm-slice=\"{slice}\">" : "<p>") + line.EscapedHtml() + "</p>"));
}
