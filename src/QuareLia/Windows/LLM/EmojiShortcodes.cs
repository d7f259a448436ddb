using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace QuareLia.Windows.LLM;

/// <summary>
/// Emoji shortcodes: the model echoes a spoken instruction like "heart emoji"
/// as ":heart:", and either form alone leaves the word the user actually
/// asked for on the page. The table is the canonical one the Swift build
/// reads, embedded as a resource, so both sides use one table.
/// </summary>
internal static class EmojiShortcodes
{
    /// <summary>
    /// Folds spoken descriptors like "heart emoji" straight to the emoji, then
    /// restores any ":name:" codes that remain.
    /// </summary>
    internal static string FoldToEmoji(string text)
    {
        return Restore(FoldDescriptors(text));
    }

    /// <summary>
    /// Maps ":name:" to its glyph in place. An unknown name is left alone.
    /// </summary>
    internal static string Restore(string text)
    {
        // Without a colon no token can match, so the text is returned unchanged and the regex
        // never runs.
        if (!text.Contains(':', StringComparison.Ordinal))
        {
            return text;
        }

        // ColonToken is case-sensitive, so ":Heart:" stays as typed unless the table holds that
        // exact key.
        return ColonToken.Replace(text, match =>
            ShortcodeToEmoji.TryGetValue(match.Groups[1].Value, out var emoji) ? emoji : match.Value);
    }

    /// <summary>
    /// Folds spaced ":red heart:" to its glyph, looked up as ":red_heart:",
    /// else ":red-heart:". An unknown name is left alone.
    /// </summary>
    internal static string FoldSpacedCodes(string text)
    {
        // A spaced code needs both a colon and a space; without either, the text is returned
        // unchanged.
        if (!text.Contains(':', StringComparison.Ordinal) || !text.Contains(' ', StringComparison.Ordinal))
        {
            return text;
        }

        return SpacedColonToken.Replace(text, match =>
        {
            var words = match.Groups[1].Value.Split(' ');
            // Underscore is tried before hyphen, so when both spellings are keys the underscored
            // glyph wins.
            foreach (var separator in new[] { "_", "-" })
            {
                if (ShortcodeToEmoji.TryGetValue(string.Join(separator, words), out var emoji))
                {
                    return emoji;
                }
            }

            return match.Value;
        });
    }

    /// <summary>
    /// The table key for a spoken label: "red heart" becomes "red_heart", or
    /// "red-heart" when only that spelling is in the table. Underscore first;
    /// when neither is present the underscored form is returned.
    /// </summary>
    internal static string CodeName(string label)
    {
        // Empty entries are dropped, so "red  heart" and " red heart " still join to "red_heart".
        var words = label.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length <= 1)
        {
            // A one-word label is returned exactly as given, without lowercasing, unlike the
            // joined forms.
            return label;
        }

        var candidates = new[] { "_", "-" }.Select(separator =>
            string.Join(separator, words).ToLowerInvariant()).ToArray();
        // Only the joined candidates are lowercased; with no table hit, the underscored one is
        // returned even though it is not a key.
        return candidates.FirstOrDefault(ShortcodeToEmoji.ContainsKey) ?? candidates[0];
    }

    private static string FoldDescriptors(string text)
    {
        // The regex needs the literal word "emoji", so text without it skips the replacement
        // entirely.
        if (!text.Contains("emoji", StringComparison.OrdinalIgnoreCase))
        {
            return text;
        }

        return DescriptorToken.Replace(text, match =>
        {
            // The longest run of trailing words is tried first, joined with
            // underscores, so "a hand-waving emoji" finds "hand-waving" once
            // the leading "a" is dropped; the words before the name stay.
            var phrase = match.Groups[1];
            var words = phrase.Value.ToLowerInvariant()
                .Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            // With skip equal to words.Length the phrase is empty, so the loop stops one short and
            // an unmatched phrase stays whole.
            for (var skip = 0; skip < words.Length; skip++)
            {
                var underscored = string.Join('_', words.Skip(skip));
                if (!ShortcodeToEmoji.TryGetValue(underscored, out var emoji))
                {
                    continue;
                }

                // The name's length is measured after re-joining with single spaces, so runs of
                // spaces in the name itself would make the cut land in the wrong place.
                var termLength = string.Join(' ', words.Skip(skip)).Length;
                return match.Value.Substring(0, phrase.Index + phrase.Length - termLength - match.Index) + emoji;
            }

            return match.Value;
        });
    }

    /// <summary>
    /// Writes <paramref name="tones"/> onto <paramref name="emoji"/>, or returns
    /// null when it cannot do so coherently. One tone is applied to every
    /// modifier base; two are for the paired people of
    /// <see cref="PairedPeople"/>, one on each person.
    /// Mirrors Swift's InlineSuggestions.emojiWithSkinTone.
    /// </summary>
    internal static string? WithSkinTones(string emoji, IReadOnlyList<int> tones)
    {
        // Only one or two tones, each from 1 to 5, are accepted; anything else returns null.
        if (tones.Count is < 1 or > 2 || tones.Any(tone => tone is < 1 or > 5))
        {
            return null;
        }

        // The paired form is used only with two tones; with one tone the original glyph takes that
        // tone on every base.
        var composed = tones.Count == 2 && PairedPeople.TryGetValue(emoji, out var paired) ? paired : emoji;
        var result = new StringBuilder();
        var applied = 0;
        var selectorPending = false;
        var previous = 0;
        foreach (var rune in composed.EnumerateRunes())
        {
            // A variation selector that directly follows a toned base is dropped, because the
            // modifier takes its place.
            if (selectorPending && rune.Value == 0xFE0F)
            {
                selectorPending = false;
                continue;
            }

            selectorPending = false;
            // A handshake joined between two people takes no tone of its own.
            var afterZwj = previous == 0x200D;
            previous = rune.Value;
            result.Append(rune);
            if (IsEmojiModifierBase(rune.Value))
            {
                if (afterZwj && rune.Value == 0x1F91D)
                {
                    continue;
                }

                // With two tones, a third modifier base gets tone 0, which rejects the whole
                // emoji.
                var tone = tones.Count == 1 ? tones[0] : applied < 2 ? tones[applied] : 0;
                if (tone == 0)
                {
                    return null;
                }

                // Tones 1..5 map to U+1F3FB..U+1F3FF; tone 3, for example, gives 0x1F3FA + 3 =
                // U+1F3FD.
                result.Append(char.ConvertFromUtf32(0x1F3FA + tone));
                // The modifier is recorded as previous, so a ZWJ test never sees the base behind
                // it.
                previous = 0x1F3FA + tone;
                applied++;
                selectorPending = true;
            }
        }

        // An emoji with no modifier base returns null, and a two-tone request must tone exactly
        // two people.
        if (applied == 0 || tones.Count == 2 && applied != 2)
        {
            return null;
        }

        // The toned result must still be a single emoji cluster.
        var value = result.ToString();
        return SwiftText.Count(value) == 1 ? value : null;
    }

    /// <summary>
    /// Resolves a ":open_hands_tone3:" remainder: up to two trailing tone
    /// digits, then the underscored and the hyphenated key. The first key
    /// found decides the result; it does not fall through to the next spelling.
    /// </summary>
    internal static string? SkinTonedEmoji(string name)
    {
        var remainder = name.ToLowerInvariant();
        var tones = new List<int>();
        // Digits are read from the end and inserted at the front, so "_tone1_tone3" yields [1, 3]
        // in written order; at most two are taken.
        while (tones.Count < 2 && remainder.Length > 6 &&
               remainder[..^1].EndsWith("_tone", StringComparison.Ordinal) &&
               remainder[^1] is >= '1' and <= '5')
        {
            tones.Insert(0, remainder[^1] - '0');
            // Each pass drops the six characters "_toneN".
            remainder = remainder[..^6];
        }

        if (tones.Count == 0)
        {
            return null;
        }

        foreach (var key in new[] { remainder, remainder.Replace('_', '-') })
        {
            if (ShortcodeToEmoji.TryGetValue(key, out var emoji))
            {
                return WithSkinTones(emoji, tones);
            }
        }

        return null;
    }

    private static bool IsEmojiModifierBase(int value) =>
        ModifierBases.Any(range => value >= range.First && value <= range.Last);

    private static readonly Regex DescriptorToken = new(
        @"(?:\d+ )?((?:[a-z0-9_+\-]+ )*[a-z0-9_+\-]+) emojis?\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    internal static IReadOnlyDictionary<string, string> ShortcodeToEmoji { get; } = LoadTable();

    private static readonly Regex ColonToken = new(":([a-z0-9_+\\-]+):", RegexOptions.CultureInvariant);
    private static readonly Regex SpacedColonToken = new(":([a-z0-9_+\\-]+(?: [a-z0-9_+\\-]+)+):", RegexOptions.CultureInvariant);

    /// <summary>
    /// Paired emoji whose cluster holds two people, so one tone each -
    /// mirrors Swift's InlineSuggestions.pairedEmojiWithPerPersonSkinTones.
    /// </summary>
    private static readonly Dictionary<string, string> PairedPeople =
        new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["👭"] = "👩\u200D🤝\u200D👩",
            ["👫"] = "👩\u200D🤝\u200D👨",
            ["👬"] = "👨\u200D🤝\u200D👨",
            ["💑"] = "🧑\u200D❤\uFE0F\u200D🧑",
            ["💏"] = "🧑\u200D❤\uFE0F\u200D💋\u200D🧑",
            ["🤝"] = "🫱\u200D🫲",
        };

    private static readonly (int First, int Last)[] ModifierBases =
    {
        (0x261D, 0x261D), (0x26F9, 0x26F9), (0x270A, 0x270D), (0x1F385, 0x1F385),
        (0x1F3C2, 0x1F3C4), (0x1F3C7, 0x1F3C7), (0x1F3CA, 0x1F3CC), (0x1F442, 0x1F443),
        (0x1F446, 0x1F450), (0x1F466, 0x1F478), (0x1F47C, 0x1F47C), (0x1F481, 0x1F483),
        (0x1F485, 0x1F487), (0x1F48F, 0x1F48F), (0x1F491, 0x1F491), (0x1F4AA, 0x1F4AA),
        (0x1F574, 0x1F575), (0x1F57A, 0x1F57A), (0x1F590, 0x1F590), (0x1F595, 0x1F596),
        (0x1F645, 0x1F647), (0x1F64B, 0x1F64F), (0x1F6A3, 0x1F6A3), (0x1F6B4, 0x1F6B6),
        (0x1F6C0, 0x1F6C0), (0x1F6CC, 0x1F6CC), (0x1F90C, 0x1F90C), (0x1F90F, 0x1F90F),
        (0x1F918, 0x1F91F), (0x1F926, 0x1F926), (0x1F930, 0x1F939), (0x1F93C, 0x1F93E),
        (0x1F977, 0x1F977), (0x1F9B5, 0x1F9B6), (0x1F9B8, 0x1F9B9), (0x1F9BB, 0x1F9BB),
        (0x1F9CD, 0x1F9CF), (0x1F9D1, 0x1F9DD), (0x1FAC3, 0x1FAC5), (0x1FAF0, 0x1FAF8),
    };

    /// <summary>
    /// Reads the embedded canonical Swift table: the <c>shortcode glyph</c>
    /// lines between the <c>raw = """</c> marker and the closing <c>"""</c>.
    /// </summary>
    private static IReadOnlyDictionary<string, string> LoadTable()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("QuareLia.EmojiTableData.swift")
            ?? throw new InvalidOperationException("The canonical emoji table is not embedded.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var table = new Dictionary<string, string>(System.StringComparer.Ordinal);
        var inside = false;
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (!inside)
            {
                if (line.Contains("raw = \"\"\"", StringComparison.Ordinal))
                {
                    inside = true;
                }
                continue;
            }

            if (line.Trim() == "\"\"\"")
            {
                break;
            }

            // A line splits at its first space; a line with a leading space or nothing after the
            // space is skipped, and a later duplicate key overwrites an earlier one.
            var space = line.IndexOf(' ');
            if (space > 0 && space != line.Length - 1)
            {
                table[line[..space]] = line[(space + 1)..];
            }
        }

        // An empty table throws, so a broken resource fails on first use of the class instead of
        // silently folding nothing.
        return table.Count > 0
            ? table
            : throw new InvalidDataException("The canonical emoji table is empty.");
    }
}
