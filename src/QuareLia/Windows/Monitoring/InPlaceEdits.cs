using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Monitoring;

/// <summary>
///     Plans the keystrokes an in-place accept plays back. A model rewrite is never sent wholesale: each line of
///     it is diffed against the original one (TextEdits.Minimal), and each difference becomes its own
///     replacement of a range of the original. Attributed runs (mentions, links, emphasis) survive only when
///     the model copied them verbatim: no edit may write into a run, and a run's text may not turn up more
///     often in the result than in the rewrite. Otherwise there is no plan and the caller pastes instead.
///     Everything is UTF-16 offsets, matching the controller's ranges.
/// </summary>
internal static class InPlaceEdits
{
    /// <summary>
    ///     One replacement during playback: Location and Length are UTF-16 offsets into the original text, and
    ///     Expected is the text found at that range before the edit.
    /// </summary>
    internal readonly record struct Edit(int Location, int Length, string Replacement, string Expected)
    {
        internal int End => Location + Length;
    }

    /// <summary>
    ///     The rewrite as playback edits, or null when no faithful play-back exists: the line counts differ, a
    ///     difference cannot be played without writing into a reserved run, a run's text would appear more often
    ///     than in the rewrite, or two edits overlap. The caller then pastes instead.
    /// </summary>
    internal static IReadOnlyList<Edit> Plan(string original, string corrected, IReadOnlyList<TextRange> tags)
    {
        string[] correctedLines = corrected.Split('\n');

        // The source lines as ranges into the original.
        List<TextRange> lines = [];
        int start = 0;
        for (int index = 0; index < original.Length; index++)
        {
            if (original[index] == '\n')
            {
                lines.Add(new TextRange(start, index - start));
                start = index + 1;
            }
        }

        lines.Add(new TextRange(start, original.Length - start));
        if (lines.Count != correctedLines.Length)
        {
            return null;
        }

        List<Edit> edits = [];
        for (int index = 0; index < lines.Count; index++)
        {
            TextRange line = lines[index];
            string source = original.Substring(line.Location, line.Length);

            // The tags clipped to this line, as ranges into it, in order.
            List<TextRange> reserved = tags
                .Select(tag => (from: Math.Max(tag.Location, line.Location), to: Math.Min(tag.End, line.End)))
                .Where(both => both.to > both.from)
                .Select(both => new TextRange(both.from - line.Location, both.to - both.from))
                .OrderBy(tag => tag.Location)
                .ToList();

            // The tags are laid back over the model's line first; after that, a line with nothing
            // left to change needs no edits.
            string keeping = KeepingTags(source, correctedLines[index], reserved);
            if (keeping == source)
            {
                continue;
            }

            List<Edit> whole = [];
            // The value 3 is passed through to the line diff unchanged.
            foreach (TextEdit change in TextEdits.Minimal(source, keeping, 3))
            {
                List<(int offset, int length, string text)> written = Written(change, source, reserved);
                if (written == null)
                {
                    return null;
                }

                foreach ((int offset, int length, string text) replay in written)
                {
                    whole.Add(new Edit(line.Location + replay.offset, replay.length, replay.text,
                        original.Substring(line.Location + replay.offset, replay.length)));
                }
            }

            // The line as the edits leave it, applied from the last so earlier offsets stay valid.
            string expected = source;
            // Edits are in order within the line, so working from the last one keeps the offsets
            // of the earlier ones valid.
            foreach (Edit change in Enumerable.Reverse(whole))
            {
                expected = expected.Substring(0, change.Location - line.Location) + change.Replacement
                    + expected.Substring(change.End - line.Location);
            }

            // A reserved name may not appear more often in the played result than in the rewrite.
            foreach (TextRange tag in reserved)
            {
                string name = source.Substring(tag.Location, tag.Length);
                // At least one occurrence is always allowed, so a tag the rewrite dropped may
                // still remain once, as it stands in the original.
                if (Occurrences(name, expected) > Math.Max(1, Occurrences(name, keeping)))
                {
                    return null;
                }
            }

            edits.AddRange(whole);
        }

        // No edit may reach into the range of the one before it.
        for (int index = 1; index < edits.Count; index++)
        {
            // Edits from different lines never overlap, so this mainly catches writes within one
            // line that were widened into each other.
            if (edits[index - 1].End > edits[index].Location)
            {
                return null;
            }
        }

        return edits;
    }

    /// <summary>
    ///     The playback edits for a selection and its rewrite. When the field holds the selection's lines without
    ///     the blank ones, the rewrite's lines for those blank ones are dropped as well. The flag is whether the
    ///     copy carried attribute runs.
    /// </summary>
    internal static (IReadOnlyList<Edit> Edits, bool Tagged) ForSelection(string fieldText, string selectionText, string replacement, string copiedHtml)
    {
        bool tagged = Tagged(copiedHtml);

        // A rewrite with a different number of lines than the selection cannot be matched line by line.
        string[] readLines = selectionText.Split('\n');
        string[] rewrittenLines = replacement.Split('\n');
        string[] fieldLines = fieldText.Split('\n');
        if (readLines.Length != rewrittenLines.Length)
        {
            return (null, tagged);
        }

        // The field either holds the same lines, or the same lines with the blank ones removed.
        string target;
        if (fieldLines.Length == readLines.Length)
        {
            target = replacement;
        }
        else if (fieldLines.Length == readLines.Count(line => !IsBlank(line)))
        {
            // Lines are paired by index with the selection, so a blank selection line drops the
            // rewrite line at the same index.
            target = string.Join("\n", rewrittenLines.Where((_, index) => !IsBlank(readLines[index])));
        }
        else
        {
            return (null, tagged);
        }

        IReadOnlyList<TextRange> tags = TagsIn(fieldText, copiedHtml);
        // When the copy has tags that cannot be placed, there is no plan; when it has none, the
        // plan runs with no reserved runs.
        return (tags == null && tagged ? null : Plan(fieldText, target, tags ?? []), tagged);
    }

    /// <summary>
    ///     The playback edits for a paragraph whose proofread text came back.
    /// </summary>
    internal static (IReadOnlyList<Edit> Edits, bool Tagged) ForParagraph(string paragraphText, string finalText, string copiedHtml)
    {
        bool tagged = Tagged(copiedHtml);
        IReadOnlyList<TextRange> tags = TagsIn(paragraphText, copiedHtml);
        return (tags == null && tagged ? null : Plan(paragraphText, finalText, tags ?? []), tagged);
    }

    private static bool Tagged(string copiedHtml)
    {
        IReadOnlyList<IReadOnlyList<TextRange>> tags = SelectionFormat.CopiedTags(copiedHtml);
        return tags != null && tags.Any(line => line.Count > 0);
    }

    /// <summary>
    ///     The copy's attribute runs located in <paramref name="text" /> — the field or paragraph the copy was
    ///     made of — as ranges into it: null when the copy has no readable lines or tags, when its non-blank lines
    ///     do not pair up with the text's, or when a run's text cannot be found; empty when there are none. Each
    ///     run is taken where the copy puts it when the line agrees there, otherwise at its next occurrence after
    ///     the previous run on the same line.
    /// </summary>
    internal static IReadOnlyList<TextRange> TagsIn(string text, string copiedHtml)
    {
        IReadOnlyList<string> copied = SelectionFormat.CopiedLines(copiedHtml);
        IReadOnlyList<IReadOnlyList<TextRange>> tags = copied == null ? null : SelectionFormat.CopiedTags(copiedHtml);
        if (copied == null || tags == null)
        {
            return null;
        }

        // Blank lines are dropped on both sides, so a field that has lost blank lines still pairs
        // up with the copy line by line.
        List<(string line, IReadOnlyList<TextRange> attributes)> copiedAtTags = copied.Select((line, index) => (line, tags[index]))
            .Where(pair => !IsBlank(pair.line)).ToList();
        List<(string line, int offset)> fieldLines = [];
        int offset = 0;

        // The non-blank lines of the text with their offsets.
        foreach (string line in text.Split('\n'))
        {
            if (!IsBlank(line))
            {
                fieldLines.Add((line, offset));
            }

            // The added 1 accounts for the newline that Split removed, so offsets stay those of
            // the full text.
            offset += line.Length + 1;
        }

        if (copiedAtTags.Count != fieldLines.Count)
        {
            return null;
        }

        List<TextRange> tags_ = [];
        for (int index = 0; index < copiedAtTags.Count; index++)
        {
            (string line, int at) = fieldLines[index];
            int from = 0;
            foreach (TextRange tag in copiedAtTags[index].attributes)
            {
                string name = copiedAtTags[index].line.Substring(tag.Location, tag.Length);
                // The copy's own offset is used only when it does not go back before the previous
                // run; otherwise the search moves forward, which keeps the tags in order.
                int found = tag.End <= line.Length && string.CompareOrdinal(line, tag.Location, name, 0, name.Length) == 0
                    && tag.Location >= from ? tag.Location : line.IndexOf(name, from, StringComparison.Ordinal);
                if (found < 0)
                {
                    return null;
                }

                tags_.Add(new TextRange(at + found, name.Length));
                // The next tag on the line is looked for only after the end of this one, so two
                // tags with the same text land on different occurrences.
                from = found + name.Length;
            }
        }

        return tags_;
    }

    /// <summary>
    ///     A line holding only whitespace once cleaned.
    /// </summary>
    private static bool IsBlank(string line)
    {
        return SwiftText.Characters(RephraseSelection.Cleaned(line)).All(SwiftText.IsWhitespace);
    }

    /// <summary>
    ///     Non-overlapping ordinal occurrences of <paramref name="name" /> in <paramref name="text" />; none for an
    ///     empty name.
    /// </summary>
    private static int Occurrences(string name, string text)
    {
        // An empty name would otherwise match at every position and never advance.
        if (name.Length == 0)
        {
            return 0;
        }

        int count = 0;
        for (int position = text.IndexOf(name, StringComparison.Ordinal); position >= 0;
             position = text.IndexOf(name, position + name.Length, StringComparison.Ordinal))
        {
            count++;
        }

        return count;
    }

    /// <summary>
    ///     The rewrite with the original's attribute runs laid back over it: each tag's original text replaces its
    ///     case-insensitive match, tags walked in order at non-decreasing offsets. A name starting with '#' or '@'
    ///     that is not found whole is looked for without its sigil. A tag that cannot be found leaves the rewrite
    ///     as it is.
    /// </summary>
    internal static string KeepingTags(string text, string rewritten, IReadOnlyList<TextRange> tags)
    {
        string value = rewritten;
        int from = 0;
        foreach (TextRange tag in tags)
        {
            string name = text.Substring(tag.Location, tag.Length);
            (int Offset, int Length)? found = Find(value, name, from);

            // A sigil the model dropped, as in "@name" coming back as "name", is put back in front
            // of the bare match.
            if (found == null && name.Length > 1 && name[0] is '#' or '@'
                      && Find(value, name.Substring(1), from) is { } tail)
            {
                found = tail;
            }

            if (found != null)
            {
                value = value.Substring(0, found.Value.Offset) + name + value.Substring(found.Value.Offset + found.Value.Length);
                // Searching goes on after the restored name, so the tags keep their order and one
                // match is never taken by two tags.
                from = found.Value.Offset + name.Length;
            }
        }

        return value;
    }

    /// <summary>
    ///     The first character start at or after <paramref name="from" /> where <paramref name="needle" /> matches
    ///     case-insensitively, with the length the match covers in <paramref name="value" />.
    /// </summary>
    private static (int Offset, int Length)? Find(string value, string needle, int from)
    {
        foreach (int offset in SwiftText.CharacterStarts(value))
        {
            // Only starts of composed characters are tried, so a match never begins inside a
            // surrogate pair or a combined character.
            if (offset < from
                || SwiftText.AnchoredInsensitiveMatchEnd(value.Substring(offset), needle) is not { } length)
            {
                continue;
            }

            return (offset, length);
        }

        return null;
    }

    /// <summary>
    ///     What one difference does, as replacements of ranges of the line: the edges the original and the
    ///     replacement share are trimmed, and the rest is widened to whole composed characters. A reserved tag
    ///     inside the range is kept in place when the replacement carries its text, and is otherwise left
    ///     standing with the removal stopping short of it and its leading spaces; a tag only partly inside the
    ///     range means no play-back. A pure removal or insertion takes a neighbouring untagged character along so
    ///     that it is written as a replacement; when there is none, there is no play-back.
    /// </summary>
    private static List<(int offset, int length, string text)> Written(TextEdit change, string text, IReadOnlyList<TextRange> tags)
    {
        static bool Single(char unit) => !char.IsSurrogate(unit);
        bool InTag(int location, int length) => tags.Any(tag => Math.Max(tag.Location, location) < Math.Min(tag.End, location + length));

        int location = change.Location;
        int end = change.End;
        string replacement = change.Replacement;

        // Trimming shared edges stops at a surrogate, so a pair is never cut in half by the trim.
        while (end > location && replacement.Length > 0 && Single(text[end - 1]) && text[end - 1] == replacement[^1])
        {
            end--;
            replacement = replacement[..^1];
        }

        // The end trim runs first, so an ambiguous repeat such as "aa" to "a" removes the last
        // unit, not the first.
        while (end > location && replacement.Length > 0 && Single(text[location]) && text[location] == replacement[0])
        {
            location++;
            replacement = replacement[1..];
        }

        if (location == end && replacement.Length == 0)
        {
            return [];
        }

        // Never a backspace that splits a composed character: each edge is pulled out to the composed
        // characters it touches.
        if (end > location)
        {
            (int first, int backed) = SwiftText.ComposedCharacterRange(text, location);
            (int last, int forward) = SwiftText.ComposedCharacterRange(text, end - 1);
            int pulledEnd = last + forward;
            // The pulled-in characters are written back unchanged, so the visible result is the
            // same as the narrow edit.
            replacement = text[first..location] + replacement + text[end..pulledEnd];
            location = first;
            end = pulledEnd;
        }

        List<(int, int, string)> writes = [];
        int at = location;
        string type = replacement;
        foreach (TextRange tag in tags)
        {
            if (Math.Max(tag.Location, location) >= Math.Min(tag.End, end))
            {
                continue;
            }

            // A tag that straddles the edge of the range cannot be kept whole and also be replaced
            // in part, so there is no plan.
            if (tag.Location < location || tag.End > end)
            {
                return null;
            }

            string name = text.Substring(tag.Location, tag.Length);
            // The replacement is cut at the first copy of the tag's text: the part before it is
            // written ahead of the tag, and the rest carries on after the tag.
            int shared = type.IndexOf(name, StringComparison.Ordinal);
            if (shared >= 0)
            {
                writes.Add((at, tag.Location - at, type[..shared]));
                type = type[(shared + name.Length)..];
            }
            else
            {
                int pulled = tag.Location;
                // Stopping the removal before the spaces that lead into the tag keeps the tag from
                // being glued to the word before it.
                while (pulled > at && SwiftText.IsSpaceOrTab(text[pulled - 1]))
                {
                    pulled--;
                }

                // All remaining text is spent here, so later writes in this range insert nothing.
                writes.Add((at, pulled - at, type));
                type = "";
            }

            // The tag itself is skipped; the next write starts after it and never touches it.
            at = tag.End;
        }

        writes.Add((at, end - at, type));

        // A write that only removes or only inserts takes the untagged character before it along, or the one
        // after it otherwise.
        List<(int, int, string)> results = [];
        foreach ((int Location, int Length, string Text) write in writes)
        {
            // The empty pieces between adjacent tags or at the edges produce no keystrokes.
            if (write.Length == 0 && write.Text.Length == 0)
            {
                continue;
            }

            if (write.Length > 0 && write.Text.Length > 0)
            {
                results.Add(write);
                continue;
            }

            // A bare removal or insertion is turned into a replacement by retyping a neighbouring
            // character, for example inserting "x" after "b" becomes replacing "b" with "bx".
            int spreadLocation = write.Location;
            int spreadEnd = write.Location + write.Length;
            if (spreadLocation > 0)
            {
                (int first, int backed) = SwiftText.ComposedCharacterRange(text, spreadLocation - 1);
                if (!InTag(first, backed))
                {
                    results.Add((first, spreadEnd - first, text[first..(first + backed)] + write.Text));
                    continue;
                }
            }

            // There is nothing after the write to take along, and the character before it was
            // either missing or tagged.
            if (spreadEnd >= text.Length)
            {
                return null;
            }

            (int nextFirst, int nextBacked) = SwiftText.ComposedCharacterRange(text, spreadEnd);
            if (InTag(nextFirst, nextBacked))
            {
                return null;
            }

            results.Add((spreadLocation, nextFirst + nextBacked - spreadLocation, write.Text + text[nextFirst..(nextFirst + nextBacked)]));
        }

        return results;
    }
}
