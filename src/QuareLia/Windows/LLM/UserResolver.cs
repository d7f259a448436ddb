/*
 * Decides which sender in a "SENDER|MESSAGE" blob is the local user, by exact handle matches or by
 * scoring each sender against the configured names. The constructor trims the names and normalizes
 * handles; ForAccount can take the names from an account full name, and ForMemory builds an
 * exact-only variant. Resolve collects the distinct senders, settles the author at once when
 * exactly one sender matches a handle, and otherwise scores every sender with ScoreSender and
 * needs a single best score of at least MatchThreshold. Resolved then rewrites that sender's lines
 * to "[USER]|" and reports whether the final line is theirs. Fuzzy scoring rests on SlotScore,
 * IsLikelyNickname and a Levenshtein-based Similarity.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuareLia.Windows.LLM;

/// <summary>Decides whether a captured context blob's author is the local user.</summary>
internal sealed class UserResolver
{
    internal UserResolver(string firstName, string lastName, IEnumerable<string> handles = null)
    {
        FirstName = SwiftText.TrimmingWhitespaces(firstName);
        LastName = SwiftText.TrimmingWhitespaces(lastName);
        // A null handle list means no handles; handles that normalize to empty are dropped.
        var normalized = (handles ?? Array.Empty<string>()).Select(NormalizeHandle).Where(handle => handle.Length > 0);
        Handles = new List<string>(normalized);
    }

    internal string FirstName { get; }
    internal string LastName { get; }
    internal IReadOnlyList<string> Handles { get; }
    /// <summary>
    /// The private init is set only from object initializers in this class: ForMemory sets it and
    /// Adding carries it over.
    /// </summary>
    internal bool ExactOnly { get; private init; }

    /// <summary>
    /// Besides being the acceptance bar, this multiplies partial scores, so a single-slot match
    /// reaches it only with a slot score of 1.0 (1.0 × 0.8 = 0.8).
    /// </summary>
    internal const double MatchThreshold = 0.8;

    internal static UserResolver ForAccount(string firstName, string lastName, string accountFullName)
    {
        if (!string.IsNullOrEmpty(firstName))
        {
            return new UserResolver(firstName, lastName ?? "");
        }
        String[] words = SwiftText.Split(accountFullName, ' ').Where(part => part.Length > 0).ToArray();
        // "Ann van Dijk" gives first "Ann" and last "van Dijk"; an empty account name gives empty
        // names, which score zero apart from handles.
        return new UserResolver(words.FirstOrDefault() ?? "", string.Join(' ', words.Skip(1)));
    }

    /// <summary>A resolver that accepts only the typed name as written, plus the given
    /// handle when there is one.</summary>
    internal static UserResolver ForMemory(string firstName, string lastName, string handle)
    {
        UserResolver resolver = ForAccount(firstName, lastName, "");
        // The names are already trimmed by ForAccount; the handle is attached afterwards through
        // Adding.
        UserResolver hardened = new(resolver.FirstName, resolver.LastName) { ExactOnly = true };
        return string.IsNullOrEmpty(handle) ? hardened : hardened.Adding([handle]);
    }

    internal UserResolver Adding(IEnumerable<string> extra) =>
        new(FirstName, LastName, Handles.Concat(extra)) { ExactOnly = ExactOnly };

    /// <summary>
    /// Words drops empty pieces, so runs of spaces collapse to one and "  Ann   Lee " compares like
    /// "Ann Lee".
    /// </summary>
    private static string Folded(string value) =>
        string.Join(' ', Words(SwiftText.FoldingDiacriticsAndCase(SwiftText.TrimmingWhitespaces(value))));

    /// <summary>Shared folding for handles: trim, lowercase, strip leading '@'s.</summary>
    internal static string NormalizeHandle(string value)
    {
        string normalized = SwiftText.Lowercased(SwiftText.TrimmingWhitespaces(value));
        // Every leading '@' is stripped, so "@@ann" becomes "ann".
        while (SwiftText.HasPrefix(normalized, "@"))
        {
            normalized = SwiftText.DroppingFirst(normalized, 1);
        }
        return normalized;
    }

    /// <summary>
    /// Empty parts are skipped, so a resolver with only a first name has no trailing space.
    /// </summary>
    internal string FullName => string.Join(' ', new[] { FirstName, LastName }.Where(part => part.Length > 0));

    /// <summary>Identity confidence for one header sender. A configured handle or the
    /// exact full name counts fully; otherwise each word of the sender is scored against
    /// the first- and last-name words, allowing nicknames and small typos.</summary>
    internal double ScoreSender(string sender)
    {
        string value = SwiftText.TrimmingWhitespaces(SwiftText.Lowercased(sender));
        string normalized = SwiftText.Lowercased(FirstName);
        string lastLower = SwiftText.Lowercased(LastName);
        string whole = lastLower.Length == 0 ? normalized : normalized + " " + lastLower;
        if (value.Length == 0)
        {
            return 0;
        }
        string handleForm = NormalizeHandle(value);
        // The sender is normalized like a handle first, so "@Ann" matches a configured "ann".
        if (Handles.Any(handle => SwiftText.CanonicallyEqual(handle, handleForm)))
        {
            return 1.0; // a configured handle is the identity itself
        }
        // With no first name, only a handle can identify the user.
        if (normalized.Length == 0)
        {
            return 0;
        }
        if (ExactOnly)
        {
            // The typed identity must appear as written (folded for diacritics/case).
            string folded = Folded(sender);
            // No nickname or typo tolerance here: only the folded full name or the folded first
            // name alone scores.
            return folded == Folded(FullName) || folded == Folded(FirstName) ? 1.0 : 0;
        }
        if (SwiftText.CanonicallyEqual(value, whole))
        {
            return 1.0;
        }
        // A glued sender such as "annlee" scores zero instead of going through fuzzy scoring.
        if (IsGluedFullName(value))
        {
            return 0;
        }
        String[] words = Words(value);
        String[] firstWords = Words(normalized);
        String[] lastWords = Words(lastLower);
        double bestFirst = 0;
        double bestLast = 0;
        bool sawName = false;
        foreach (String word in words)
        {
            // A nickname counts fully for the first name but only 0.85 for the last name.
            double first = SlotScore(word, firstWords, nicknameWeight: 1);
            double last = SlotScore(word, lastWords, nicknameWeight: 0.85);
            bestFirst = Math.Max(bestFirst, first);
            bestLast = Math.Max(bestLast, last);
            // A word that matches neither slot but passes IsNameWord marks a possibly different
            // person.
            if (first == 0 && last == 0 && IsNameWord(word))
            {
                sawName = true;
            }
        }
        // An unrecognized name word alongside a partial match suggests a different
        // person: the partial score is weakened then.
        bool unexplainedName = sawName && (bestFirst == 0 || (bestLast == 0 && lastWords.Length != 0));
        // "ann smith" against Ann Lee gives first 1.0, last 0 and an unexplained name, so the
        // score is 1.0 × 0.5 = 0.5 and does not resolve.
        if (bestFirst > 0 && bestLast > 0)
        {
            // "ann lea" against Ann Lee: first 1.0; "lea" has similarity 0.667, scored 0.533; 0.6
            // + 0.213 = 0.813 passes the threshold.
            return Math.Min(1.0, bestFirst * 0.6 + bestLast * 0.4);
        }
        if (bestFirst > 0)
        {
            // An exact first name alone scores 1.0 × 0.8 = 0.8, exactly the threshold, unless
            // another name word lowers it to 0.5.
            return bestFirst * (unexplainedName ? 0.5 : MatchThreshold);
        }
        if (bestLast > 0)
        {
            return bestLast * (unexplainedName ? 0.25 : MatchThreshold);
        }
        double whole2 = Similarity(value, whole);
        // This fallback yields at most 0.5, so it can never reach MatchThreshold on its own.
        return whole2 >= 0.5 ? whole2 * 0.5 : 0;
    }

    private static String[] Words(string value) =>
        SwiftText.Split(value, ' ').Where(word => word.Length > 0).ToArray();

    /// <summary>
    /// Keeps the best over all slot words: 1.0 for an equal word, nicknameWeight for a likely
    /// nickname, otherwise similarity × 0.8 when the similarity is at least 0.6.
    /// </summary>
    internal static double SlotScore(string part, IReadOnlyList<string> words, double nicknameWeight)
    {
        double best = 0;
        foreach (string word in words)
        {
            if (SwiftText.CanonicallyEqual(part, word))
            {
                best = Math.Max(best, 1.0);
            }
            else if (IsLikelyNickname(part, word))
            {
                best = Math.Max(best, nicknameWeight);
            }
            else
            {
                double similarity = Similarity(part, word);
                if (similarity >= 0.6)
                {
                    best = Math.Max(best, similarity * MatchThreshold);
                }
            }
        }
        return best;
    }

    /// <summary>A word that starts with a letter, does not end in a period and holds at
    /// least two letters.</summary>
    internal static bool IsNameWord(string part)
    {
        string[] characters = SwiftText.Characters(part);
        if (characters is not { Length: > 0 } || !SwiftText.IsLetter(characters[0]))
        {
            return false;
        }
        // Initials such as "J." and one-letter words are not name words; "Al" is.
        return !SwiftText.HasSuffix(part, ".") && SwiftText.Count(SwiftText.Letters(part)) >= 2;
    }

    /// <summary>True when a sender without whitespace is the first and last name glued
    /// together, in either order, after folding diacritics and case.</summary>
    internal bool IsGluedFullName(string sender)
    {
        // Only a sender with no whitespace at all can be a glued name.
        if (SwiftText.Characters(sender).Any(SwiftText.IsWhitespace))
        {
            return false;
        }
        if (LastName.Length == 0)
        {
            return false;
        }
        string first = LettersOnly(FirstName);
        string last = LettersOnly(LastName);
        if (first.Length == 0 || last.Length == 0)
        {
            return false;
        }
        string glued = LettersOnly(sender);
        // Both orders count, so "leeann" matches Ann Lee like "annlee".
        return glued.Length > 0 && (SwiftText.CanonicallyEqual(glued, first + last) || SwiftText.CanonicallyEqual(glued, last + first));
    }

    internal static string LettersOnly(string value) =>
        SwiftText.Letters(SwiftText.FoldingDiacriticsAndCase(value));

    /// <summary>Picks the context's author and rewrites the author's lines as
    /// "[USER]|...". Returns null when the blob lacks the header, is already
    /// rewritten, no sender reaches <see cref="MatchThreshold"/>, or the best score
    /// ties with another.</summary>
    internal ResolvedContext Resolve(string context)
    {
        // The blob must start with this exact header line, including its newline.
        if (!SwiftText.HasPrefix(context, "SENDER|MESSAGE\n"))
        {
            return null;
        }
        String[] lines = SwiftText.Split(context, '\n');
        if (lines.Skip(1).Any(line => SwiftText.HasPrefix(line, "[USER]|")))
        {
            return null; // handed the already-canonical blob back: idempotent
        }
        List<string> senders = [];
        foreach (string line in lines.Skip(1))
        {
            string sender = Sender(line);
            // Senders are deduplicated by canonical equality, keeping the first spelling; lines
            // with no '|', or with '|' first, give no sender.
            if (sender is { Length: > 0 } && !senders.Any(known => SwiftText.CanonicallyEqual(known, sender)))
            {
                senders.Add(sender);
            }
        }
        // A single sender matching a configured handle settles the author outright.
        string[] handleSenders = senders.Where(sender => Handles.Any(handle => SwiftText.CanonicallyEqual(handle, NormalizeHandle(sender)))).ToArray();
        // Two or more handle matches fall through to scoring, where each scores 1.0, the best ties
        // and the result is null.
        if (handleSenders.Length == 1)
        {
            return Resolved(lines, handleSenders[0], 1.0);
        }
        string bestSender = "";
        double best = 0;
        bool tied = false;
        foreach (string sender in senders)
        {
            double score = ScoreSender(sender);
            // A higher score clears any tie; an equal score counts as a tie only once a positive
            // best exists, so zero scores never tie.
            if (score > best)
            {
                best = score;
                bestSender = sender;
                tied = false;
            }
            else if (score == best && bestSender.Length > 0)
            {
                tied = true;
            }
        }
        if ((bestSender.Length == 0 || best < MatchThreshold) || tied)
        {
            return null;
        }
        return Resolved(lines, bestSender, best);
    }

    private static string Sender(string line)
    {
        int marker = SwiftText.IndexOfCharacter(line, '|');
        // A '|' at index 0 counts as no sender, so such lines are never rewritten.
        return marker > 0 ? SwiftText.TrimmingWhitespaces(line[..marker]) : null;
    }

    private static ResolvedContext Resolved(string[] lines, string bestSender, double bestScore)
    {
        IEnumerable<string> rewritten = lines.Select((line, index) =>
        {
            // Index 0 is the header line and stays as it is.
            if (index != 0)
            {
                string sender = Sender(line);
                if (sender != null && SwiftText.CanonicallyEqual(sender, bestSender))
                {
                    // The sender column becomes "[USER]" and the message after the first '|' is
                    // kept verbatim.
                    return "[USER]|" + line[(SwiftText.IndexOfCharacter(line, '|') + 1)..];
                }
            }
            return line;
        });
        // The last line decides IsUserAuthor and LastMessage; a blob ending in a newline has an
        // empty last line, so LastMessage is empty.
        string last = lines.Length == 0 ? "" : lines[^1];
        int lastMarker = SwiftText.IndexOfCharacter(last, '|');
        string lastSender = lastMarker < 0 ? "" : SwiftText.TrimmingWhitespaces(last[..lastMarker]);
        string lastMessage = lastMarker < 0 ? "" : SwiftText.TrimmingWhitespaces(last[(lastMarker + 1)..]);
        bool isUserAuthor = SwiftText.CanonicallyEqual(lastSender, bestSender);
        return new ResolvedContext(string.Join('\n', rewritten), isUserAuthor, lastMessage, bestSender, bestScore);
    }

    internal sealed record ResolvedContext(
        string Context, bool IsUserAuthor, string LastMessage, string MatchedSender, double Score);

    /// <summary>
    /// Edit distance over comparable characters with two rolling rows; "lea" to "lee" is 1.
    /// </summary>
    internal static int Levenshtein(string a, string b)
    {
        String[] left = SwiftText.ComparableCharacters(a);
        String[] right = SwiftText.ComparableCharacters(b);
        if (left.Length == 0)
        {
            return right.Length;
        }
        if (right.Length == 0)
        {
            return left.Length;
        }
        int[] previous = [.. Enumerable.Range(0, right.Length + 1)];
        for (int i = 1; i <= left.Length; i++)
        {
            int[] current = new int[right.Length + 1];
            current[0] = i;
            for (int j = 1; j <= right.Length; j++)
            {
                current[j] = left[i - 1].Equals(right[j - 1], StringComparison.Ordinal)
                    ? previous[j - 1]
                    : 1 + Math.Min(previous[j], Math.Min(current[j - 1], previous[j - 1]));
            }
            previous = current;
        }
        return previous[right.Length];
    }

    internal static double Similarity(string a, string b)
    {
        int longest = Math.Max(SwiftText.Count(a), SwiftText.Count(b));
        // Distance over the longer length: "lea" and "lee" give 1 − 1/3 ≈ 0.667; two empty strings
        // give 1.
        return longest == 0 ? 1 : 1 - (double)Levenshtein(a, b) / longest;
    }

    internal static bool IsLikelyNickname(string a, string b)
    {
        // When the counts are equal, a is treated as the shorter.
        string shorter = SwiftText.Count(a) <= SwiftText.Count(b) ? a : b;
        string longer = SwiftText.Count(a) <= SwiftText.Count(b) ? b : a;
        int shorterCount = SwiftText.Count(shorter);
        // The shorter word needs at least two characters, and a shared prefix of at least 75% of
        // it: "kate" and "katherine" share "kat", 3/4 = 0.75, which counts.
        return shorterCount >= 2 && (double)SwiftText.Count(SwiftText.CommonPrefixCaseInsensitive(shorter, longer)) / shorterCount >= 0.75;
    }
}
