using QuareLia.Windows.Context;
using System.Globalization;

namespace QuareLia.Windows.LLM;

/// <summary>Transcript splitting, contact-type inference, and token merging
/// for transcript masking.</summary>
internal static class TranscriptMasking
{
    private const string ReplyTargetMarker = "REPLY_TARGET|";
    private const string UserToken = "[USER]";

    /// <summary>True for values with an at sign (ASCII or fullwidth) or with
    /// seven or more Unicode decimal digits.</summary>
    internal static bool LooksLikeContact(string value)
        => value.Contains('@') || value.Contains('＠')
            || value.EnumerateRunes()
                .Count(rune => System.Text.Rune.GetUnicodeCategory(rune)
                    == UnicodeCategory.DecimalDigitNumber) >= 7;

    /// <summary>The placeholder token starting at index, if the text there is
    /// one recognized by the privacy mask policy.</summary>
    private static string? Placeholder(string text, int index)
    {
        if (text[index] != '[')
            return null;
        int close = text.IndexOf(']', index);
        // Only the first closing bracket counts, and tokens longer than 65 characters are never
        // placeholders.
        if (close < 0 || close - index > 64)
            return null;
        string candidate = text[index..(close + 1)];
        return PrivacyMaskPolicy.PlaceholderLabel(candidate) is null ? null : candidate;
    }

    /// <summary>Every placeholder-shaped token present in the source text.</summary>
    internal static IEnumerable<string> Tokens(string text)
    {
        for (int index = 0; index < text.Length;)
        {
            string? token = Placeholder(text, index);
            if (token is not null)
            {
                yield return token;
                // Skipping the whole token keeps a placeholder from being rescanned from inside.
                index += token.Length;
            }
            else
                index++;
        }
    }

    /// <summary>The masked text with each entry token re-keyed into map: a value
    /// already in map reuses its token, a new value gets the lowest free
    /// label_n.</summary>
    internal static string Merged(
        string masked,
        IReadOnlyDictionary<string, string> entryMap,
        Dictionary<string, string> map,
        IReadOnlySet<string> literal)
    {
        var result = new System.Text.StringBuilder(masked.Length);
        for (int index = 0; index < masked.Length;)
        {
            string? placeholder = Placeholder(masked, index);
            // Placeholders missing from entryMap or without a label are copied character by
            // character, unchanged.
            if (placeholder != null && entryMap.TryGetValue(placeholder, out string? value)
                && PrivacyMaskPolicy.PlaceholderLabel(placeholder) is { } label)
            {
                result.Append(TokenFor(label, value, map, literal));
                index += placeholder.Length;
            }
            else
            {
                result.Append(masked[index]);
                index++;
            }
        }
        return result.ToString();
    }

    /// <summary>Token for a value: an existing token of the same label owns
    /// the value (first key ordinal); otherwise the lowest free label_n.</summary>
    private static string TokenFor(
        string label, string value, Dictionary<string, string> map, IReadOnlySet<string> literal)
    {
        string? existing = null;
        // Scans the whole map per token, so the cost grows with the map; the lowest ordinal key
        // wins so the choice does not depend on enumeration order.
        foreach ((string key, string mapped) in map)
        {
            if (mapped == value && PrivacyMaskPolicy.PlaceholderLabel(key) == label
                && (existing is null || string.CompareOrdinal(key, existing) < 0))
            {
                existing = key;
            }
        }
        if (existing != null)
        {
            return existing;
        }

        int number = 1;
        // Names also present literally in the source text are skipped so a new token never
        // collides with real text.
        while (map.ContainsKey($"[{label}_{number}]") || literal.Contains($"[{label}_{number}]"))
        {
            number++;
        }
        string token = $"[{label}_{number}]";
        map[token] = value;
        return token;
    }

    /// <summary>Restores each masked value that does not look like a contact;
    /// contact-like values (e-mail addresses, long numbers) keep their tokens.</summary>
    internal static string KeptName(string masked, IReadOnlyDictionary<string, string> restore)
    {
        var result = new System.Text.StringBuilder(masked.Length);
        for (int index = 0; index < masked.Length;)
        {
            string? placeholder = Placeholder(masked, index);
            if (placeholder != null && restore.TryGetValue(placeholder, out string? value))
            {
                // Contact-like values stay masked in the restored output.
                result.Append(LooksLikeContact(value) ? placeholder : value);
                index += placeholder.Length;
            }
            else
            {
                result.Append(masked[index]);
                index++;
            }
        }
        return result.ToString();
    }

    /// <summary>Context split into line labels, message texts, and an ordered
    /// list of distinct senders. Split returns null when the context is not
    /// structured.</summary>
    internal sealed class Lines
    {
        private readonly string[] labels;
        private readonly int?[] senderOf;
        private readonly string[] texts;

        internal IReadOnlyList<string> Texts { get; }
        internal IReadOnlyList<string> Senders { get; }

        /// <summary>Texts exposes only the non-empty message texts, in order.</summary>
        private Lines(
            string[] labels,
            int?[] senderOf,
            string[] texts,
            string[] senders)
        {
            this.labels = labels;
            this.senderOf = senderOf;
            this.texts = texts;
            var masked = new List<string>();
            // Empty texts are dropped here, and Joined relies on the same emptiness test to pair
            // proofread texts by index.
            masked.AddRange(texts.Where(text => !string.IsNullOrEmpty(text)).Select(text => text));
            Texts = masked;
            Senders = senders;
        }

        internal static Lines? Split(string context)
        {
            if (!ContextGrammar.IsStructured(context))
                return null;

            var labels = new List<string>();
            var senderOf = new List<int?>();
            var texts = new List<string>();
            var senders = new List<string>();
            bool anchored = false;
            string[] lines = context.Split('\n');
            for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                string line = lines[lineIndex];
                // The first line and every marker line other than REPLY_TARGET
                // are kept whole as labels.
                if (lineIndex == 0
                    || (SuggestionEngine.IsContextMarkerLine(line)
                        && !line.StartsWith(ReplyTargetMarker, StringComparison.Ordinal)))
                {
                    labels.Add(line);
                    senderOf.Add(null);
                    texts.Add("");
                    anchored = false;
                    continue;
                }
                if (SuggestionEngine.IsContextMarkerLine(line))
                {
                    labels.Add(ReplyTargetMarker);
                    senderOf.Add(null);
                    texts.Add(line[ReplyTargetMarker.Length..]);
                    anchored = true;
                    continue;
                }

                int bar = line.IndexOf('|');
                if (bar >= 0)
                {
                    string sender = line[..bar];
                    int? index = null;
                    // Empty senders and the user token are not collected, so their labels are
                    // reproduced verbatim.
                    if (sender.Length > 0 && sender != UserToken)
                    {
                        index = senders.IndexOf(sender);
                        if (index < 0)
                        {
                            index = senders.Count;
                            senders.Add(sender);
                        }
                    }
                    labels.Add(line[..(bar + 1)]);
                    senderOf.Add(index);
                    texts.Add(line[(bar + 1)..]);
                    anchored = true;
                }
                else if (anchored)
                {
                    // Continuation lines are appended verbatim with a line feed,
                    // so the original text can be rebuilt exactly.
                    texts[^1] = texts[^1] + "\n" + line;
                }
                else
                {
                    labels.Add("");
                    senderOf.Add(null);
                    texts.Add(line);
                    anchored = true;
                }
            }

            return new Lines(
                labels.ToArray(),
                senderOf.ToArray(),
                texts.ToArray(),
                senders.ToArray());
        }

        /// <summary>Reassemble the context with proofread texts and each known
        /// sender substituted. Null if the counts disagree.</summary>
        internal string? Joined(
            IReadOnlyList<string> texts,
            IReadOnlyList<string> senders,
            IReadOnlyDictionary<string, string> restore)
        {
            // Counts must match those from Split; otherwise texts could be paired with the wrong
            // lines.
            if (texts.Count != this.Texts.Count || senders.Count != this.Senders.Count)
                return null;
            string[] senderLines = senders.Select(sender => KeptName(sender, restore)).ToArray();
            var result = new List<string>(labels.Length);
            int proofreadIndex = 0;
            for (int labelIndex = 0; labelIndex < labels.Length; labelIndex++)
            {
                // Lines with a collected sender are rebuilt from the given sender list, restored
                // by KeptName; others reuse the stored label.
                string line = (senderOf[labelIndex] is { } index ? senderLines[index] + "|" : labels[labelIndex]);
                result.Add(string.IsNullOrEmpty(this.texts[labelIndex])
                    ? line + this.texts[labelIndex]
                    : line + texts[proofreadIndex++]);
            }
            return string.Join('\n', result);
        }
    }
}
