using System.Text.RegularExpressions;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Context;

/// <summary>
/// Rewrite Outlook's inline thread *reply* as oldest-first dialogue, the user replying.
/// </summary>
/// <para>
/// Marker-based rather than geometry-based: quoted headers are found by their text, so bodies that
/// have lost their indentation still parse.
/// </para>
internal static class OutlookQuotedThread
{
    // One quoted message's header block: a labelled field line carrying an e-mail address (an optional
    // display name is group 1, the address group 2), then one to five further field lines.
    private const string HeaderPattern =
        @"(?:(?<=\n)|^)[ \t>]*\p{L}[\p{L}. ]{0,20}?:[ \t]*([^\n<>]*?)<?\s*"
        + @"([A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,})\s*>?[^\n]*\n"
        + @"(?:[ \t>]*\p{L}[\p{L}. ]{0,20}?:[^\n]*\n){1,5}";

    // A header block counts only when it carries a time (`19:45`, `19.45`) or a date (`5/28/2026`).
    private const string BlockDateTimePattern = @"(?<!\d)\d{1,2}[:.]\d{2}(?!\d)|\d{1,2}[./-]\d{1,2}[./-]\d{2,4}";

    private const string EmailPattern = @"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}";

    // The "wrote" verb in the languages mail clients localize their reply line to.
    private const string WroteVerbs =
        "wrote|schrieb|schreef|skrev|escribió|escreveu|a écrit|ha scritto|scrisse|napisał|napisała"
        + @"|napisał\(a\)|kirjoitti|napsal|napísal|написал|написала|написав|yazdı|έγραψε|a scris|írta"
        + "|napisao|napisala|написа|napisal|va escriure|kirjutas|rakstīja|rašė|đã viết|menulis";

    // An Apple-style reply line: a date and a time, the sender's name (group 1), then an optional
    // `<address>` (group 2), a "wrote" verb, or a bare colon.
    private const string ApplePattern =
        @"(?<![\p{L}\d])(?:\p{L}{1,3}\s+)?"
        + @"(?:\d{1,2}\.?\s+\p{L}{2,12}\.?(?:\s+\d{2,4})?|\p{L}{2,12}\s+\d{1,2}(?:\s+\d{2,4})?|\d{1,2}[./]\d{1,2}[./]\d{2,4})"
        + @"[\s,]+(?:[\p{L}\d]{1,5}[.,]?\s+){0,4}(?:午前|午後|上午|下午|오전|오후)?\s*"
        + @"\d{1,2}[:.]\d{2}(?:\s*[AaPp]\.?\s?[Mm]\.?)?"
        + @"(?:\s*,\s*|\s+\p{L}+\s+)([^<>\n:]+?)\s*"
        + @"(?:<\s*([^\s<>]*@[^\s<>]*)?\s*>?(?:\s*(?:\p{L}+\s*){0,3}:)?|(?:" + WroteVerbs + @")\s*:|:)";

    // A trimmed line repeating at least this often across the thread's bodies is boilerplate.
    private const int BoilerplateMinRepeats = 3;

    /// An attachment reference: an angle-bracketed file name ending in a common attachment extension.
    private const string AttachmentPattern =
        @"<[^<>@\n]{1,120}\.(?:pdf|docx?|xlsx?|pptx?|jpe?g|png|gif|bmp|tiff?|heic|webp|svg|zip|rar|7z|csv|"
        + "txt|rtf|key|pages|numbers|mov|mp4|m4v|m4a|mp3|wav|aac|ppt|xls|doc|eml|ics|vcf)>";

    /// Divider lines made only of five or more underscores, equals signs or dashes.
    private const string DividerPattern = @"(?m)^[ \t]*[_=\p{Pd}]{5,}[ \t]*$";

    internal static string FormatQuotedThread(
        string raw,
        IReadOnlyList<string> userNames,
        string? userEmail,
        IReadOnlyList<string> recipientNames,
        string? recipientEmail)
    {
        return Format(
            raw,
            new EmailIdentity(userNames, userEmail, recipientNames, recipientEmail));
    }

    internal static IReadOnlyList<ParsedMessage> ParseThread(string body, string? userName)
    {
        return ParseThread(body, EmailIdentity.User(userName));
    }

    // Outlook reply parsing

    /// Whether replying over `body` would paper over a draft the user left above its history: `null`
    /// when the body carries no reply header at all, else whether anything but a client signature
    /// line sits above the first one.
    internal static bool? HasDraftAboveHistory(string body)
    {
        string normalized = NormalizeWhitespace(body);
        if (FirstHeaderLocation(normalized) is not { } first)
        {
            return null;
        }

        // Everything before the first header is what the user typed above the quoted history.
        string above = normalized[..first];
        // A blank area, or one holding only a client signature line, means no draft sits above the
        // history.
        return StrippedOfSignature(above).TrimmingWhitespacesAndNewlines().Length > 0;
    }

    /// Whether `history` belongs to the recipients: one of `recipientEmails` appears among its
    /// addresses, or one of `recipientNames` (three or more characters) appears in its text. A
    /// history without any address never does.
    internal static bool DraftRepliesToHistory(
        IReadOnlyCollection<string> recipientEmails,
        IReadOnlyList<string> recipientNames,
        string history)
    {
        IReadOnlySet<string> historyEmails = Emails(history);
        // Without any address in the history, name matching alone is not trusted, so the answer is
        // false even when a recipient name appears.
        if (historyEmails.Count == 0)
        {
            return false;
        }

        if (recipientEmails.Any(email => historyEmails.Any(found =>
            found.CanonicallyEqual(email))))
        {
            return true;
        }

        string lowerHistory = history.Lowercased();
        return recipientNames.Any(name =>
        {
            string candidate = name.TrimmingWhitespacesAndNewlines().Lowercased();
            // Names shorter than three characters are skipped so initials such as "Al" do not
            // match inside ordinary words.
            return candidate.Count() >= 3 && lowerHistory.ContainsCharacters(candidate);
        });
    }

    /// The lowercased e-mail addresses in `text`.
    internal static IReadOnlySet<string> Emails(string text)
    {
        return IcuRegex.Matches(text, EmailPattern)
            .Select(match => text[match.Index..(match.Index + match.Length)].Lowercased())
            .ToHashSet(StringComparer.Ordinal);
    }

    /// Who the first quote header in `block` introduces, or `null` when it has none.
    internal static string? ReplySender(string block, string? userName)
    {
        // Noise is stripped after whitespace normalization and before header search, the same
        // order ParseThread uses, so offsets agree between the two.
        string normalized = StripStructuralNoise(NormalizeWhitespace(block));
        return AllHeaders(normalized, EmailIdentity.User(userName)) is [var firstHeader, ..]
            ? firstHeader.Sender
            : null;
    }

    /// The header blocks in `text` that carry a date or time, with their display name and address.
    internal static IReadOnlyList<QuoteHeader> BlockHeaders(string text)
    {
        return [.. OutlookBlockMatches(text).Select(match =>
            new QuoteHeader(
                match.Index,
                match.Length,
                match.Group(text, 1).TrimmingUnits(IsNameTrim),
                match.Groups[1] is { } range
                    ? text.Substring(range.Item1, range.Item2).TrimmingWhitespaces()
                    : null))];
    }

    private static string Format(string raw, EmailIdentity identity)
    {
        // An already formatted thread passes through unchanged.
        if (raw.HasPrefix("SENDER|MESSAGE" + "\n"))
        {
            return raw;
        }

        IReadOnlyList<ParsedMessage> parsed = ParseThread(raw, identity);
        if (parsed.Count == 0)
        {
            // A body without recognizable quote headers yields empty text rather than a lone
            // header line.
            return "";
        }

        List<string> lines = ["SENDER|MESSAGE"];
        lines.AddRange(parsed.Select(step => ContextGrammar.Line(step.Sender, step.Content)));
        return string.Join("\n", lines);
    }

    /// A quoted header's position and length in the text, and the name and e-mail captured inside it.
    internal readonly record struct QuoteHeader(int Location, int Length, string? Name, string? Email);

    /// A header's span in the normalized text and the speaker it introduces.
    private readonly record struct HeaderHit(int Start, int End, string Sender);

    /// The thread's quoted messages, oldest first.
    internal static IReadOnlyList<ParsedMessage> ParseThread(string body, EmailIdentity identity)
    {
        // Attachment references and dividers are removed before header search so a divider line
        // cannot split a header block's consecutive field lines.
        string normalized = StripStructuralNoise(NormalizeWhitespace(body));

        List<HeaderHit> headers = AllHeaders(normalized, identity);
        if (headers.Count == 0)
        {
            return [];
        }

        // Each body runs from its header's end to the next header's start.

        List<string> contents = new(headers.Count);
        for (int index = 0; index < headers.Count; index++)
        {
            int end = headers[index].End;
            int next = index + 1 < headers.Count ? headers[index + 1].Start : normalized.Length;
            // Adjacent headers can leave no text between them, and a header that ends past the
            // next start cannot happen after overlap removal; either way an empty body is recorded
            // so indexes stay aligned with `headers`.
            contents.Add(next > end ? normalized[end..next] : "");
        }

        // Boilerplate is counted over every body before any is collapsed, so a footer repeated
        // under three or more messages is removed from all of them, including the first one.
        HashSet<string> boiler = BoilerplateLines(contents);

        // Headers run newest first, so the messages are reversed into reading order.

        List<ParsedMessage> chronological = [];
        for (int index = 0; index < headers.Count; index++)
        {
            string content = Collapse(contents[index], boiler);
            if (content.Length != 0)
            {
                chronological.Add(new ParsedMessage(headers[index].Sender, content));
            }
        }

        // Headers are found top-down, and a reply quotes newer mail above older, so reversing
        // gives reading order; for example headers A, B, C at increasing offsets come out as C, B,
        // A.
        chronological.Reverse();
        return chronological;
    }

    /// Every quoted header, block-level ones first and then Apple-style ones, ordered by start; a
    /// header that begins inside the one kept before it is dropped.
    private static List<HeaderHit> AllHeaders(string normalized, EmailIdentity identity)
    {
        List<HeaderHit> candidates = [];
        foreach (QuoteHeader block in BlockHeaders(normalized))
        {
            candidates.Add(new HeaderHit(
                block.Location,
                block.Location + block.Length,
                Sender(block.Name, block.Email, identity)));
        }

        foreach (QuoteHeader apple in AppleQuoteHeaders(normalized))
        {
            candidates.Add(new HeaderHit(
                apple.Location, apple.Location + apple.Length, Sender(apple.Name, apple.Email, identity)));
        }

        List<HeaderHit> distinct = [];
        foreach (HeaderHit hit in candidates.OrderBy(hit => hit.Start))
        {
            // Candidates are sorted by start, so a hit starting before the last kept hit's end
            // lies inside it and is dropped; when a block header and an Apple-style line start at
            // the same offset, whichever the stable sort keeps first wins, and that is the block
            // header, which was added first.
            if (distinct.Count > 0 && hit.Start < distinct[^1].End)
            {
                continue;
            }

            distinct.Add(hit);
        }

        return distinct;
    }

    private static int? FirstHeaderLocation(string normalized)
    {
        int? firstBlock = OutlookBlockMatches(normalized).Select(block => (int?)block.Index).FirstOrDefault();
        if (AppleQuoteHeaders(normalized) is [var firstApple, ..])
        {
            // `firstBlock ?? firstApple.Location` lets the Apple position stand alone when no
            // block header matched; otherwise the earlier of the two offsets is taken.
            firstBlock = int.Min(firstBlock ?? firstApple.Location, firstApple.Location);
        }

        return firstBlock;
    }

    private static IEnumerable<IcuMatch> OutlookBlockMatches(string normalized)
    {
        // The date or time check rejects ordinary "Label: address" lines in message bodies that
        // would otherwise look like header blocks.
        return IcuRegex.Matches(normalized, HeaderPattern)
            .Where(match => IcuRegex.IsMatch(
                normalized[match.Index..(match.Index + match.Length)],
                BlockDateTimePattern));
    }

    internal static IReadOnlyList<QuoteHeader> AppleQuoteHeaders(string body) =>
        [.. IcuRegex.Matches(body, ApplePattern)
            .Select(match => new QuoteHeader(
                match.Index,
                match.Length,
                match.Group(body, 1).TrimmingWhitespaces(),
                match.Group(body, 2)?.TrimmingWhitespaces()))];

    /// Attachment references and divider lines, removed before header detection and body collapse.
    private static string StripStructuralNoise(string text) =>
        IcuRegex.Replace(IcuRegex.Replace(text, AttachmentPattern, "", true), DividerPattern, "");

    /// The trimmed lines that repeat at least `BoilerplateMinRepeats` times across the thread's
    /// bodies.
    private static HashSet<string> BoilerplateLines(IReadOnlyList<string> contents)
    {
        Dictionary<string, int> counts = new(StringComparer.Ordinal);
        foreach (string content in contents)
        {
            foreach (string part in SwiftText.Split(content, '\n'))
            {
                // Empty segments between consecutive newlines are skipped without trimming;
                // whitespace-only lines are caught by the next check.
                if (part.Length == 0)
                {
                    continue;
                }

                string trimmed = part.TrimmingWhitespaces();
                if (trimmed.Length == 0)
                {
                    continue;
                }

                // Lines are keyed by their canonical form, and Collapse looks them up the same
                // way, so the two must keep using the same key.
                string key = trimmed.Canonical();
                counts[key] = counts.GetValueOrDefault(key) + 1;
            }
        }

        return counts
            .Where(pair => pair.Value >= BoilerplateMinRepeats)
            .Select(pair => pair.Key)
            .ToHashSet(StringComparer.Ordinal);
    }

    // Sender formatting

    /// The speaker a header's `name <email>` stands for: the user's own address makes it `[USER]`; a
    /// recipient match keeps the display name; otherwise a user name match makes it `[USER]`, and
    /// anything else is shown by its display name.
    private static string Sender(string? name, string? email, EmailIdentity identity)
    {
        // The user's own address wins over everything, so a recipient whose name overlaps the
        // user's still cannot claim a header sent from the user's address.
        if (identity.MatchesUserByEmail(email))
        {
            return "[USER]";
        }

        // Recipients are checked before the user's names because name matching is fuzzy
        // containment; with user "Ann" and recipient "Anna Lee", a header from "Anna Lee" keeps
        // the recipient's name.
        if (identity.MatchesRecipient(name, email))
        {
            return DisplayName(name, email);
        }

        // Reached only when neither the user's address nor any recipient matched, so a user name
        // match here is the weakest evidence that the header is the user's.
        return identity.MatchesUser(name, email)
            ? "[USER]"
            : DisplayName(name, email);
    }

    private static string DisplayName(string? name, string? email)
    {
        if (name is { Length: > 0 })
        {
            return name;
        }

        string? local = email is null
            ? null
            : SwiftText.Split(email, '@').FirstOrDefault(part => part.Length > 0);
        return local ?? "Unknown";
    }

    // Shared cleaning

    /// `above` itself, or empty when its only non-blank line mentions Outlook (a client signature).
    private static string StrippedOfSignature(string above)
    {
        string[] lines = SwiftText.Split(above, '\n')
            .Where(line => line.TrimmingWhitespaces().Length > 0)
            .ToArray();
        if (lines.Length == 0)
        {
            return above;
        }

        // A lone client-token line stops being one once the draft has more than that line.
        string last = lines[^1].TrimmingWhitespaces();
        // Only a draft consisting of a single non-blank line is treated as a signature; two lines,
        // even if one mentions Outlook, count as a real draft.
        return lines.Length == 1 && last.Lowercased().ContainsCharacters("outlook") ? "" : above;
    }

    /// Drops format characters (such as bidi isolates) and turns every Unicode space separator,
    /// NBSP included, into a plain space.
    internal static string NormalizeWhitespace(string text)
    {
        return IcuRegex.Replace(
            IcuRegex.Replace(text, @"\p{Cf}", ""),
            @"\p{Zs}",
            " ");
    }

    /// One message's body on a single line: leading quote markers go, and so do boilerplate and
    /// client signature lines; the remaining words are joined by single spaces.
    private static string Collapse(string text, HashSet<string> boiler)
    {
        List<string> kept = [];
        foreach (string line in SwiftText.Split(text, '\n'))
        {
            if (line.Length == 0)
            {
                continue;
            }

            // Whitespace is trimmed first, so quote markers are stripped from the line's visible
            // start, and the result is checked again because a line of only markers becomes empty.
            string trimmed = StripQuoteMarkers(line.TrimmingWhitespaces());
            if (trimmed.Length != 0 && !boiler.Contains(trimmed.Canonical()) && !IsClientSignatureLine(trimmed))
            {
                kept.Add(trimmed);
            }
        }

        // Kept lines are joined and then resplit so that runs of inner whitespace collapse to
        // single spaces; empty slices from adjacent separators are dropped.
        return string.Join(
            " ",
            SeparatedByWhitespacesAndNewlines(string.Join(" ", kept)).Where(part => part.Length > 0));
    }

    /// Leading quote markers: `>` characters, and spaces or tabs directly before one.
    private static string StripQuoteMarkers(string line)
    {
        string[] characters = line.Characters();
        int start = 0;
        while (start < characters.Length)
        {
            string character = characters[start];
            // A space or tab is stripped only when a `>` follows it, so for "> > hi" both markers
            // and the space between them go, while the space before "hi" is kept and later trimmed
            // away.
            bool isMarker = character == ">" || character == " " || character == "\t";
            bool precedesQuote = start + 1 < characters.Length && characters[start + 1] == ">";
            if (!isMarker || (character != ">" && !precedesQuote))
            {
                break;
            }

            start += 1;
        }

        return string.Concat(characters[start..]);
    }

    /// A quoted Outlook-for-Mac signature line: a short line mentioning both `outlook` and `mac`
    /// that is no sentence (does not end with a period, `?`, or `!`). A short sentence
    /// (`That's the thing about Outlook mac.`) stays.
    private static bool IsClientSignatureLine(string line)
    {
        const int clientSignatureMaxWords = 6;

        string lowercase = line.Lowercased();
        if (!lowercase.ContainsCharacters("outlook")
            || !lowercase.ContainsCharacters("mac")
            || SwiftText.Split(line, ' ').Count(part => part.Length > 0) > clientSignatureMaxWords)
        {
            return false;
        }

        // The line is non-empty here because it contains "outlook", so Last() always has a
        // character to read.
        string end = line.TrimmingWhitespaces().Last();
        return end != "." && end != "!" && end != "?";
    }

    /// Slices `text` at each whitespace or newline character, lazily.
    private static IEnumerable<string> SeparatedByWhitespacesAndNewlines(string text)
    {
        int start = 0;
        for (int index = 0; index < text.Length; index++)
        {
            if (text[index].IsWhitespaceOrNewline())
            {
                yield return text[start..index];
                start = index + 1;
            }
        }

        // The final slice is always yielded, so a string ending in whitespace produces a trailing
        // empty slice, and empty input yields one empty slice.
        yield return text[start..];
    }

    internal static string TrimmingUnits(this string value, Func<char, bool> isTrimmed)
    {
        int start = 0;
        int end = value.Length;
        while (start < end && isTrimmed(value[start]))
        {
            start += 1;
        }

        // `end > start` stops the second loop from passing the first, so an input made entirely of
        // trimmed characters yields an empty string.
        while (end > start && isTrimmed(value[end - 1]))
        {
            end -= 1;
        }

        return value[start..end];
    }

    private static bool IsNameTrim(char unit) => unit is ' ' or '"' or '\'' or ',' or '<' or '>' or '\u00A0';

    internal sealed record ParsedMessage(string Sender, string Content);

    /// The account user's names and address and the recipient's, used to attribute quoted headers.
    internal sealed record EmailIdentity(
        IReadOnlyList<string> UserNames,
        string? UserEmail,
        IReadOnlyList<string> RecipientNames,
        string? RecipientEmail)
    {
        internal static EmailIdentity User(string? userName)
        {
            // A null or empty user name yields no names at all, because an empty name would
            // otherwise take part in matching.
            IReadOnlyList<string> userNames = userName is { Length: > 0 } value ? [value] : [];
            return new EmailIdentity(userNames, null, [], null);
        }

        internal bool MatchesUser(string? name, string? email) => Matches(name, email, UserNames, UserEmail);

        /// <summary>
        /// Both addresses must be non-empty, so an unknown user address never matches a header that
        /// lacks one.
        /// </summary>
        internal bool MatchesUserByEmail(string? email) =>
            email is { Length: > 0 }
            && UserEmail is { Length: > 0 } userEmail
            && email.ComparesSameIgnoringCase(userEmail);

        internal bool MatchesRecipient(string? name, string? email) =>
            Matches(name, email, RecipientNames, RecipientEmail);

        private static bool Matches(
            string? name,
            string? email,
            IReadOnlyList<string> names,
            string? accountEmail)
        {
            if (email is { Length: > 0 }
                && accountEmail is { Length: > 0 }
                && email.ComparesSameIgnoringCase(accountEmail))
            {
                return true;
            }

            // This runs even when the addresses differ, so a matching display name alone is
            // enough.
            return names.Any(candidate => FuzzyNameMatch(name, candidate));
        }

        private static bool FuzzyNameMatch(string? lhs, string? rhs)
        {
            string left = lhs is { } leftValue ? leftValue.Lowercased() : "";
            string right = rhs is { } rightValue ? rightValue.Lowercased() : "";
            // An empty side would be contained in every string, so either side being empty counts
            // as no match.
            if (left.Length == 0 || right.Length == 0)
            {
                return false;
            }

            // Containment works in both directions, so "Ann" and "Ann Smith" match each other
            // whichever side holds the longer name.
            return left.CanonicallyEqual(right) || left.ContainsCharacters(right) || right.ContainsCharacters(left);
        }
    }
}
