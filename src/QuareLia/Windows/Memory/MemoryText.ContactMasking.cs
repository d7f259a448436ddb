/*
 * Classifies a string as an email address or a phone number and masks such contacts inside text
 * fields. It also proposes completions from earlier own messages and normalizes, int8-quantizes
 * and compares vectors. ContactMask filters contacts through ContactLabel, locates each one by
 * rune index with PhoneSpans or ExactSpans, skips hits overlapping existing placeholders, and
 * passes the rest to MaskState, whose combined map it returns. Find and Boundary support that span
 * matching. Cosine consumes the codes and scale produced by Quantize.
 */
using System.Numerics;
using System.Text;

namespace QuareLia.Windows.Memory;

/// <summary>Pure text and number helpers.</summary>
internal static partial class MemoryText
{
    /// <summary>
    /// Classifies the stripped text and returns null for empty or non-ASCII input. A string with
    /// exactly one '@' and no spaces is only ever an email candidate, so a malformed address such
    /// as "a@b." returns null without reaching the phone test.
    /// </summary>
    internal static string? ContactLabel(string text)
    {
        var chars = Runes(Strip(text));
        if (chars.Length == 0 || !chars.All(r => r.IsAscii)) return null;
        if (chars.Count(r => r.Value == '@') == 1 && !chars.Any(IsSpace))
        {
            var at = Array.FindIndex(chars, r => r.Value == '@');
            var host = chars[(at + 1)..];
            // Checking host.Any first keeps host[0] from running on an empty host when '@' is the
            // last character.
            return at > 0 && host.Any(r => r.Value == '.')
                && host[0].Value != '.' && host[^1].Value != '.'
                ? "EMAIL_ADDRESS" : null;
        }
        // Phone candidates contain only digits and " +().-", with '+' allowed solely at index 0.
        // For example, "+1 (555) 123-4567" has 11 digits and first rune '1', so it is labelled
        // PHONE_NUMBER.
        if (chars.All(r => IsAsciiDigit(r) || " +().-".Contains((char)r.Value)) && !chars.Skip(1).Any(r => r.Value == '+'))
        {
            var digits = chars.Count(IsAsciiDigit);
            // Looks past a leading '+'. A lone "+" yields null here, which fails the pattern test
            // below.
            var first = chars[0].Value == '+' ? chars.Length > 1 ? chars[1] : (Rune?)null : chars[0];
            if (digits is >= 7 and <= 15 && first is { } f
                && (IsAsciiDigit(f) || f.Value == '(')) return "PHONE_NUMBER";
        }
        return null;
    }

    /// <summary>
    /// Positions outside the array count as boundaries. A rune at the index counts as a boundary
    /// only if it is neither a word rune nor '@', so a contact glued to a longer address or word is
    /// not matched.
    /// </summary>
    static bool Boundary(Rune[] s, int i) => i is < 0 || i >= s.Length
                                             || (!IsWord(s[i]) && s[i].Value != '@');

    /// <summary>
    /// Naive rune-by-rune search from index from. Returns -1 for an empty needle or when the needle
    /// cannot fit in the rest of the haystack.
    /// </summary>
    static int Find(Rune[] h, Rune[] n, int from)
    {
        if (n.Length == 0 || h.Length < n.Length || from > h.Length - n.Length) return -1;
        for (var i = from; i <= h.Length - n.Length; i++)
        {
            var ok = true;
            for (var j = 0; j < n.Length && ok; j++) ok = h[i + j] == n[j];
            if (ok) return i;
        }
        return -1;
    }

    /// <summary>Every run whose digits spell the phone form, allowing spaces and separators between them.</summary>
    static List<(int Start, int End)> PhoneSpans(Rune[] field, string form)
    {
        // The form's digits must appear in order. A leading '+' in the form requires exactly one
        // '+' in the text before the first digit, and a form without '+' rejects any '+' in the
        // text.
        var explicitPlus = form.StartsWith('+');
        var digits = explicitPlus ? form[1..] : form;
        var result = new List<(int, int)>();
        var end = field.Length;
        for (var start = 0; start < end; start++)
        {
            if (field[start].Value != '+' && !IsAsciiDigit(field[start])
                && field[start].Value != '(') continue;
            // A match may begin only at '+', a digit or '(' whose preceding rune passes Boundary.
            if (!Boundary(field, start - 1)) continue;
            var count = 0;
            var index = start;
            var plusSeen = false;
            int? after = null;
            for (; index < end; index++)
            {
                var character = field[index];
                if (IsAsciiDigit(character))
                {
                    if (character.Value != digits[count]) break;
                    if (++count != digits.Length) continue;
                    // The span ends right after the last form digit, so trailing separators are
                    // left outside the span.
                    after = index + 1;
                    break;
                }
                if (character.Value == '+')
                {
                    if (count > 0 || plusSeen) break;
                    plusSeen = true;
                    continue;
                }
                if (IsSpace(character) || IsPhoneSeparator(character)
                    || IsBidiMark(character.Value)) continue;
                break;
            }
            if (after is not { } stop || plusSeen != explicitPlus || !Boundary(field, stop)) continue;
            result.Add((start, stop));
            // Resumes after the accepted span, so spans come back ascending and non-overlapping,
            // which ContactMask's cursor relies on.
            start = stop - 1;
        }
        return result;
    }

    /// <summary>Every boundary-safe exact contact substring in the field.</summary>
    static List<(int Start, int End)> ExactSpans(Rune[] field, Rune[] contact)
    {
        var result = new List<(int Start, int End)>();
        var found = Find(field, contact, 0);
        while (found >= 0)
        {
            var after = found + contact.Length;
            // An accepted match resumes the search at its end. A rejected one retries one rune
            // later, so a boundary-safe occurrence overlapping a rejected one is still found.
            if (Boundary(field, found - 1) && Boundary(field, after))
            {
                result.Add((found, after));
                found = Find(field, contact, after);
            }
            else found = Find(field, contact, found + 1);
        }
        return result;
    }

    /// <summary>Replaces every contact in the fields, longest first, with a placeholder.</summary>
    internal static (List<string> Fields, Dictionary<string, string> Restore) ContactMask(
        IReadOnlyList<string> fields, IReadOnlyDictionary<string, string> restore,
        IEnumerable<string> contacts)
    {
        // The restore map is copied, so the caller's dictionary is never modified. MaskState works
        // on the copy.
        var kv = new MaskState();
        kv.combined = new Dictionary<string, string>(restore, StringComparer.Ordinal);
        var result = fields.ToList();
        // Longest contacts go first, with ties ordered by CompareScalars. After a longer contact
        // becomes a placeholder, a shorter contact inside it overlaps that placeholder and is
        // skipped.
        foreach (var contact in contacts.Select(Strip)
            .Where(c => ContactLabel(c) != null)
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(ScalarCount)
            .ThenBy(c => c, Comparer<string>.Create(CompareScalars)))
        {
            var label = ContactLabel(contact)!;
            for (var f = 0; f < result.Count; f++)
            {
                var chars = Runes(result[f]);
                var spans = label == "PHONE_NUMBER"
                    ? PhoneSpans(chars, PhoneForm(contact))
                    : ExactSpans(chars, Runes(contact));
                // Placeholder ranges are recomputed for every field and contact, so text masked in
                // an earlier pass is never masked again.
                var keep = Placeholders(chars);
                var pieces = new System.Text.StringBuilder();
                var cursor = 0;
                foreach (var (start, end) in spans)
                    if (!keep.Any(t => t.Item1 < end && start < t.Item2))
                    {
                        pieces.Append(Join(chars[cursor..start]));
                        pieces.Append(kv.Mask(Join(chars[start..end]), label));
                        cursor = end;
                    }
                pieces.Append(Join(chars[cursor..]));
                result[f] = pieces.ToString();
            }
        }
        return (result, kv.combined);
    }

    /// <summary>An earlier own message may continue the current draft.</summary>
    internal static string? OwnTextCompletion(string draft,
        IReadOnlyList<(string Text, int Usage)> candidates)
    {
        // The draft needs at least 4 scalars after Key normalization. Candidates qualify only with
        // usage of at least 3 and OwnMinChars length, and the first match in list order wins.
        var head = Key(draft);
        if (ScalarCount(head) < 4) return null;
        var headChars = Runes(draft);
        var boundary = headChars.Length > 0 && IsSpace(headChars[^1]);
        foreach (var (text, usage) in candidates)
        {
            if (usage < 3 || ScalarCount(text) < OwnMinChars) continue;
            var normalized = Key(text);
            if (!StartsWith(normalized, head) || normalized == head) continue;
            var chars = Runes(text);
            for (var end = 1; end <= chars.Length; end++)
            {
                // Finds the shortest raw prefix of the candidate whose key equals the draft's key,
                // so the returned tail starts exactly where the draft's content ends.
                if (Key(Join(chars[..end])) != head) continue;
                var start = end;
                // When the draft already ends in whitespace, the candidate's following spaces are
                // dropped. If nothing remains, the next candidate is tried.
                if (boundary) while (start < chars.Length && IsSpace(chars[start])) start++;
                if (start >= chars.Length) break;
                return Join(chars[start..]);
            }
        }
        return null;
    }

    internal static double[] Normalize(IReadOnlyList<double> vector)
    {
        var norm = Math.Sqrt(vector.Sum(x => x * x));
        // !(norm > 0) also catches NaN and returns zeros of the input length. For example, [3, 4]
        // becomes [0.6, 0.8].
        return !(norm > 0) ? new double[vector.Count] : vector.Select(x => x / norm).ToArray();
    }

    internal static (sbyte[] Codes, double Scale) Quantize(
        IReadOnlyList<double> vector)
    {
        var max = vector.Count == 0 ? 0 : vector.Max(Math.Abs);
        // Symmetric scaling maps the largest magnitude to ±127. Empty or all-zero input uses scale
        // 1 and yields zero codes.
        var scale = max > 0 ? max / 127 : 1;
        return ([.. vector.Select(x =>
        {
            // Rounds half away from zero. For [1.0, -0.25], scale is 1/127, giving codes [127,
            // -32].
            var half = Math.Floor(Math.Abs(x) / scale + 0.5);
            return (sbyte)Math.Max(-127, Math.Min(127, x >= 0 ? half : -half));
        })], scale);
    }

    internal static double Cosine(ReadOnlySpan<sbyte> a, double scaleA,
        ReadOnlySpan<sbyte> b, double scaleB)
    {
        // Only the common prefix of the two arrays contributes. Scaling the integer dot product
        // gives the dot product of the reconstructed vectors, which is the cosine when both were
        // unit length.
        var count = Math.Min(a.Length, b.Length);
        var sum = 0;
        var index = 0;
        if (Vector.IsHardwareAccelerated && count >= Vector<sbyte>.Count)
        {
            var totals = Vector<int>.Zero;
            for (; index <= count - Vector<sbyte>.Count; index += Vector<sbyte>.Count)
            {
                // Two widening steps expand hardware lanes into four Int32 accumulators.
                Vector.Widen(new Vector<sbyte>(a[index..]), out var lo16, out var hi16);
                Vector.Widen(new Vector<sbyte>(b[index..]), out var lo16b, out var hi16b);
                Vector.Widen(lo16 * lo16b, out var a0, out var b0);
                Vector.Widen(hi16 * hi16b, out var c0, out var d0);
                totals += a0 + b0 + c0 + d0;
            }
            sum = Vector.Sum(totals);
        }
        // The scalar loop handles the tail left by the vector loop, or every element when hardware
        // acceleration is unavailable.
        for (; index < count; index++) sum += a[index] * b[index];
        return sum * scaleA * scaleB;
    }

    /// <summary>
    /// Null strings are skipped, and each other string costs its scalar count plus 5. For example,
    /// ("ab", null, "xyz") gives 7 + 8 = 15.
    /// </summary>
    internal static int CharBudget(params string?[] strings) =>
        strings.Where(s => s != null).Sum(s => ScalarCount(s!) + 5);

    internal readonly record struct Token(string Key, int Start, int End, TokenKind Kind);

    internal sealed record MergePlan(MergeAction Action, IReadOnlyList<int> Before, IReadOnlyList<int> After)
    {
        internal static readonly MergePlan Nothing =
            new(MergeAction.None, Array.Empty<int>(), Array.Empty<int>());

        internal IReadOnlyList<(int, int)> Replace { get; init; } = Array.Empty<(int, int)>();
        internal IReadOnlyList<(int, int)> Resender { get; init; } = Array.Empty<(int, int)>();

        /// <summary>
        /// Compares the lists element by element rather than by reference, so plans with equal
        /// contents are equal.
        /// </summary>
        public bool Equals(MergePlan? other) =>
            other is not null && Action == other.Action
            && Before.SequenceEqual(other.Before) && After.SequenceEqual(other.After)
            && Replace.SequenceEqual(other.Replace) && Resender.SequenceEqual(other.Resender);

        /// <summary>
        /// Hashes only the list counts, which is consistent with Equals because equal plans have
        /// equal counts.
        /// </summary>
        public override int GetHashCode() =>
            HashCode.Combine(Action, Before.Count, After.Count, Replace.Count, Resender.Count);
    }

    internal sealed partial record ChatAddressMatch
    {
        public string Key { get; init; }

        public ChatKind? Kind { get; init; }

        public ChatAddressMatch(string Key, ChatKind? Kind)
        {
            this.Key = Key;
            this.Kind = Kind;
        }
    }
}
