/*
 * Corrects a model's privacy masking. The input is a list of text fields in which sensitive spans
 * were replaced by bracketed "[LABEL_N]" placeholders, plus a map from each placeholder back to
 * its original text. ApplyingPolicies runs five passes in a fixed order, each taking the previous
 * pass's fields and map and returning new copies while leaving its inputs untouched. Four passes
 * put original text back into the fields and drop a placeholder from the map once no field needs
 * it; the last pass masks leftover email addresses and adds entries to the map. PlaceholderLabel
 * is the shared token parser, and Scalars lets the email scan index by Unicode scalar while
 * slicing the original UTF-16 text.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace QuareLia.Windows.LLM;

/// <summary>Client-side corrections to the model's privacy masks: false positives are put
/// back as typed, and email addresses the model left visible are masked.</summary>
internal static class PrivacyMaskPolicy
{
    /// <summary>
    /// These are compared against what PlaceholderLabel returns, and EmailLabel also builds new
    /// tokens such as "[EMAIL_ADDRESS_1]".
    /// </summary>
    internal const string EmailLabel = "EMAIL_ADDRESS";
    internal const string PhoneLabel = "PHONE_NUMBER";
    private const string SocialSecurityLabel = "SOCIAL_SECURITY_NUMBER";

    /// <summary>Full weekday names from the embedded table, compared against the folded
    /// text of a placeholder. The check is exact and whole-text, so it fires only when the
    /// placeholder is the day name itself, never for text that merely contains one.</summary>
    internal static System.Collections.Generic.IReadOnlySet<string> FullWeekdayNames => Weekdays.Value;

    /// <summary>
    /// Only these two labels are open to the weekday restore; a weekday name under any other label
    /// stays masked.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> WeekdayFalsePositiveLabels = new() { "DATE_OF_BIRTH", "ADDRESS" };

    /// <summary>
    /// The resource is read on the first weekday lookup, not when the type loads, so a missing
    /// resource surfaces as an exception at that first lookup.
    /// </summary>
    private static readonly System.Lazy<System.Collections.Generic.HashSet<string>> Weekdays = new(LoadWeekdayNames);

    private static System.Collections.Generic.HashSet<string> LoadWeekdayNames()
    {
        // The JSON must be embedded under exactly this resource name, or the load throws.
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("QuareLia.WeekdayNames.json")
            ?? throw new System.InvalidOperationException("The weekday name table is not embedded.");
        using var document = System.Text.Json.JsonDocument.Parse(stream);
        // A JSON null element becomes an empty string. The comparer is ordinal, so the table
        // entries must already be in the folded form that Normalized produces, or they will not
        // match.
        return document.RootElement.EnumerateArray()
            .Select(name => name.GetString() ?? "").ToHashSet(System.StringComparer.Ordinal);
    }

    /// <summary>A bare weekday name labeled a date of birth or an address is put back as typed.</summary>
    internal static (System.Collections.Generic.IReadOnlyList<string> Fields, System.Collections.Generic.IReadOnlyDictionary<string, string> Restore) RestoringSafeWeekdayFalsePositives(
        System.Collections.Generic.IReadOnlyList<string> fields,
        System.Collections.Generic.IReadOnlyDictionary<string, string> restore)
    {
        // The arrays and the map are copies, so callers keep their originals.
        var output = fields.ToArray();
        var map = new System.Collections.Generic.Dictionary<string, string>(restore, System.StringComparer.Ordinal);
        // The loop walks the original restore map while removing entries from the copy, which
        // avoids changing a dictionary during its own enumeration.
        foreach (var (token, text) in restore)
        {
            var label = PlaceholderLabel(token);
            // For example, with "[ADDRESS_2]" mapped to a text whose folded form is in the table,
            // every "[ADDRESS_2]" in every field becomes that text.
            if (label == null || !WeekdayFalsePositiveLabels.Contains(label) || !FullWeekdayNames.Contains(Normalized(text))) continue;
            var changed = false;
            for (var index = 0; index < output.Length; index++)
            {
                if (!output[index].Contains(token, System.StringComparison.Ordinal)) continue;
                output[index] = output[index].Replace(token, text, System.StringComparison.Ordinal);
                changed = true;
            }
            // A token that no field held stays in the map, so its entry is still available to the
            // caller.
            if (changed) map.Remove(token);
        }
        return (output, map);
    }

    /// <summary>Addresses the model left visible outside any placeholder are replaced by an
    /// email placeholder: an existing one for the same address is reused, otherwise the
    /// lowest number not yet in the map or spelled in a field.</summary>
    internal static (System.Collections.Generic.IReadOnlyList<string> Fields, System.Collections.Generic.IReadOnlyDictionary<string, string> Restore) MaskingEmailAddresses(
        System.Collections.Generic.IReadOnlyList<string> fields,
        System.Collections.Generic.IReadOnlyDictionary<string, string> restore)
    {
        // New email tokens are added to this copy, so later addresses in the same run can reuse
        // them.
        var map = new System.Collections.Generic.Dictionary<string, string>(restore, System.StringComparer.Ordinal);
        // The tokens written in any field are gathered so a new email number never collides with a
        // placeholder that appears in the text but not in the map.
        var spelled = fields.SelectMany(TranscriptMasking.Tokens).ToHashSet(System.StringComparer.Ordinal);
        var output = new string[fields.Count];
        for (var index = 0; index < fields.Count; index++)
        {
            var scalars = new Scalars(fields[index]);
            var placeholders = PlaceholderRanges(scalars);
            var rebuilt = new StringBuilder();
            // copiedTo is the scalar index up to which the field has been written into rebuilt,
            // and offset is the scan position; both only move forward.
            var copiedTo = 0;
            var offset = 0;
            while (offset < scalars.Count)
            {
                if (IsAtSign(scalars[offset])
                    && !placeholders.Any(range => range.Start <= offset && offset < range.End)
                    && EmailSpan(scalars, offset) is { } span
                    && span.Start >= copiedTo
                    && !placeholders.Any(range => range.Start < span.End && span.Start < range.End))
                {
                    // This copies the untouched text between the previous address, or the field
                    // start, and this one.
                    rebuilt.Append(scalars.Slice(copiedTo, span.Start));
                    rebuilt.Append(EmailToken(scalars.Slice(span.Start, span.End), map, spelled));
                    copiedTo = span.End;
                    // Scanning resumes after the address, so its own characters are not examined
                    // again.
                    offset = span.End;
                    continue;
                }
                offset++;
            }
            // Whatever follows the last address is copied as is; a field with no address comes
            // back unchanged.
            rebuilt.Append(scalars.Slice(copiedTo, scalars.Count));
            output[index] = rebuilt.ToString();
        }
        return (output, map);
    }

    /// <summary>
    /// Both the ASCII at-sign and the fullwidth one count.
    /// </summary>
    private static bool IsAtSign(System.Text.Rune scalar) => scalar.Value is '@' or '＠';

    /// <summary>The bounds of placeholders already in the text, so a token sitting inside
    /// one is not read as a partial address.</summary>
    private static System.Collections.Generic.List<(int Start, int End)> PlaceholderRanges(Scalars s)
    {
        // Ranges are half-open scalar indices: Start is the "[" and End is one past the "]".
        var ranges = new System.Collections.Generic.List<(int Start, int End)>();
        for (var index = 0; index < s.Count; index++)
        {
            if (s[index].Value != '[') continue;
            if (NextIndex(s, index + 1, ']') is not { } close) continue;
            // If another "[" opens before the first "]", this one is skipped, and the inner "[" is
            // tried on its own turn. For example, in "[[EMAIL_ADDRESS_1]" the range starts at
            // index 1.
            if (NextIndex(s, index + 1, '[') is { } reopen && reopen < close) continue;
            // Bracketed text that does not parse as a "[LABEL_N]" token is not protected.
            if (PlaceholderLabel(s.Slice(index, close + 1)) == null) continue;
            ranges.Add((index, close + 1));
            // The scan jumps to the close bracket, so tokens inside a found range are not recorded
            // twice.
            index = close;
        }
        return ranges;
    }

    /// <summary>
    /// This is a linear forward scan; it gives null when the character does not occur at or after
    /// from.
    /// </summary>
    private static int? NextIndex(Scalars s, int from, char scalar)
    {
        for (var index = from; index < s.Count; index++)
            if (s[index].Value == scalar) return index;
        return null;
    }

    /// <summary>The address around the at-sign: the local part before it and a domain of
    /// at least two non-empty labels after it, with trailing dots and hyphens left outside
    /// so a sentence-ending period stays outside. Works on scalars, so a surrogate pair
    /// never splits.</summary>
    private static (int Start, int End)? EmailSpan(Scalars s, int at)
    {
        // Word scalars are letters, combining marks and decimal digits in any script, not only
        // ASCII.
        bool IsWord(System.Text.Rune scalar)
        {
            var category = System.Text.Rune.GetUnicodeCategory(scalar);
            return category is UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter
                or UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter
                or UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark
                or UnicodeCategory.DecimalDigitNumber;
        }
        var start = at;
        // The local part runs backward over word scalars and the listed punctuation.
        while (start > 0 && (IsWord(s[start - 1]) || s[start - 1].Value is '%' or '\'' or '+' or '-' or '.' or '_'))
            start--;
        while (start < at && s[start].Value == '.') start++;
        var end = at + 1;
        while (end < s.Count && (IsWord(s[end]) || s[end].Value is '.' or '-')) end++;
        while (end > at + 1 && s[end - 1].Value is '.' or '-') end--;
        // An empty local part (including one made only of dots) or an empty domain gives no
        // address.
        if (start >= at || end <= at + 1) return null;
        // The list starts with one label of length zero, and each "." opens a new one. "x.org"
        // gives [1, 3] and passes; "localhost" gives [9] and "a..b" gives [1, 0, 1], and both
        // fail.
        var labelLengths = new System.Collections.Generic.List<int> { 0 };
        foreach (var character in SwiftText.Characters(s.Slice(at + 1, end)))
        {
            if (character == ".") labelLengths.Add(0);
            else labelLengths[^1]++;
        }
        if (labelLengths.Count < 2 || !labelLengths.All(length => length > 0)) return null;
        return (start, end);
    }

    private static string EmailToken(string address, System.Collections.Generic.Dictionary<string, string> map, System.Collections.Generic.HashSet<string> spelled)
    {
        // When several email tokens hold an address that SwiftText.CanonicallyEqual treats as the
        // same, the lowest one by SwiftText.Compare wins, so the choice does not depend on
        // dictionary order.
        string existing = null;
        foreach (var (token, text) in map)
        {
            if (!SwiftText.CanonicallyEqual(text, address) || PlaceholderLabel(token) != EmailLabel) continue;
            if (existing == null || SwiftText.Compare(token, existing) < 0) existing = token;
        }
        if (existing != null) return existing;
        // If the map holds "[EMAIL_ADDRESS_1]" and a field spells "[EMAIL_ADDRESS_2]", the new
        // token is "[EMAIL_ADDRESS_3]".
        var number = 1;
        while (map.ContainsKey($"[{EmailLabel}_{number}]") || spelled.Contains($"[{EmailLabel}_{number}]")) number++;
        var token2 = $"[{EmailLabel}_{number}]";
        // Recording the token right away lets a later copy of the same address in this run reuse
        // it.
        map[token2] = address;
        return token2;
    }

    internal static (System.Collections.Generic.IReadOnlyList<string> Fields, System.Collections.Generic.IReadOnlyDictionary<string, string> Restore) ApplyingPolicies(
        System.Collections.Generic.IReadOnlyList<string> fields,
        System.Collections.Generic.IReadOnlyDictionary<string, string> restore,
        System.Action<string> log = null)
    {
        // This counts positions whose text differs. The passes keep the field count, so Zip pairs
        // every field.
        int Changed(System.Collections.Generic.IReadOnlyList<string> before, System.Collections.Generic.IReadOnlyList<string> after)
            => before.Zip(after).Count(pair => !string.Equals(pair.First, pair.Second, System.StringComparison.Ordinal));
        // Masking runs last, so an at-sign text that the restoring passes put back into a field
        // can still have a real address in it masked.
        var (weekdayFields, weekdayRestore) = RestoringSafeWeekdayFalsePositives(fields, restore);
        // The three restoring passes report how much the map shrank.
        if (weekdayRestore.Count != restore.Count)
            log?.Invoke($"privacy policy: restored {restore.Count - weekdayRestore.Count} bare weekday false positive(s)");
        var (socialSecurityFields, socialSecurityRestore) = RestoringSafeSocialSecurityFalsePositives(weekdayFields, weekdayRestore);
        if (socialSecurityRestore.Count != weekdayRestore.Count)
            log?.Invoke($"privacy policy: restored {weekdayRestore.Count - socialSecurityRestore.Count} short number(s) labeled a social security number");
        var (impossibleFields, impossibleRestore) = RestoringSpansThatCannotBeTheirLabel(socialSecurityFields, socialSecurityRestore);
        if (impossibleRestore.Count != socialSecurityRestore.Count)
            log?.Invoke($"privacy policy: restored {socialSecurityRestore.Count - impossibleRestore.Count} span(s) whose text cannot be their label");
        var (tokenFields, tokenRestore) = RestoringOwnUserToken(impossibleFields, impossibleRestore);
        // The [USER] pass can rewrite fields yet keep a token in the map, so it counts changed
        // fields instead.
        var tokenChanged = Changed(impossibleFields, tokenFields);
        if (tokenChanged > 0)
            log?.Invoke($"privacy policy: restored the [USER] placeholder in {tokenChanged} field(s)");
        var (emailFields, emailRestore) = MaskingEmailAddresses(tokenFields, tokenRestore);
        var emailChanged = Changed(tokenFields, emailFields);
        // The email pass grows the map or reuses tokens already in it, so the size difference
        // would not show its work; changed fields are counted instead.
        if (emailChanged > 0)
            log?.Invoke($"privacy policy: masked {emailChanged} field(s) holding an email address the model left");
        return (emailFields, emailRestore);
    }

    /// <summary>The placeholders whose text the model labeled with a kind it cannot be,
    /// restored as typed: a text with an at-sign and no digits labeled a phone number, or
    /// labeled an email address while holding whitespace.</summary>
    internal static (System.Collections.Generic.IReadOnlyList<string> Fields, System.Collections.Generic.IReadOnlyDictionary<string, string> Restore) RestoringSpansThatCannotBeTheirLabel(
        System.Collections.Generic.IReadOnlyList<string> fields,
        System.Collections.Generic.IReadOnlyDictionary<string, string> restore)
    {
        bool CannotBeItsLabel(string label, string text)
        {
            var scalars = SwiftText.TrimmingWhitespacesAndNewlines(text).EnumerateRunes().ToList();
            if (!scalars.Any(IsAtSign) || scalars.Any(scalar => System.Text.Rune.GetUnicodeCategory(scalar) == UnicodeCategory.DecimalDigitNumber)) return false;
            return label switch { EmailLabel => scalars.Any(System.Text.Rune.IsWhiteSpace), PhoneLabel => true, _ => false };
        }
        var output = fields.ToArray();
        var map = new System.Collections.Generic.Dictionary<string, string>(restore, System.StringComparer.Ordinal);
        // Tokens are taken in a fixed order. When one restored text contains another token, the
        // result then does not depend on dictionary order.
        foreach (var token in restore.Keys.Order(System.Collections.Generic.Comparer<string>.Create(SwiftText.Compare)))
        {
            var label = PlaceholderLabel(token);
            if (label == null || !CannotBeItsLabel(label, restore[token])) continue;
            var changed = false;
            for (var index = 0; index < output.Length; index++)
            {
                if (!output[index].Contains(token, System.StringComparison.Ordinal)) continue;
                output[index] = output[index].Replace(token, restore[token], System.StringComparison.Ordinal);
                changed = true;
            }
            if (changed) map.Remove(token);
        }
        return (output, map);
    }

    internal static (System.Collections.Generic.IReadOnlyList<string> Fields, System.Collections.Generic.IReadOnlyDictionary<string, string> Restore) RestoringSafeSocialSecurityFalsePositives(
        System.Collections.Generic.IReadOnlyList<string> fields,
        System.Collections.Generic.IReadOnlyDictionary<string, string> restore)
    {
        // Any letter keeps the mask. Otherwise only one to three decimal digits count as
        // impossible: "12" is restored, while "123-45-6789" (nine digits) and a text with no
        // digits stay masked.
        bool CannotBeSocialSecurityNumber(string value)
        {
            var digits = 0;
            foreach (var scalar in value.EnumerateRunes())
            {
                var category = System.Text.Rune.GetUnicodeCategory(scalar);
                if (category is UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter or UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter)
                    return false;
                if (category == UnicodeCategory.DecimalDigitNumber) digits++;
            }
            return digits >= 1 && digits <= 3;
        }

        var output = fields.ToArray();
        var map = new System.Collections.Generic.Dictionary<string, string>(restore, System.StringComparer.Ordinal);
        foreach (var (token, text) in restore)
        {
            if (PlaceholderLabel(token) != SocialSecurityLabel || !CannotBeSocialSecurityNumber(text)) continue;
            var changed = false;
            for (var index = 0; index < output.Length; index++)
            {
                if (!output[index].Contains(token, System.StringComparison.Ordinal)) continue;
                output[index] = output[index].Replace(token, text, System.StringComparison.Ordinal);
                changed = true;
            }
            // As in the other restoring passes, a token that no field held stays in the map.
            if (changed) map.Remove(token);
        }
        return (output, map);
    }

    /// <summary>The case- and width-folded form of a text, used to look it up among the
    /// weekday names.</summary>
    internal static string Normalized(string value) => SwiftText.FoldingCaseAndWidth(value);

    /// <summary>A placeholder the model put over the user's own `[USER]` token, whole or
    /// with a bracket cut off, or after a mention sign, is put back as `[USER]` (with the
    /// sign kept in front). A placeholder that no field still holds leaves the map.</summary>
    internal static (System.Collections.Generic.IReadOnlyList<string> Fields, System.Collections.Generic.IReadOnlyDictionary<string, string> Restore) RestoringOwnUserToken(
        System.Collections.Generic.IReadOnlyList<string> fields,
        System.Collections.Generic.IReadOnlyDictionary<string, string> restore)
    {
        var output = fields.ToArray();
        var map = new System.Collections.Generic.Dictionary<string, string>(restore, System.StringComparer.Ordinal);
        // Ordinal key order makes the rewrites deterministic.
        foreach (var token in restore.Keys.Order(System.StringComparer.Ordinal))
        {
            var original = restore[token];
            var placeholder = "[USER]";
            // The original is the part of "[USER]" the model covered, and the pieces are the
            // brackets left outside. For example, for "USER" a field holds "[" + token + "]", and
            // that whole run becomes "[USER]".
            if (!UserTokenPieces.TryGetValue(original, out var pieces))
            {
                var sign = MentionSigns.FirstOrDefault(candidate => original.StartsWith(candidate, System.StringComparison.Ordinal));
                // Only a mention sign followed by "[USER]" or "[USER" qualifies. For "＠[USER" the
                // text after the token is "]", and the replacement is "＠[USER]".
                if (sign is null || original[sign.Length..] is not ("[USER]" or "[USER"))
                    continue;
                pieces = ("", UserTokenPieces[original[sign.Length..]].Suffix);
                placeholder = $"{sign}[USER]";
            }
            var spelled = $"{pieces.Prefix}{token}{pieces.Suffix}";
            var changed = false;
            for (var index = 0; index < output.Length; index++)
            {
                if (!output[index].Contains(spelled, System.StringComparison.Ordinal)) continue;
                output[index] = output[index].Replace(spelled, placeholder, System.StringComparison.Ordinal);
                changed = true;
            }
            // The token stays in the map while any field still holds it outside the matched
            // pieces.
            if (changed && !output.Any(field => field.Contains(token, System.StringComparison.Ordinal)))
                map.Remove(token);
        }
        return (output, map);
    }

    /// <summary>
    /// Each key is a piece of "[USER]", and its value gives the brackets that sit outside the
    /// placeholder.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, (string Prefix, string Suffix)> UserTokenPieces = new(System.StringComparer.Ordinal)
    {
        ["[USER]"] = ("", ""), ["[USER"] = ("", "]"), ["USER]"] = ("[", ""), ["USER"] = ("[", "]"),
    };

    private static readonly string[] MentionSigns = ["@", "＠"];

    /// <summary>The category of a `[LABEL_N]` placeholder: the text between the brackets
    /// splits at its last underscore into a non-empty label of upper-case letters, digits
    /// and underscores and a non-empty all-digit number. Anything else gives null.</summary>
    internal static string PlaceholderLabel(string token)
    {
        var scalars = SwiftText.Characters(token);
        // The first and last characters, as split by SwiftText.Characters, must be the brackets.
        if (scalars.Length < 2 || scalars[0] != "[" || scalars[^1] != "]") return null;
        var body = token[1..^1];
        var last = SwiftText.LastIndexOfCharacter(body, '_');
        if (last < 0) return null;
        var number = body[(last + 1)..];
        var label = body[..last];
        // "[EMAIL_ADDRESS_12]" splits at its last underscore into "EMAIL_ADDRESS" and "12".
        // "[USER]" has no underscore, "[A_]" has no number and "[_1]" has no label, so all three
        // give null. Label characters are limited to ASCII A–Z, 0–9 and "_".
        return number.Length > 0 && SwiftText.Characters(number).All(SwiftText.IsNumber)
               && label.Length > 0 && label.All(c => c is (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '_')
            ? label : null;
    }

    /// <summary>
    /// Holds a string's scalars with the UTF-16 offset of each. Indices count scalars, so a
    /// surrogate pair is one element.
    /// </summary>
    private sealed class Scalars
    {
        private readonly string text;
        private readonly System.Collections.Generic.List<System.Text.Rune> runes = [];
        private readonly System.Collections.Generic.List<int> offsets = [];

        internal Scalars(string text)
        {
            this.text = text;
            for (var index = 0; index < text.Length;)
            {
                // A lone surrogate decodes as the replacement character consuming one char, so
                // offsets still cover every char and Slice returns the original text.
                System.Text.Rune.DecodeFromUtf16(text.AsSpan(index), out var scalar, out var consumed);
                runes.Add(scalar);
                offsets.Add(index);
                index += consumed;
            }
            // The extra final offset lets Slice end at Count.
            offsets.Add(text.Length);
        }

        internal int Count => runes.Count;
        internal System.Text.Rune this[int index] => runes[index];
        internal string Slice(int start, int end) => text[offsets[start]..offsets[end]];
    }
}
