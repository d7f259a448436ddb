using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace QuareLia.Windows.Memory;

/// <summary>
/// The pure half of the memory index: address grammar, name normalisation,
/// merge and routing decisions.
/// </summary>
internal static partial class MemoryText
{
    /// <summary>
    /// Parses a chat URL into <c>chat:&lt;service&gt;/&lt;segments&gt;</c>: the host picks the
    /// service, that service's own grammar picks the segments. A URL no grammar claims
    /// is not a chat, and yields null rather than a guess.
    /// </summary>
    internal static ChatAddressMatch? ChatAddress(string url)
    {
        if (url is null)
        {
            return null;
        }
        // Tabs and line breaks are removed anywhere in the URL, not only at its ends, so a link
        // wrapped across lines parses as one.
        string remainder = url.Trim()
            .Replace("\t", "", StringComparison.Ordinal)
            .Replace("\r", "", StringComparison.Ordinal)
            .Replace("\n", "", StringComparison.Ordinal);

        // Scheme (RFC 3986 section 3.1).
        string scheme = "";
        int colon = remainder.IndexOf(':');
        // A scheme needs a letter first and at least one character before the colon; otherwise the
        // text keeps its colon and the scheme test below rejects it.
        if (colon > 0 && char.IsAsciiLetter(remainder[0])
            && remainder[..colon].All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '-' or '.'))
        {
            scheme = remainder[..colon].ToLowerInvariant();
            remainder = remainder[(colon + 1)..];
        }

        // Authority up to the first "/", "?" or "#" (section 3.2), sections peeled in order:
        // fragment, then query, then path.
        string authority = "";
        if (remainder.StartsWith("//", StringComparison.Ordinal))
        {
            // The search starts at index 2 so the "//" itself is not taken as the path start.
            int pathStart = remainder.IndexOfAny(['/', '?', '#'], 2);
            if (pathStart < 0)
            {
                pathStart = remainder.Length;
            }
            authority = remainder[2..pathStart];
            remainder = remainder[pathStart..];
            // An opened "[" must also close, and a "]" must have been opened.
            if (authority.Contains('[') != authority.Contains(']'))
            {
                return null;
            }
        }
        string fragment = "";
        int hash = remainder.IndexOf('#');
        if (hash >= 0)
        {
            fragment = remainder[(hash + 1)..];
            remainder = remainder[..hash];
        }
        int question = remainder.IndexOf('?');
        string path = question >= 0 ? remainder[..question] : remainder;

        // Only the two schemes the chat hosts serve.
        if (scheme is not ("http" or "https"))
        {
            return null;
        }

        // Host is the rest of the authority after the last "@", minus any ":port"
        // (section 3.2.3). A bracketed IPv6 host ends at its "]".
        string hostPort = authority[(authority.LastIndexOf('@') + 1)..];
        // With brackets the host is what lies inside them; without, it ends at the first ":", so
        // "host:8080" gives "host".
        int bracket = hostPort.IndexOf('[');
        string host = bracket >= 0
            ? hostPort[(bracket + 1)..].Split(']')[0]
            : hostPort.Split(':')[0];
        host = host.ToLowerInvariant();
        if (host.Length == 0)
        {
            return null;
        }
        if (host.StartsWith("www.", StringComparison.Ordinal))
        {
            host = host[4..];
        }

        // The query is dropped here but the fragment is kept, so grammars can read a route held
        // after "#", while tracking parameters never reach a key.
        string normalised = path + (fragment.Length > 0 ? "#" + fragment : "");
        foreach (var (service, shape, kinds) in ChatAddressRules)
        {
            if (!service.Hosts.Contains(host, StringComparer.Ordinal))
            {
                continue;
            }
            var match = shape.Match(normalised);
            // Match.Success also fires at a later index, and a match that starts
            // further in would shift a segment - so the match must start at the
            // beginning of the URL.
            if (!match.Success || match.Index != 0)
            {
                continue;
            }
            // service.Id lists the regex group numbers that become the key segments, in key order;
            // a group that matched nothing leaves an empty segment and passes the URL to the next
            // rule.
            var segments = service.Id.Select(i => match.Groups[i].Value).ToList();
            if (segments.Any(c => c.Length == 0))
            {
                continue;
            }
            ChatKind? kind = null;
            // Kind tests run in list order and the first whose pattern matches its group wins;
            // when none match, the kind stays null and the address is still returned.
            foreach (var (group, value, found) in kinds)
            {
                if (value.IsMatch(match.Groups[group].Value))
                {
                    kind = found;
                    break;
                }
            }
            // For example, segments "abc" and "42" under service name "x" yield the key
            // "chat:x/abc/42".
            return new ChatAddressMatch("chat:" + service.Name + "/" + string.Join("/", segments), kind);
        }
        return null;
    }

    /// Whether a sender label is a provider tag for an unknown speaker.
    internal static bool IsPlaceholderSender(string label) =>
        PlaceholderSenders.Contains(Strip(label), StringComparer.Ordinal);

    /// <summary>
    /// Maps a label to its canonical phone form: its digits, after a "+" when it
    /// has one. A label with anything but digits, spaces, separators and bidi
    /// marks, or with fewer than seven digits, is returned unchanged.
    /// </summary>
    internal static string PhoneForm(string label)
    {
        var digits = new StringBuilder();
        bool plus = false;
        foreach (Rune rune in label.EnumerateRunes())
        {
            int scalar = rune.Value;
            // Only ASCII digits count, so a number written in other scripts' digits returns the
            // label unchanged.
            if (scalar is >= 0x30 and <= 0x39)
            {
                digits.Append((char)rune.Value);
            }
            else if (rune.Value == 0x2B)
            {
                plus = true;
            }
            else if (!IsSpace(rune) && !IsPhoneSeparator(rune) && !IsBidiMark(rune.Value))
            {
                return label;
            }
        }
        // For example, "+1 (555) 010-4477" becomes "+15550104477"; "555-12" keeps only six digits
        // and comes back as written. A "+" anywhere, even after the digits, still leads the
        // result.
        return digits.Length < 7 ? label : (plus ? "+" : "") + digits;
    }

    /// <summary>
    /// Characters a phone number legitimately writes between its digits: the
    /// Unicode hyphen family and minus sign, <c>(</c> and <c>)</c>, comma, ASCII
    /// hyphen, period and slash.
    /// </summary>
    internal static bool IsPhoneSeparator(Rune rune)
    {
        int scalar = rune.Value;
        // 0x28 and 0x29 are the parentheses, and 0x2C to 0x2F are comma, hyphen-minus, period and
        // slash.
        return scalar is >= 0x2010 and <= 0x2015 or 0x2212 or 0x28 or 0x29 or >= 0x2C and <= 0x2F;
    }

    /// <summary>
    /// The directional marks a client may insert around a number it rewrites:
    /// LEFT-TO-RIGHT and RIGHT-TO-LEFT MARK, the embedding and override controls,
    /// and the isolates.
    /// </summary>
    internal static bool IsBidiMark(int scalar)
    {
        return scalar is 0x200E or 0x200F or >= 0x202A and <= 0x202E or >= 0x2066 and <= 0x2069;
    }

    /// <summary>
    /// A re-render changes text without changing identity. A stand continues when
    /// the two reads are equal, when they share a turn whose text after the sender
    /// runs at least twelve scalars, or when they share two adjacent turns in the
    /// same order.
    /// </summary>
    internal static bool StandContinues(IReadOnlyList<string> previous, IReadOnlyList<string> visible)
    {
        if (previous.SequenceEqual(visible, StringComparer.Ordinal))
        {
            return true;
        }

        // Despite the name, this set holds the visible turns; each previous turn is looked up in
        // it.
        var previousLines = visible.ToHashSet(StringComparer.Ordinal);
        foreach (string turn in previous)
        {
            if (previousLines.Contains(turn))
            {
                // Turns are stored as sender, unit separator U+001F, text; only the text after the
                // first separator counts toward the twelve scalars, so a long sender name cannot
                // carry a short message.
                int marker = turn.IndexOf("\u001F", StringComparison.Ordinal);
                if (ScalarCount(marker >= 0 ? turn[(marker + "\u001F".Length)..] : turn) >= 12)
                {
                    return true;
                }
            }
        }

        // Short turns: the same two turns, adjacent and in the same order, in both reads.
        var previousPairs = previous.Zip(previous.Skip(1)).ToHashSet();
        return visible.Zip(visible.Skip(1)).Any(previousPairs.Contains);
    }

    /// <summary>
    /// Whether what is on screen shows what is stored: a turn in common of at
    /// least twelve text scalars, or a stored adjacent pair, in order.
    /// </summary>
    internal static bool ShowsStored(IReadOnlyList<string> stored, IReadOnlyList<string> visible)
    {
        var shown = visible.ToHashSet(StringComparer.Ordinal);
        if (stored.Any(turn => shown.Contains(turn) && TextScalars(turn) >= 12))
        {
            return true;
        }
        var storedPairs = stored.Zip(stored.Skip(1)).ToHashSet();
        return visible.Zip(visible.Skip(1)).Any(storedPairs.Contains);
    }

    /// <summary>
    /// How a request card may settle against what is on screen now: in full when
    /// the screen shows what is stored; by the card alone for a one-to-one chat
    /// with a person that was not refused and is not shown elsewhere; else not at all.
    /// </summary>
    internal static RequestUseKind RequestUse(
        IReadOnlyList<string> stored, IReadOnlyList<string> visible,
        bool refused, bool oneToOne, bool othersArePerson, bool elsewhere)
    {
        if (ShowsStored(stored, visible))
        {
            return RequestUseKind.Full;
        }
        // Refused, group, bot-addressed or shown-elsewhere chats fall to None unless the screen
        // itself proves the stored content.
        return (!refused && oneToOne && othersArePerson && !elsewhere)
            ? RequestUseKind.Card : RequestUseKind.None;
    }

    internal static string ChatKindName(ChatKind kind) =>
        kind == ChatKind.Group ? GroupChat : DirectChat;

    /// Only chat and email records under a chat record key carry a chat record.
    internal static bool HasChatRecord(string key, string kind) =>
        (kind == "chat" || kind == "email") && ChatRecordKeys.Any(prefix => key.StartsWith(prefix, StringComparison.Ordinal));

    /// Lowest position in <see cref="KindSources"/> wins.
    internal static string? BetterSource(string? a, string? b)
    {
        if (a is null)
        {
            return b;
        }
        if (b is null)
        {
            return a;
        }
        // A source missing from KindSources has index -1 and so beats every listed one; on a tie
        // the first argument is kept.
        return Array.IndexOf(KindSources, a) > Array.IndexOf(KindSources, b) ? b : a;
    }

    /// <summary>The kind a chat or email record reads as, and what named it: the
    /// address, then the reader (the provider for email), then, for a chat, a single
    /// other writer who is the named person or the chat's name.</summary>
    internal static (string? Kind, string? Source) ReadSign(
        string kind, ChatKind? addressKind, ChatKind? readerKind, string? person, string? chatName,
        IReadOnlyList<MemoryTurn> turns)
    {
        if (kind != "chat" && kind != "email")
        {
            return (null, null);
        }
        if (addressKind is { } address)
        {
            return (ChatKindName(address), "address");
        }
        if (readerKind is { } reader)
        {
            return (ChatKindName(reader), kind == "email" ? "email" : "reader");
        }
        if (kind != "chat")
        {
            return (null, null);
        }
        string? self = Strip(person ?? "");
        // The named person is preferred; the chat's name is the target only when the person is
        // null or strips to empty.
        string? target = self is { Length: > 0 } ? self : Strip(chatName ?? "");
        var others = turns.Where(t => !t.FromUser)
            .Select(t => IsPlaceholderSender(t.Sender) ? "" : Key(t.Sender)).ToHashSet(StringComparer.Ordinal);
        // Exactly one distinct other writer is needed, and it must be the target; an empty set,
        // from a chat with only user turns, never qualifies.
        if (target.Length > 0 && others.SetEquals([Key(target)]))
        {
            return (DirectChat, "name");
        }
        return (null, null);
    }

    /// <summary>Folds one counted chat state into a record. Nulls change nothing,
    /// a disagreeing name raises Conflict, a counted bot raises Bot.</summary>
    internal static ChatRecord? ChatUpdate(ChatRecord? chat, string key, string kind, ChatCount counted)
    {
        if (chat is null)
        {
            // A record is only created when the count brings something; an all-empty count on no
            // record leaves it absent.
            if (counted.Kind is null && counted.Person is null && !counted.Bot)
            {
                return null;
            }
            chat = ChatRecord.Empty;
        }
        string? value = chat.Kind, source = chat.KindSource;
        string? person = chat.Person;
        bool conflict = chat.Conflict, bot = chat.Bot;
        // Group always overrides; direct only applies while the record is not already a group, so
        // a chat never falls back from group to direct.
        if (counted.Kind == GroupChat)
        {
            // On the same kind, the better of the two sources is kept; on a change of kind, the
            // new count's source replaces the old.
            source = value == GroupChat ? BetterSource(source, counted.Source) : counted.Source;
            value = GroupChat;
        }
        else if (counted.Kind == DirectChat && value != GroupChat)
        {
            source = value == DirectChat ? BetterSource(source, counted.Source) : counted.Source;
            value = DirectChat;
        }
        if (counted.Person is { } pending)
        {
            if (person is null)
            {
                person = pending;
            }
            else if (Key(pending) != Key(person))
            {
                // A chat record under a chat: key, or the user's own name on either
                // side, takes the newer name; any other mismatch is a conflict.
                string selfKey = Key("[USER]");
                if (key.StartsWith("chat:", StringComparison.Ordinal) && kind == "chat"
                    || Key(pending) == selfKey || Key(person) == selfKey)
                {
                    person = pending;
                }
                else
                {
                    conflict = true;
                }
            }
        }
        if (counted.Bot)
        {
            bot = true;
        }
        // Self is recomputed from the final person each time rather than carried over, so a later
        // rename can clear it.
        bool self_ = person is { } name && Key(name) == Key("[USER]");
        return new ChatRecord(value, source, person, self_, bot, conflict);
    }

    /// <summary>The person a chat speaks to: its own name, else the one other
    /// writer its mail carries, else none.</summary>
    internal static string? ChatPerson(ChatRecord chat, IReadOnlyList<string> writers)
    {
        if (chat.Person is { } person)
        {
            return person;
        }
        return writers.Count == 1 ? writers[0] : null;
    }

    /// The twins that corroborate a reconstructed group: exactly one other
    /// writer, who is the same person the chat named when it names one, and
    /// the same person in every such twin.
    internal static List<ChatTwin> GroupTwins(ChatRecord chat, IReadOnlyList<ChatTwin> twins)
    {
        var match = twins.Where(twin => twin.Others.Count == 1
            && (chat.Person is null || Key(twin.Others[0]) == Key(chat.Person))).ToList();
        // Every surviving twin must name the same single writer; two twins naming different people
        // void the whole set. No twins also yields an empty list.
        return match.Select(twin => Key(twin.Others[0])).Distinct(StringComparer.Ordinal).Count() == 1
            ? match : [];
    }

    /// <summary>Why a record is on the connectable list, or not: the first
    /// failing condition.</summary>
    internal static string ListingReason(
        ChatRecord chat, IReadOnlyList<string> writers, bool userWrote, IReadOnlyList<ChatTwin>? twins = null)
    {
        if (chat.Conflict)
        {
            return "conflict";
        }
        if (chat.Self)
        {
            return "self";
        }
        if (chat.Bot)
        {
            return "bot";
        }
        if (chat.Kind == GroupChat)
        {
            var corroborated = GroupTwins(chat, twins ?? []);
            if (corroborated.Count == 0)
            {
                return GroupChat;
            }
            // A corroborated group lists only when one of its twins carries a user line.
            return corroborated.Any(twin => twin.UserLine) ? ListedReason : "no-user-line";
        }
        if (chat.Kind != DirectChat)
        {
            return "no-kind";
        }
        if (ChatPerson(chat, writers) is null)
        {
            return "no-person";
        }
        return userWrote ? ListedReason : "no-user-line";
    }

    /// <summary>
    /// Indexes of lines among the last five that could be the label of a newly
    /// revealed line: the send origin holds this key, the merge plan extends over
    /// or gaps at the line, its sender is neither a participant nor the chat, and
    /// it runs at least twelve scalars or is the last line while the latest is visible.
    /// </summary>
    internal static List<int> AnyLabelLines(
        SendOrigin? origin, string key, IReadOnlyList<MemoryTurn> turns, bool latestVisible,
        IEnumerable<string> participants, string? chatName)
    {
        // Nothing is offered unless the send origin was recorded for this same non-empty key.
        if (origin is null || origin.Key is not { Length: > 0 } after || string.IsNullOrEmpty(key) || after != key)
        {
            return [];
        }
        var keys = turns.Select(t => t.Key).ToList();
        var plan = PlanMerge(origin.Order, keys, latestVisible);
        HashSet<int> view;
        if (plan.Action == MergeAction.Extend)
        {
            view = [.. plan.After];
        }
        else if (plan.Action == MergeAction.Gap)
        {
            // On a gap, only indexes the origin judges plausible as the gap are considered.
            view = [.. Enumerable.Range(0, keys.Count).Where(origin.WasPlausibleGap)];
        }
        else
        {
            return [];
        }
        // Participant and chat-name keys that normalise to empty are removed so they never exclude
        // a sender whose key is also empty.
        var selfside = participants.Select(Key).Append(Key(chatName ?? "")).Where(key => key.Length > 0).ToHashSet(StringComparer.Ordinal);
        int last = turns.Count - 1;
        var result = new List<int>();
        // Only the last five turns are scanned; with fewer turns the window starts at zero.
        for (int index = Math.Max(0, turns.Count - 5); index < turns.Count; index++)
        {
            var turn = turns[index];
            // A short line qualifies only as the last one while the latest is visible, since that
            // is where a fresh short reply appears.
            if (!turn.FromUser && view.Contains(index) && !selfside.Contains(Key(turn.Sender)) && (ScalarCount(Key(turn.Text)) >= 12 || (index == last && latestVisible)))
            {
                result.Add(index);
            }
        }
        return result;
    }

    private static bool SharesDistinctTurn(IReadOnlySet<string> origin, IReadOnlyList<string> turns)
    {
        string selfPrefix = Key("[USER]") + "\u001F";
        foreach (string turn in turns)
        {
            // Lines spoken by the user are excluded, since the user's own short lines repeat
            // across chats and do not mark the same conversation.
            if (origin.Contains(turn) && !turn.StartsWith(selfPrefix, StringComparison.Ordinal)
                && ScalarCount(turn[(turn.IndexOf("\u001F", StringComparison.Ordinal) + 1)..]) >= 12)
            {
                return true;
            }
        }
        return false;
    }

    /// The name of a verdict.
    internal static string Name(EditKind kind) => kind switch
    {
        EditKind.Same => "same",
        EditKind.Edited => "edited",
        EditKind.Unrelated => "unrelated",
        _ => "none",
    };

    /// The distinct words of a text under the memory's key normalisation.
    internal static HashSet<string> WordSet(string text) =>
        Key(text).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);

    /// Same, edited or unrelated, by word overlap over the union. An empty
    /// side is unrelated.
    internal static EditKind Edit(string suggested, string sent)
    {
        // Texts equal after key normalisation, such as ones differing only in case or spacing,
        // count as the same before any word count.
        if (string.Equals(Key(suggested), Key(sent), StringComparison.Ordinal))
        {
            return EditKind.Same;
        }
        var words = WordSet(suggested);
        var sentWords = WordSet(sent);
        if (words.Count == 0 || sentWords.Count == 0)
        {
            return EditKind.Unrelated;
        }
        // Jaccard overlap: for example, 3 shared words out of 5 distinct in total gives 0.6,
        // compared against EditedOverlap.
        double overlap = (double)words.Intersect(sentWords).Count() / words.Union(sentWords).Count();
        return overlap >= EditedOverlap ? EditKind.Edited : EditKind.Unrelated;
    }

    /// What a pending line is worth against a detected line: the pending line itself
    /// when the keys are equal or a pending line of at least twelve scalars is
    /// contained; the detected line when it starts with the pending text and the
    /// pending text is at least six tenths of it; else nothing.
    internal static string? MatchSend(string pending, string line)
    {
        string wanted = Key(pending);
        string shown = Key(line);
        // An empty pending key matches nothing; otherwise every line would start with it.
        if (wanted.Length == 0)
        {
            return null;
        }
        int pendingLength = ScalarCount(wanted);
        int shownLength = ScalarCount(shown);
        if (string.Equals(wanted, shown, StringComparison.Ordinal)
            || pendingLength >= 12 && Contains(shown, wanted))
        {
            return pending;
        }
        // Prefix matches need at least two scalars and pending*10 >= shown*6; for example, 6
        // pending scalars match a shown line of up to 10.
        return StartsWith(shown, wanted) && pendingLength >= 2 && pendingLength * 10 >= shownLength * 6
            ? line : null;
    }

    private static bool IsNumberKey(string key) =>
        key.EnumerateRunes().Where(r => r.Value != 0x20).ToList() is { Count: > 0 } runes
        && runes.All(r => Rune.GetUnicodeCategory(r) == UnicodeCategory.DecimalDigitNumber);

    /// Grams of one text, as (key phrase, original span) pairs: runs of one to four
    /// tokens without a character token, runs of two to six with one. Runs of numbers
    /// and one-letter words are skipped, and each phrase is yielded once.
    internal static List<(string Key, string Text)> Grams(string text)
    {
        var tokens = Tokens(text);
        var runes = Runes(text);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var grams = new List<(string Key, string Text)>();
        // Lengths stop at six, and at the token count for short texts; each length is then
        // filtered by whether a character token is present.
        for (int length = 1; length <= 6 && tokens.Count >= length; length++)
        {
            for (int i = 0; i + length <= tokens.Count; i++)
            {
                var window = tokens.GetRange(i, length);
                bool hasChar = window.Any(t => t.Kind == TokenKind.Char);
                // A lone character token is not a phrase, and word-only runs beyond four are too
                // long to repeat.
                if (hasChar && length < 2 || !hasChar && length > 4)
                {
                    continue;
                }
                // A gram of digits is a number, and a one-letter word is nothing either.
                if (window.All(t => IsNumberKey(t.Key)) || length == 1 && window[0].Kind == TokenKind.Word && ScalarCount(window[0].Key) < 2)
                {
                    continue;
                }
                string phrase = string.Join(" ", window.Select(t => t.Key));
                // Only the first occurrence of a phrase is kept, with the original span from that
                // place.
                if (seen.Add(phrase))
                {
                    // The span runs from the first token's start to the last token's end in the
                    // original runes, so the punctuation and spacing between tokens survive.
                    grams.Add((phrase, Join(runes[window[0].Start..window[^1].End])));
                }
            }
        }
        return grams;
    }

    /// <summary>
    /// The words of a text that stand apart: its last word, and every word that
    /// punctuation ends, unless that punctuation is a joiner followed by a word
    /// character.
    /// </summary>
    internal static HashSet<string> ApartWords(string text)
    {
        var runes = Runes(text);
        var words = Tokens(text).Where(t => t.Kind == TokenKind.Word).ToList();
        var apart = new HashSet<string>(StringComparer.Ordinal);
        if (words.Count > 0)
        {
            // The last word is apart even when no punctuation follows it, as end of text counts
            // like punctuation.
            apart.Add(words[^1].Key);
        }
        foreach (var word in words)
        {
            // Punctuation ends the word on that side exactly as a space does; a
            // joiner enclosed by word characters keeps the word whole.
            if (word.End < runes.Length && IsPunctuation(runes[word.End])
                && (!WordJoiners.Contains(runes[word.End].Value)
                    || word.End + 1 >= runes.Length || !IsWord(runes[word.End + 1])))
            {
                apart.Add(word.Key);
            }
        }
        return apart;
    }

    /// Whether a scalar is in one of the Unicode punctuation categories.
    private static bool IsPunctuation(Rune rune)
    {
        var category = Rune.GetUnicodeCategory(rune);
        return category is >= UnicodeCategory.ConnectorPunctuation and <= UnicodeCategory.OtherPunctuation;
    }
}
