using System.Globalization;
using System.Text;

namespace QuareLia.Windows.Memory;

/// <summary>
/// Pure text rules for contact cards, expression banks, reply pairs and the places a conversation happens.
/// </summary>
internal static partial class MemoryText
{
    // ----- Expressions -----

    /// <summary>
    /// The phrases the person uses again and again. With at least 10 messages from other people, a phrase is
    /// scored by how much more often the person uses it than the others do; otherwise only phrases of several
    /// words and emoji reactions count, scored by how often they occur. Returns nothing under 10 messages from
    /// the person, and at most 40 phrases.
    /// </summary>
    internal static List<Expression> ExpressionBank(IReadOnlyList<string> person, IReadOnlyList<string> others)
    {
        if (person.Count < 10) return [];

        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        var other = new Dictionary<string, int>(StringComparer.Ordinal);
        var surfaceCounts = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        var surfaceFirst = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        var personWords = new HashSet<string>(StringComparer.Ordinal);
        var keys = new List<string>();
        int written = 0;
        foreach (var message in person)
        {
            // Words that stand apart anywhere in her messages; a one-word key not among them is
            // only a fragment of longer text.
            personWords.UnionWith(ApartWords(message));
            foreach (var (key, shown) in Grams(message))
            {
                // Keys keep first-seen order so candidates are built in a stable order before
                // sorting.
                if (!counts.ContainsKey(key)) keys.Add(key);
                counts[key] = counts.GetValueOrDefault(key) + 1;
                if (!surfaceCounts.TryGetValue(key, out var c)) surfaceCounts[key] = c = new Dictionary<string, int>(StringComparer.Ordinal);
                c[shown] = c.GetValueOrDefault(shown) + 1;
                if (!surfaceFirst.TryGetValue(key, out var f)) surfaceFirst[key] = f = new Dictionary<string, int>(StringComparer.Ordinal);
                // The running counter records when each spelling first appeared, breaking ties
                // between equally common spellings in favour of the earliest.
                if (!f.ContainsKey(shown)) f[shown] = written++;
            }
        }
        foreach (string message in others)
        {
            foreach (var (key, _) in Grams(message))
                other[key] = other.GetValueOrDefault(key) + 1;
        }

        double personTotal = person.Count;
        double otherTotal = others.Count;
        bool useOther = others.Count >= 10;

        var candidates = new List<(string Key, int Count, double Score, int Words)>();
        foreach (string key in keys)
        {
            int c = counts[key];
            // A phrase counted once per occurrence, so c can exceed the message count; with 200
            // messages the 3% floor needs c >= 6, with 50 messages the floor of 3 rules.
            if (c < 3 || c * 100 < 3 * person.Count) continue; // at least 3 messages, at least 3%

            int words = key.Count(ch => ch == ' ') + 1;
            // A single word that never stands apart in her messages only
            // counts when it is made of emoji.
            bool singleAlien = words == 1 && !personWords.Contains(key);
            if (singleAlien && !Tokens(key).All(t => t.Kind == TokenKind.Emoji)) continue;

            double score;
            if (useOther)
            {
                // Her rate for the phrase against the others' smoothed rate;
                // a phrase she uses less than twice as often is dropped.
                double pCase = c / personTotal;
                // Add-one smoothing keeps a phrase the others never used from dividing by zero:
                // with 20 other messages and no use, pOther is 1/22, so her 5 uses in 50 messages
                // give a ratio of 2.2.
                double pOther = (other.GetValueOrDefault(key) + 1) / (otherTotal + 2);
                double ratio = pCase / pOther;
                if (ratio < 2) continue;
                // Because the ratio is at least 2 here, the log is positive and every score stays
                // above zero; frequent phrases outrank rarer ones of equal ratio.
                score = c * Math.Log(ratio);
            }
            else
            {
                // Without other messages to compare with, only phrases of
                // several words and emoji reactions count.
                bool reaction = Tokens(key).All(t => t.Kind == TokenKind.Emoji);
                if (words < 2 && !reaction) continue;
                score = c;
            }
            candidates.Add((key, c, score, words));
        }

        // Longest first, then most frequent, then by text.
        candidates.Sort((a, b) =>
        {
            // Longer phrases must come first so that the subsumption pass below has every longer
            // phrase kept before any shorter one inside it is judged.
            if (a.Words != b.Words) return b.Words.CompareTo(a.Words);
            if (a.Count != b.Count) return b.Count.CompareTo(a.Count);
            return CompareScalars(a.Key, b.Key);
        });

        // A phrase inside a longer kept one is dropped when its count is
        // within 25% of the longer one's.
        var kept = new List<(string Key, int Count, double Score, int Words)>();
        foreach (var current in candidates)
        {
            // Padding both sides with spaces makes the containment test match whole words only, so
            // "go" is not found inside "good".
            string padded = " " + current.Key + " ";
            // Only a longer kept phrase can absorb this one, and only when this one is not much
            // more frequent; a shorter phrase used far more on its own survives.
            bool subsumed = kept.Any(k => k.Words > current.Words && Contains(" " + k.Key + " ", padded) && current.Count <= Subsumed * k.Count);
            if (!subsumed) kept.Add(current);
        }

        // Highest score first, then most frequent, then by text.
        kept.Sort((a, b) =>
        {
            if (a.Score != b.Score) return b.Score.CompareTo(a.Score);
            if (a.Count != b.Count) return b.Count.CompareTo(a.Count);
            return CompareScalars(a.Key, b.Key);
        });
        // The displayed text is the spelling she used most for the key, ties going to the one she
        // wrote first.
        return kept
            .Take(40)
            .Select(c => new Expression(
                surfaceCounts[c.Key].Keys
                    .OrderByDescending(s => surfaceCounts[c.Key][s])
                    .ThenBy(s => surfaceFirst[c.Key][s])
                    .First(),
                c.Count,
                // Rounded to six decimal places.
                Math.Round(c.Score * 1_000_000, MidpointRounding.AwayFromZero) / 1_000_000))
            .ToList();
    }

    /// <summary>
    /// Whether the expression bank has gone stale: the conversation has grown 10 messages since the bank was
    /// built, or it was built 30 days ago or more and there are at least 10 messages.
    /// </summary>
    internal static bool ExpressionsStale(int messages, int basis, double built, double now)
    {
        // 2,592,000 seconds is 30 days, so built and now are in seconds.
        return ExpressionsDueByCount(messages, basis) || (messages >= 10 && now - built >= 2_592_000);
    }

    /// <summary>Whether 10 messages have come since the bank was built — the part of <see cref="ExpressionsStale"/> decided by the message count.</summary>
    internal static bool ExpressionsDueByCount(int messages, int basis)
    {
        // A basis of zero means no bank yet, so one is due as soon as there are 10 messages.
        return messages >= 10 && (basis == 0 || messages - basis >= 10);
    }

    /// <summary>Whether a phrase has tokens and every one of them is an emoji.</summary>
    internal static bool EmojiOnly(string phrase)
    {
        var tokens = Tokens(phrase);
        return tokens is { Count: > 0 } && tokens.All(t => t.Kind == TokenKind.Emoji);
    }

    /// <summary>How often her messages carry an emoji. Nothing under 5 non-empty messages.</summary>
    internal static StyleStats? Style(IReadOnlyList<string> person)
    {
        var texts = person.Select(Strip).Where(t => t.Length > 0).ToList();
        if (texts.Count < 5) return null;
        double rate = (double)texts.Count(HasEmoji) / texts.Count;
        // The same threshold constant serves as the "often" cut-off for the emoji rate.
        return new StyleStats(rate >= EditedOverlap ? "often" : rate > 0 ? "rarely" : "never");
    }

    /// <summary>What a language calls its diacritics, or null when the language is not valid or has no label.</summary>
    internal static string? DiacriticsLabel(string? language)
    {
        string? canonical = CardValue("language", language!);
        if (canonical is null) return null;
        return DiacriticsLabels.GetValueOrDefault(canonical);
    }

    /// <summary>What a language name may be made of — letters, and the space, apostrophes, parentheses, comma and hyphen.</summary>
    private static bool IsLanguageRune(Rune r)
    {
        var category = Rune.GetUnicodeCategory(r);
        return (category is UnicodeCategory.UppercaseLetter
                or UnicodeCategory.LowercaseLetter
                or UnicodeCategory.TitlecaseLetter
                or UnicodeCategory.ModifierLetter
                or UnicodeCategory.OtherLetter)
            || r.Value is 0x20 or 0x27 or 0x28 or 0x29 or 0x2C or 0x2D or 0x2019;
    }

    /// <summary>The text with every run of whitespace as one space and nothing at either end.</summary>
    internal static string OneLine(string text)
    {
        var sb = new StringBuilder(text.Length);
        bool pending = false;
        foreach (var r in text.EnumerateRunes())
        {
            // Spaces before the first visible character set nothing pending, and trailing spaces
            // are never flushed, so both ends come out bare.
            if (IsSpace(r)) { if (sb.Length > 0) pending = true; continue; }
            if (pending) { sb.Append(' '); pending = false; }
            sb.Append(r.ToString());
        }
        return sb.ToString();
    }

    /// <summary>
    /// A card value when the field accepts it: a language name of letters up to 40 characters, instructions on
    /// one line up to 300 characters, or one of the field's choices. Null otherwise.
    /// </summary>
    internal static string? CardValue(string field, string value)
    {
        if (value is null || !CardFields.Contains(field)) return null;
        if (field == "language")
        {
            var name = Strip(value);
            // Length is counted in Unicode scalars, so a name of 40 letters outside the Basic
            // Multilingual Plane still passes.
            return name.Length > 0 && ScalarCount(name) <= 40 && name.EnumerateRunes().All(IsLanguageRune) ? name : null;
        }
        if (field == "instructions")
        {
            // One line, at most 300 characters, no control characters.
            var line = OneLine(value);
            return line.Length > 0 && ScalarCount(line) <= 300
                && !line.EnumerateRunes().Any(r => Rune.GetUnicodeCategory(r) == UnicodeCategory.Control)
                ? line : null;
        }
        // A field without free text accepts only an exact, case-sensitive match among its choices.
        return CardChoices[field].Contains(value) ? value : null;
    }

    /// <summary>
    /// A contact's card as it is used: the user's value for each field first, then the learned one (never for
    /// user-only fields). Diacritics are left out unless the language has a diacritics label.
    /// </summary>
    internal static Dictionary<string, string> PersonCard(IReadOnlyDictionary<string, string> learned, IReadOnlyDictionary<string, string> user)
    {
        var card = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string field in CardFields)
        {
            // A learned value is never used for a user-only field, even when one is stored.
            string? fromData = UserOnlyFields.Contains(field) ? null : CardValue(field, learned.GetValueOrDefault(field)!);
            string? value = CardValue(field, user.GetValueOrDefault(field)!) ?? fromData;
            // Diacritics only count for a language that has a label for them.
            if (field == "diacritics" && DiacriticsLabel(card.GetValueOrDefault("language")) is null) value = null;
            if (value is not null) card[field] = value;
        }
        return card;
    }

    /// <summary>
    /// The exchanges to teach style from: each run of her own turns joined by newlines as one reply, paired with
    /// the other person's turn just before it, or with none when the run opens the conversation.
    /// </summary>
    internal static List<(string? Prompt, string Response)> ReplyPairs(IReadOnlyList<(bool Mine, string Text)> turns)
    {
        var pairs = new List<(string? Prompt, string Response)>();
        int i = 0;
        while (i < turns.Count)
        {
            if (!turns[i].Mine) { i++; continue; }
            // J ends just past the last of her consecutive turns, so each run becomes a single
            // reply.
            int j = i; while (j < turns.Count && turns[j].Mine) j++;
            string reply = string.Join("\n", turns.Skip(i).Take(j - i).Select(t => t.Text));
            // The turn just before the run, if it is theirs, is what the reply answers.
            string? prompt = i > 0 && !turns[i - 1].Mine ? turns[i - 1].Text : null;
            pairs.Add((prompt, reply));
            // Skipping to j ensures no turn of hers is counted in two replies.
            i = j;
        }
        return pairs;
    }

    /// <summary>The text cut to the limit, at a word boundary when one is near, with "…" marking that there was more.</summary>
    internal static string Trim(string text, int limit)
    {
        var cleaned = Strip(text);
        var runes = Runes(cleaned);
        if (runes.Length <= limit) return cleaned;
        // One place is left for the ellipsis, so the result is at most limit scalars long; a limit
        // of 0 or 1 gives just the ellipsis.
        var cut = runes.Take(Math.Max(0, limit - 1)).ToArray();
        int at = Array.FindLastIndex(cut, r => r.Value is 10 or 32);
        // The cut moves back to a space or newline only when that keeps at least 60% of the limit:
        // with a limit of 100, a space at index 59 is ignored and one at 60 is used.
        if (at >= (int)(limit * 0.6)) cut = cut[..at];
        return RStrip(Join(cut)) + "…";
    }

    /// <summary>A lookup from each value to its word.</summary>
    private static IReadOnlyDictionary<string, string> Words(params (string Value, string Word)[] words) =>
        words.ToDictionary(w => w.Value, w => w.Word, StringComparer.Ordinal);

    /// <summary>A short summary of a contact's card for its row.</summary>
    internal static string PersonSummary(IReadOnlyDictionary<string, string>? card)
    {
        var parts = new List<string>();
        foreach (string field in SummaryOrder)
        {
            string? value = CardValue(field, card?.GetValueOrDefault(field)!);
            if (value is null) continue;
            string word;
            if (field == "diacritics")
            {
                // Named with the language's own word for its diacritics; left
                // out when the language has none.
                string? label = DiacriticsLabel(card?.GetValueOrDefault("language"));
                if (label is null) continue;
                word = "no " + label.ToLowerInvariant();
            }
            else
            {
                word = field == "language" ? value : SummaryWords[field][value];
            }
            // The language is shown as written; any other first word is capitalized.
            if (parts.Count == 0 && field != "language") word = Capitalized(word);
            parts.Add(word);
        }
        return string.Join(SummarySeparator, parts);
    }

    /// <summary>The word with its first letter upper-cased.</summary>
    private static string Capitalized(string word)
    {
        var r = Runes(word);
        return r.Length == 0 ? word : Rune.ToUpperInvariant(r[0]).ToString() + Join(r[1..]);
    }

    /// <summary>What one of a field's choices is shown as; the value itself when it has no label.</summary>
    internal static string ChoiceLabel(string field, string value)
    {
        return field == "language" ? value : (ChoiceLabels.GetValueOrDefault(field)?.GetValueOrDefault(value) ?? value);
    }

    /// <summary>What one of a contact's card rows shows — the user's value, else the learned one, else the default — and the picker's automatic entry.</summary>
    internal static (string Value, string Automatic) CardPicker(string field, IReadOnlyDictionary<string, string>? learned, IReadOnlyDictionary<string, string>? user)
    {
        string? mine = CardValue(field, user?.GetValueOrDefault(field)!);
        string? fromData = UserOnlyFields.Contains(field) ? null : CardValue(field, learned?.GetValueOrDefault(field)!);
        string notSet = CardDefaults.GetValueOrDefault(field) ?? NotSet;
        string automatic = fromData is not null ? $"Automatic ({ChoiceLabel(field, fromData)})" : notSet;
        string shown = mine is not null ? ChoiceLabel(field, mine) : fromData is not null ? ChoiceLabel(field, fromData) : notSet;
        return (shown, automatic);
    }

    /// <summary>Whether the instructions field has edits not yet saved, or "saved" right after a non-empty save.</summary>
    internal static string? InstructionsStatus(string draft, string saved, bool justSaved)
    {
        if (OneLine(draft) != saved) return "unsaved";
        return justSaved && saved.Length > 0 ? "saved" : null;
    }

    /// <summary>Whether a person is listed at all: only with at least one private conversation.</summary>
    internal static bool PersonListed(int privateConversations) => privateConversations > 0;

    /// <summary>Everything before the first space, or all of it.</summary>
    internal static string FirstName(string name)
    {
        var runes = Runes(Strip(name));
        for (var i = 0; i < runes.Length; i++)
        {
            if (IsSpace(runes[i])) return Join(runes[..i]);
        }
        return Join(runes);
    }

    /// <summary>Names joined by ", " with "&amp;" before the last; past three, the first two and how many more.</summary>
    internal static string NameList(IEnumerable<string> names)
    {
        var clean = names.Select(Strip).Where(n => n.Length > 0).ToList();
        return clean.Count switch
        {
            0 => "",
            1 => clean[0],
            2 or 3 => string.Join(", ", clean.Take(clean.Count - 1)) + " & " + clean[^1],
            _ => $"{clean[0]}, {clean[1]} & {clean.Count - 2} more",
        };
    }

    /// <summary>Whether a character is a letter.</summary>
    private static bool IsLetter(Rune rune)
    {
        var category = Rune.GetUnicodeCategory(rune);
        return category >= UnicodeCategory.UppercaseLetter && category <= UnicodeCategory.OtherLetter;
    }

    private static bool IsHostRune(Rune rune) => rune.Value == 45 || IsLetter(rune)
        || Rune.GetUnicodeCategory(rune) == UnicodeCategory.DecimalDigitNumber;

    private static string Bare(string host) => host.StartsWith("www.", StringComparison.Ordinal) ? host[4..] : host;

    /// <summary>
    /// The hostname in what was typed, lower-cased and without scheme, path, query, fragment, user info, port,
    /// trailing dots or a leading "www.". Null when it is empty, holds a space, has fewer than two labels, an
    /// empty label, a label starting or ending with a hyphen, a character other than letters, digits and hyphens,
    /// or a top-level domain that is not at least two letters.
    /// </summary>
    internal static string? SiteHost(string text)
    {
        // Lower-casing is done per scalar before any check, so later comparisons are ordinal on
        // lower-case text.
        string t = string.Concat(Strip(text).EnumerateRunes().Select(r => Rune.ToLowerInvariant(r).ToString()));
        if (t.Length == 0 || t.EnumerateRunes().Any(IsSpace)) return null;
        int scheme = t.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) t = t[(scheme + 3)..];
        foreach (var mark in "/?#")
        {
            // Each cut keeps only what precedes the mark, so the order of the three marks does not
            // change the result.
            int cut = t.IndexOf(mark);
            if (cut >= 0) t = t[..cut];
        }
        // LastIndexOf returns -1 when there is no at sign, so this keeps the whole string.
        t = t[(t.LastIndexOf('@') + 1)..]; // drop any user info
        int port = t.IndexOf(':');
        if (port >= 0) t = t[..port];
        t = Bare(t.TrimEnd('.'));
        var labels = t.Split('.');
        if (labels.Length < 2) return null; // a top-level domain is not an address
        foreach (string label in labels)
        {
            // No empty label and no hyphen at either end of a label.
            if (label.Length == 0 || label[0] == '-' || label[^1] == '-' || !label.EnumerateRunes().All(IsHostRune)) return null;
        }
        // The top-level domain is at least two letters.
        string tld = labels[^1];
        if (ScalarCount(tld) < 2 || !tld.EnumerateRunes().All(IsLetter)) return null;
        return t;
    }

    /// <summary>
    /// The places a conversation belongs to: the place itself, and when the conversation is a chat service's
    /// and the place is one of that service's websites, every other given place on that service's hosts too.
    /// </summary>
    internal static List<string> ChatPlaces(string conversationKey, string placeKey, IEnumerable<string> places)
    {
        var hosts = ServiceHosts(conversationKey);
        // Without a matching service or a service website, the place stands alone.
        if (hosts is null || !ServicePlace(placeKey, hosts)) return [placeKey];
        return [placeKey, .. places.Where(p => p != placeKey && ServicePlace(p, hosts))];
    }

    private static string[]? ServiceHosts(string conversationKey)
    {
        // The service name is the text between "chat:" and the first slash; keys without a slash
        // never name a service.
        if (!conversationKey.StartsWith("chat:", StringComparison.Ordinal) || !conversationKey.Contains('/')) return null;
        string name = conversationKey["chat:".Length..].Split('/', 2)[0];
        return MemoryChatAddressData.Services.FirstOrDefault(s => s.Name == name)?.Hosts;
    }

    private static bool ServicePlace(string placeKey, string[] hosts) =>
        placeKey.StartsWith("web:", StringComparison.Ordinal) && hosts.Contains(Bare(placeKey[4..]));

    /// <summary>Whether any of a conversation's places is excluded (<see cref="PlaceExcluded"/>).</summary>
    internal static bool ConversationExcluded(IEnumerable<string> placeKeys, IReadOnlyCollection<string> excluded) =>
        placeKeys.Any(p => PlaceExcluded(p, excluded));

    /// <summary>Whether a place is on the exclusion list — by its exact key, or for a website by an excluded host or one of its subdomains.</summary>
    internal static bool PlaceExcluded(string placeKey, IReadOnlyCollection<string> excluded)
    {
        if (excluded.Contains(placeKey)) return true;
        if (!placeKey.StartsWith("web:", StringComparison.Ordinal)) return false;
        string host = Bare(placeKey[4..]);
        foreach (string key in excluded)
        {
            if (!key.StartsWith("web:", StringComparison.Ordinal)) continue;
            string ex = Bare(key[4..]);
            // The leading dot keeps "notexample.com" from matching an excluded "example.com"; an
            // empty excluded host matches nothing.
            if (ex.Length > 0 && (host == ex || host.EndsWith("." + ex, StringComparison.Ordinal))) return true;
        }
        return false;
    }

    /// <summary>
    /// The known place that what was typed names: by its shown name, or for a website by its host, so a change
    /// of scheme still matches.
    /// </summary>
    internal static string? SeenMatch(string typed, IReadOnlyList<(string Key, string Display)> places)
    {
        var key = Key(typed);
        // Typed text that is only whitespace matches no place.
        if (Strip(key).Length == 0) return null;
        foreach (var (name, display) in places)
        {
            // Shown names are tried before hosts, so a name match wins over a website with the
            // same host.
            if (Key(display) == key) return name;
        }
        var host = SiteHost(typed);
        if (host is not null)
        {
            foreach (var (name, _) in places)
            {
                if (name.StartsWith("web:", StringComparison.Ordinal) && Bare(name[4..]) == host) return name;
            }
        }
        return null;
    }

    /// <summary>Whether a website is already covered by another excluded website among the places, such as a parent domain.</summary>
    private static bool Covered(string placeKey, IReadOnlyList<ChoosePlace> places)
    {
        if (!placeKey.StartsWith("web:", StringComparison.Ordinal)) return false;
        string host = Bare(placeKey[4..]);
        var hidden = places.Where(p => p.Excluded && p.Key.StartsWith("web:", StringComparison.Ordinal) && Bare(p.Key[4..]) != host)
            .Select(p => p.Key).ToHashSet(StringComparer.Ordinal);
        return PlaceExcluded(placeKey, hidden);
    }

    private static bool IsWebsite(string placeKey) => placeKey.StartsWith("web:", StringComparison.Ordinal);
}
