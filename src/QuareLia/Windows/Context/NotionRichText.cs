/*
 * Reads tagged JSON entries out of a custom-data byte payload and rewrites their text with a
 * corrected string while keeping the formatting attached to each character. The block path checks
 * that a block selection has a shape it can rewrite, splits the corrected text into lines per
 * block, and realigns each block's title runs. The editing path does the same for a single editing
 * array. The field-text overload first swaps each mention for a placeholder and puts the mentions
 * back afterwards. Both paths rely on AlignTokens, which maps the annotation key of each original
 * character onto the corrected characters. A separate minimal HTML reader and writer turns markup
 * into styled runs and back, for plain-text extraction and reformatting.
 */
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Context;

internal static class NotionRichText
{
    /// <summary>
    /// Entry tags matched against the tag of each custom-data entry. The multi-text and blocks tags
    /// both mark a block selection; the text tag marks a single editing value.
    /// </summary>
    internal const string NotionMultiTextType = "text/_notion-multi-text-production";
    internal const string NotionBlocksType = "text/_notion-blocks-v3-production";
    internal const string NotionTextType = "text/_notion-text-production";
    /// <summary>
    /// A segment whose text is this token and that carries a non-empty attribute array counts as a
    /// mention in IsMention. The block path refuses any selection containing such a segment.
    /// </summary>
    internal const string MentionToken = "‣";
    /// <summary>
    /// Placeholder code points are this base plus the held mention's index, so the third held
    /// mention becomes base + 2. Released subtracts the base to recover the index.
    /// </summary>
    private const int HeldMentionBase = 0xF0000;
    /// <summary>
    /// True when any entry carries either block-selection tag, while CopiesWholeBlocks accepts only
    /// the blocks tag.
    /// </summary>
    internal static bool CopiesBlocks(byte[] data) =>
        BlocksEntry(SignalRichText.WebCustomDataEntries(data)) is not null;

    internal static bool CopiesWholeBlocks(byte[] data) =>
        SignalRichText.WebCustomDataEntries(data).Any(entry => entry.Tag == NotionBlocksType);

    /// <summary>
    /// Uses the first block-selection entry only, and returns null when the payload has none.
    /// </summary>
    internal static IReadOnlyList<string>? SelectedBlockTexts(byte[] data)
    {
        var entry = BlocksEntry(SignalRichText.WebCustomDataEntries(data));
        return entry is null ? null : SelectedBlockTexts(entry.Value.Json);
    }

    /// <summary>
    /// Returns one string per block, made by joining the text of every title run. A block with no
    /// usable title gives "". Any shape BlockRuns refuses, or malformed JSON, gives null instead.
    /// </summary>
    internal static IReadOnlyList<string>? SelectedBlockTexts(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject root || BlockRuns(root) is not { } blocks)
                return null;
            // A run whose text is the mention token and that has a second element makes the whole
            // selection unusable, so the caller gets null rather than texts containing the token.
            if (blocks.SelectMany(runs => runs).Any(run => run.Count > 1 && Text(run[0]) == MentionToken))
                return null;
            var plain = new List<string>();
            // An empty run, or a run whose first element is not a JSON string, adds nothing to the
            // block's text.
            plain.AddRange(blocks.Select(runs => string.Concat(runs.Select(run =>
                run.Count > 0 ? Text(run[0]) ?? "" : ""))));
            return plain;
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The patched JSON replaces the entry at its original index with the tag unchanged, and the
    /// full entry list is serialized again. Returns null when there is no block entry or patching
    /// fails.
    /// </summary>
    internal static byte[]? PatchedBlocksWebCustomData(byte[] data, string text)
    {
        var entries = SignalRichText.WebCustomDataEntries(data).ToList();
        var entry = BlocksEntry(entries);
        var patched = entry is null ? null : PatchedBlocks(entry.Value.Json, text);
        if (patched is null)
            return null;
        // entry cannot be null here, because patched is only non-null when an entry was found.
        entries[entry!.Value.Index] = (entries[entry.Value.Index].Tag, patched);
        return SlackDelta.WebCustomData(entries);
    }

    /// <summary>
    /// Each block receives as many lines of text as its current text has. For example, blocks "a"
    /// and "b\nc" count 1 and 2 lines, so text must split into 3 lines: the first goes to block 0
    /// and the next two, rejoined with "\n", go to block 1. Any other line total returns null.
    /// </summary>
    internal static string? PatchedBlocks(string json, string text)
    {
        try
        {
            // The text check runs first because it also rejects mention tokens. The separate parse
            // gives a tree that can be changed in place.
            if (SelectedBlockTexts(json) is not { } blockTexts ||
                JsonNode.Parse(json) is not JsonObject root ||
                BlockRuns(root) is not { } runs)
                return null;

            var lines = text.Split('\n');
            var lineCounts = (from blockText in blockTexts
                              select blockText.Split('\n').Length).ToArray();
            if (lines.Length != lineCounts.Sum())
                return null;
            // Blocks are looked up under blockSelection or at the root, the same way BlockRuns
            // does, so array positions match runs[index].
            var blocks = root["blockSelection"] as JsonObject ?? root;
            if (blocks["blocks"] is not JsonArray blockArray)
                return null;

            var replacements = new List<JsonArray>();
            int first = 0;
            for (int index = 0; index < lineCounts.Length; index++)
            {
                // Reuses the block's old runs so that the annotations of its original characters
                // carry over onto the new line text.
                var replacement = AlignedRuns(
                    runs[index],
                    string.Join("\n", lines.Skip(first).Take(lineCounts[index])));
                first += lineCounts[index];
                replacements.Add(replacement);
                // Follows the same blockId → blockSubtree → block → id → value path that BlockRuns
                // already checked, and returns null if any step no longer has the expected type.
                if (blockArray[index] is not JsonObject blockItem ||
                    Text(blockItem["blockId"]) is not { } id ||
                    blockItem["blockSubtree"] is not JsonObject subtree ||
                    subtree["block"] is not JsonObject map ||
                    map[id] is not JsonObject wrapper ||
                    wrapper["value"] is not JsonObject block)
                    return null;
                // If the properties object is missing, a new one is created and attached only when
                // it ends up non-empty. An empty replacement removes the title, and an empty
                // properties object is removed as well.
                var properties = block["properties"] as JsonObject ?? new JsonObject();
                if (replacement.Count == 0)
                    properties.Remove("title");
                else
                    properties["title"] = replacement.DeepClone();
                // Parent is null only for the newly created object, because an existing properties
                // object already belongs to the block.
                if (properties.Count == 0)
                    block.Remove("properties");
                else if (properties.Parent is null)
                    block["properties"] = properties;
            }

            // BlockRuns rejects an empty blocks array, so replacements always has a first and a
            // last element. These fill the copiedText of the selection's start and end points.
            if (root["multiTextSelection"] is JsonObject multiText)
            {
                foreach (var (key, copied) in new[] { ("start", replacements[0]), ("end", replacements[^1]) })
                {
                    if (multiText[key] is JsonObject point)
                        point["copiedText"] = copied.DeepClone();
                }
            }
            return root.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the first entry carrying either block-selection tag, together with its index so the
    /// caller can replace it in place.
    /// </summary>
    private static (int Index, string Json)? BlocksEntry(IReadOnlyList<(string Type, string Json)> entries)
    {
        for (int index = 0; index < entries.Count; index++)
        {
            if (entries[index].Type == NotionMultiTextType || entries[index].Type == NotionBlocksType)
                return (index, entries[index].Json);
        }
        return null;
    }

    /// <summary>
    /// Returns each selected block's title runs, or null unless every block is flat and of a
    /// rewritable type. The blocks array must be non-empty and contain only objects. Each block's
    /// subtree map must hold exactly one entry, keyed by its blockId. Its type must be in
    /// RewritableBlockTypes, and it must have no non-empty content array.
    /// </summary>
    private static List<List<JsonArray>>? BlockRuns(JsonObject root)
    {
        var selection = root["blockSelection"] as JsonObject ?? root;
        if (selection["blocks"] is not JsonArray blocks || blocks.Count == 0 || blocks.Any(block => block is not JsonObject))
            return null;
        // A selection is refused when its tree lists any child that has children of its own,
        // meaning the copied blocks are nested.
        if (root["tree"] is JsonObject tree &&
            tree["children"] is JsonArray trees &&
            trees.All(child => child is JsonObject) &&
            trees.Any(child => child!["children"] is JsonArray children && children.Count > 0))
            return null;

        var result = new List<List<JsonArray>>();
        foreach (var item in blocks.Cast<JsonObject>())
        {
            if (Text(item["blockId"]) is not { } id ||
                (item["blockSubtree"] as JsonObject)?["block"] is not JsonObject map ||
                map.Count != 1 ||
                (map[id] as JsonObject)?["value"] is not JsonObject block ||
                Text(block["type"]) is not { } type ||
                !RewritableBlockTypes.Contains(type) ||
                block["content"] is JsonArray { Count: > 0 })
                return null;
            var title = (block["properties"] as JsonObject)?["title"] as JsonArray;
            // A title that contains any element other than an array is treated as having no runs,
            // so that block reads as "".
            result.Add(title is not null && title.All(run => run is JsonArray) ? title.Cast<JsonArray>().ToList() : []);
        }
        return result;
    }

    /// <summary>
    /// Flattens the runs into characters and gives each character a key: the serialized annotation,
    /// or "" when the run has none. AlignTokens maps those keys onto the new text, and each stretch
    /// of equal keys becomes one run. For example, aligned keys "", "", "", k produce ["Hel"]
    /// followed by ["p", annotation k].
    /// </summary>
    private static JsonArray AlignedRuns(IReadOnlyList<JsonArray> runs, string text)
    {
        var characters = new List<string>();
        var keys = new List<string>();
        var annotations = new Dictionary<string, JsonNode>(StringComparer.Ordinal);
        foreach (var run in runs)
        {
            if (run.Count == 0 || Text(run[0]) is not { } value)
                continue;
            string key = "";
            // Keying by the serialized annotation means identical annotations from different runs
            // share one key and can merge into one output run. The dictionary keeps the last node
            // stored for each key.
            if (run.Count > 1 && run[1] is JsonArray annotation && annotation.Count > 0)
            {
                key = annotation.ToJsonString();
                annotations[key] = annotation;
            }
            foreach (var character in SwiftText.ComparableCharacters(value))
            {
                characters.Add(character);
                keys.Add(key);
            }
        }

        // Output text is built from the full character split, while alignment runs on the
        // comparable split. The loop reads one aligned key per text character.
        var textCharacters = SwiftText.Characters(text);
        var aligned = AlignTokens(characters.ToArray(), keys.ToArray(), SwiftText.ComparableCharacters(text), "");
        var result = new JsonArray();
        int index = 0;
        while (index < textCharacters.Length)
        {
            string key = aligned[index];
            var segment = new StringBuilder();
            while (index < textCharacters.Length && aligned[index] == key)
                segment.Append(textCharacters[index++]);
            // The "" key is never stored in the dictionary, so unannotated stretches become
            // single-element runs.
            result.Add(annotations.TryGetValue(key, out var owned)
                ? new JsonArray((JsonNode)segment.ToString(), owned.DeepClone())
                : new JsonArray((JsonNode)segment.ToString()));
        }
        return result;
    }

    /// <summary>
    /// Only the first entry with the text tag is read; returns null when there is none.
    /// </summary>
    internal static IReadOnlyList<(string Text, IReadOnlyList<string> Annotations)>? NativeRuns(byte[] data)
    {
        foreach (var (type, json) in SignalRichText.WebCustomDataEntries(data))
        {
            if (type == NotionTextType)
                return NativeRuns(json);
        }
        return null;
    }

    /// <summary>
    /// Reduces each segment's annotation list to the first string of each annotation. For example,
    /// ["hi", [["b"], ["a", "url"]]] gives ("hi", ["b", "a"]). The kinds are gathered only when
    /// every annotation is itself an array. Segments whose text is not a string are skipped.
    /// </summary>
    internal static IReadOnlyList<(string Text, IReadOnlyList<string> Annotations)>? NativeRuns(string json)
    {
        if (Editing(json) is not { } editing)
            return null;
        var runs = new List<(string Text, IReadOnlyList<string> Annotations)>();
        foreach (var segment in editing.Segments)
        {
            if (Text(segment[0]) is not { } text)
                continue;
            var annotations = new List<string>();
            if (segment.Count > 1 &&
                segment[1] is JsonArray list &&
                list.All(annotation => annotation is JsonArray))
            {
                foreach (var annotation in list.Cast<JsonArray>())
                {
                    if (annotation.Count > 0 && Text(annotation[0]) is { } kind)
                        annotations.Add(kind);
                }
            }
            runs.Add((text, annotations));
        }
        return runs;
    }

    /// <summary>
    /// Replaces the text-tag entry in place with its patched JSON and serializes the entry list
    /// again. Returns null when there is no such entry or patching fails.
    /// </summary>
    internal static byte[]? PatchedWebCustomData(byte[] data, string finalText)
    {
        var entries = SignalRichText.WebCustomDataEntries(data).ToList();
        var index = entries.FindIndex(entry => entry.Tag == NotionTextType);
        if (index < 0)
            return null;
        var patched = PatchedNotionText(entries[index].Html, finalText);
        if (patched is null)
            return null;
        entries[index] = (entries[index].Tag, patched);
        return SlackDelta.WebCustomData(entries);
    }

    /// <summary>
    /// JSON parse errors are already turned into null inside Editing. This catch maps argument and
    /// operation errors raised while rewriting to null.
    /// </summary>
    internal static string? PatchedNotionText(string json, string finalText)
    {
        try
        {
            return Patched(json, finalText);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Applies the flatten, align and group steps of AlignedRuns to the editing segments and
    /// replaces the whole editing array. It returns null when no segment carries annotations, which
    /// includes the case of no text at all, since there is then no formatting to preserve.
    /// </summary>
    private static string? Patched(string json, string finalText)
    {
        if (Editing(json) is not { } editing)
            return null;
        var (root, segments) = editing;

        var characters = new List<string>();
        var keys = new List<string>();
        var annotations = new Dictionary<string, JsonNode>(StringComparer.Ordinal);
        foreach (var segment in segments)
        {
            if (Text(segment[0]) is not { } value)
                continue;
            string key = "";
            if (segment.Count > 1 && segment[1] is JsonArray annotation && annotation.Count > 0)
            {
                key = annotation.ToJsonString();
                annotations[key] = annotation;
            }
            foreach (var character in SwiftText.ComparableCharacters(value))
            {
                characters.Add(character);
                keys.Add(key);
            }
        }
        // With every key empty the result would be plain text, so null lets the caller keep its
        // plain handling.
        if (keys.All(entry => entry.Length == 0))
            return null;

        var finalCharacters = SwiftText.Characters(finalText);
        var aligned = AlignTokens(characters.ToArray(), keys.ToArray(), SwiftText.ComparableCharacters(finalText), "");
        var editingArray = new JsonArray();
        int index = 0;
        while (index < finalCharacters.Length)
        {
            string key = aligned[index];
            var segmentText = new StringBuilder();
            while (index < finalCharacters.Length && aligned[index] == key)
                segmentText.Append(finalCharacters[index++]);
            editingArray.Add(key.Length > 0 && annotations.TryGetValue(key, out var owned)
                ? new JsonArray((JsonNode)segmentText.ToString(), owned.DeepClone())
                : new JsonArray((JsonNode)segmentText.ToString()));
        }

        root["editing"] = editingArray;
        // The selection is reset to span the new text: endIndex is the number of elements in the
        // character split of finalText.
        if (root["selection"] is JsonObject selection)
        {
            selection["startIndex"] = 0;
            selection["endIndex"] = finalCharacters.Length;
        }
        return root.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    /// <summary>
    /// BlockRuns accepts only these block types; any other type makes the whole selection
    /// non-rewritable.
    /// </summary>
    private static readonly HashSet<string> RewritableBlockTypes = new(StringComparer.Ordinal)
    {
        "text", "header", "sub_header", "sub_sub_header",
        "bulleted_list", "numbered_list", "to_do", "toggle", "quote", "callout", "divider",
    };

    /// <summary>
    /// AlignTokens lets an inserted mark from this set take the token of a removed mark from this
    /// set at the same original position, so a swapped "." and "!" keep their formatting.
    /// </summary>
    private static readonly HashSet<string> SentencePunctuation = new()
    {
        ".", ",", ";", ":", "!", "?", "…", "。", "，", "、", "；", "：", "！", "？", "؟", "،", "¿", "¡"
    };

    /// <summary>
    /// These tags have no closing tag, so ParseRuns does not push a style for them. A tag ending in
    /// "/" is skipped the same way.
    /// </summary>
    private static readonly HashSet<string> VoidTags = new(
        new[] { "meta", "br", "img", "hr", "input" },
        StringComparer.Ordinal);

    /// <summary>
    /// In extended mode, font-family and font-size taken from the style attribute are ignored on
    /// these tags, so block-level containers do not pass those values to their text.
    /// </summary>
    private static readonly HashSet<string> BlockTags = new(
        new[]
        {
            "p", "div", "blockquote", "li", "ul", "ol", "h1", "h2", "h3", "h4", "h5", "h6",
            "table", "thead", "tbody", "tfoot", "tr", "td", "th", "body", "html", "section",
            "article", "header", "footer", "main", "nav", "aside", "figure", "figcaption",
            "pre", "dl", "dt", "dd", "form", "fieldset", "address",
        },
        StringComparer.Ordinal);

    /// <summary>
    /// Shared serializer options for Held and Released, with the same relaxed escaping as the other
    /// writers.
    /// </summary>
    private static readonly JsonSerializerOptions Writing = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    internal static bool IsPunctuation(string character) => SentencePunctuation.Contains(character);

    /// <summary>
    /// Gives each corrected character the token of the original character it lines up with, and
    /// fills unmatched characters from their neighbours. Characters kept by the difference pair up
    /// in order. Gaps between two different tokens split: the leading letters and digits take the
    /// left token and the rest takes the right. Remaining gaps copy the previous token, then the
    /// next, and only positions that still have none get plain.
    /// </summary>
    internal static T[] AlignTokens<T>(
        string[] originalCharacters,
        T[] originalTokens,
        string[] corrected,
        T plain)
    {
        // Empty corrected text gives an empty array. With no original characters there is nothing
        // to inherit, so every position gets plain.
        if (corrected.Length == 0)
            return [];
        if (originalCharacters.Length == 0)
            return Enumerable.Repeat(plain, corrected.Length).ToArray();

        // The inserted indexes point into corrected, and the removed indexes point into
        // originalCharacters.
        var (inserted, removed) = SwiftText.CharacterDifference(originalCharacters, corrected);
        var insertedIndexes = new HashSet<int>(inserted);
        var removedIndexes = new HashSet<int>(removed);
        var tokens = new T[corrected.Length];
        var tokenIsSet = new bool[corrected.Length];
        int originalIndex = 0;
        for (int index = 0; index < corrected.Length; index++)
        {
            // An inserted character does not consume an original character. Only a
            // punctuation-for-punctuation swap borrows a token, and the removed original is then
            // skipped by the loop below.
            if (insertedIndexes.Contains(index))
            {
                if (
                    originalIndex < originalCharacters.Length &&
                    removedIndexes.Contains(originalIndex) &&
                    IsPunctuation(corrected[index]) &&
                    IsPunctuation(originalCharacters[originalIndex]))
                {
                    tokens[index] = originalTokens[originalIndex];
                    tokenIsSet[index] = true;
                }
                continue;
            }
            // Skipping removed originals pairs this kept corrected character with the next kept
            // original, which assumes both sides list the kept characters in the same order.
            while (originalIndex < originalCharacters.Length && removedIndexes.Contains(originalIndex))
            {
                originalIndex++;
            }
            // When the originals run out, the position stays unset and a later fill pass handles
            // it.
            if (originalIndex < originalCharacters.Length)
            {
                tokens[index] = originalTokens[originalIndex++];
                tokenIsSet[index] = true;
            }
        }

        int gapStart = 0;
        while (gapStart < corrected.Length)
        {
            if (tokenIsSet[gapStart])
            {
                gapStart++;
                continue;
            }
            int gapEnd = gapStart;
            while (gapEnd < corrected.Length && !tokenIsSet[gapEnd])
                gapEnd++;
            // A gap is split only when it lies between two set tokens that differ and it contains
            // something other than whitespace. For example, left A, gap "x!", right B: "x" is a
            // letter and stays unset, later taking A through the forward fill, while "!" takes B.
            // A whitespace-only gap takes A.
            if (
                gapStart > 0 &&
                gapEnd < corrected.Length &&
                tokenIsSet[gapStart - 1] &&
                tokenIsSet[gapEnd] &&
                !EqualityComparer<T>.Default.Equals(tokens[gapStart - 1], tokens[gapEnd]) &&
                corrected[gapStart..gapEnd].Any(character => !SwiftText.IsWhitespace(character)))
            {
                int wordStart = gapStart;
                while (
                    wordStart < gapEnd &&
                    (SwiftText.IsLetter(corrected[wordStart]) || SwiftText.IsNumber(corrected[wordStart])))
                {
                    wordStart++;
                }
                for (int index = wordStart; index < gapEnd; index++)
                {
                    tokens[index] = tokens[gapEnd];
                    tokenIsSet[index] = true;
                }
            }
            gapStart = gapEnd;
        }

        // Forward fill: every unset position after the first set one copies the nearest set token
        // before it.
        int previousSet = -1;
        for (int index = 0; index < corrected.Length; index++)
        {
            if (tokenIsSet[index])
                previousSet = index;
            else if (previousSet >= 0)
            {
                tokens[index] = tokens[previousSet];
                tokenIsSet[index] = true;
            }
        }

        // Backward fill: covers only a leading run of unset positions, which copy the first set
        // token.
        int nextSet = -1;
        for (int index = corrected.Length - 1; index >= 0; index--)
        {
            if (tokenIsSet[index])
                nextSet = index;
            else if (nextSet >= 0)
            {
                tokens[index] = tokens[nextSet];
                tokenIsSet[index] = true;
            }
        }
        // Positions are still unset here only when no position received a token at all.
        for (int index = 0; index < corrected.Length; index++)
        {
            if (!tokenIsSet[index])
                tokens[index] = plain;
        }

        return tokens;
    }

    /// <summary>
    /// Returns the root, for the caller to change, and its editing segments with empty ones
    /// dropped. Returns null for malformed JSON, a root that is not an object, a missing editing
    /// array, or any segment that is not an array.
    /// </summary>
    private static (JsonObject Root, List<JsonArray> Segments)? Editing(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject root ||
                root["editing"] is not JsonArray editing ||
                editing.Any(segment => segment is not JsonArray))
                return null;
            return (
                root,
                editing.Cast<JsonArray>().Where(segment => segment.Count > 0).ToList()
            );
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Gives the string only for a JSON string value; numbers, booleans, null, objects and arrays
    /// give null.
    /// </summary>
    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.GetValueKind() == JsonValueKind.String
            ? value.GetValue<string>()
            : null;
    /// <summary>
    /// Returns null when the corrected text is empty, when the original HTML has no styled run, or
    /// when no styled run remains after alignment. In those cases plain text carries everything.
    /// </summary>
    internal static string? ReformattedHtml(
        string originalHtml,
        string corrected,
        bool snapWordBoundaries = false,
        bool includeExtendedStyles = false)
    {
        if (corrected.Length == 0)
            return null;

        var originalRuns = ParseRuns(originalHtml, includeExtendedStyles);
        if (!originalRuns.Any(run => !run.Style.IsPlain))
            return null;

        var aligned = RichRunText.Align(originalRuns, corrected, snapWordBoundaries);
        return aligned.Any(run => !run.Style.IsPlain) ? BuildHtml(aligned) : null;
    }

    /// <summary>
    /// Line breaks and closing block tags become "\n" before ParseRuns removes the tags, then
    /// newline characters are trimmed from both ends. For example,
    /// "&lt;p&gt;a&lt;/p&gt;&lt;p&gt;b&lt;/p&gt;" becomes "&lt;p&gt;a\n&lt;p&gt;b\n", then
    /// "a\nb\n", then "a\nb".
    /// </summary>
    internal static string PlainText(string html)
    {
        var text = IcuRegex.Replace(
            IcuRegex.Replace(html, "<br\\s*/?>", "\n", true),
            "</(p|div|li|blockquote|h[1-6]|tr|pre)\\s*>",
            "\n",
            true);
        var plain = string.Concat(ParseRuns(text).Select(run => run.Text));

        // The range '\n'..'\r' covers LF, VT, FF and CR, and NEL, LS and PS are added to them.
        static bool IsNewline(char unit) =>
            unit is (>= '\n' and <= '\r') or '\u0085' or '\u2028' or '\u2029';

        int start = 0;
        int end = plain.Length;
        while (start < end && IsNewline(plain[start]))
            start++;
        while (end > start && IsNewline(plain[end - 1]))
            end--;
        return plain.Substring(start, end - start);
    }

    /// <summary>
    /// Walks the markup one character at a time and collects text until a '&lt;'. Each tag flushes
    /// the pending text with the current style. A closing tag pops the innermost style whatever its
    /// name. Entities are decoded only after tags are found, so an escaped "&amp;lt;b&amp;gt;"
    /// stays text and is never read as a tag.
    /// </summary>
    internal static Run[] ParseRuns(string html, bool includeExtended = false)
    {
        var source = IcuRegex.Replace(html, "<!--[\\s\\S]*?-->", "");
        var runs = new List<(StringBuilder Text, InlineStyle Style)>();
        var stack = new List<InlineStyle>();
        var text = new StringBuilder();

        // Combines the stack from the outermost entry to the innermost: flags are OR-ed and inner
        // values win. For example, an outer span with a red color and an inner span with a blue
        // color gives blue.
        InlineStyle Current()
        {
            var style = new InlineStyle();
            foreach (var inherited in stack)
            {
                style = style with
                {
                    Bold = style.Bold || inherited.Bold,
                    Italic = style.Italic || inherited.Italic,
                    Code = style.Code || inherited.Code,
                    Strikethrough = style.Strikethrough || inherited.Strikethrough,
                    Superscript = style.Superscript || inherited.Superscript,
                    Spoiler = style.Spoiler || inherited.Spoiler,
                    Underline = style.Underline || inherited.Underline,
                    Color = inherited.Color ?? style.Color,
                    FontSize = inherited.FontSize ?? style.FontSize,
                    FontFamily = inherited.FontFamily ?? style.FontFamily,
                    Link = inherited.Link ?? style.Link
                };
            }
            return style;
        }

        // Text that continues a run with an equal style is added to that run rather than starting
        // a new one.
        void Flush()
        {
            if (text.Length == 0)
                return;
            var style = Current();
            if (runs.Count > 0 && runs[^1].Style == style)
                runs[^1].Text.Append(text);
            else
                runs.Add((new StringBuilder(text.ToString()), style));
            text.Clear();
        }

        var characters = SwiftText.Characters(source);
        int index = 0;
        while (index < characters.Length)
        {
            if (characters[index] != "<")
            {
                text.Append(characters[index++]);
                continue;
            }
            // A '<' with no matching '>' treats the rest of the input as the tag, so that trailing
            // text is dropped.
            int end = index + 1;
            while (end < characters.Length && characters[end] != ">")
                end++;
            var innerText = string.Concat(characters[(index + 1)..Math.Min(end, characters.Length)]);
            Flush();
            bool closing = SwiftText.HasPrefix(innerText, "/");
            // The tag name is the leading letters and digits, lowercased, after any "/": "/STRONG"
            // gives "strong" and "a href=…" gives "a".
            var tag = SwiftText.Lowercased(string.Concat(SwiftText.Characters(closing ? SwiftText.DroppingFirst(innerText, 1) : innerText).TakeWhile(character => SwiftText.IsLetter(character) || SwiftText.IsNumber(character))));
            if (closing)
            {
                if (stack.Count > 0)
                    stack.RemoveAt(stack.Count - 1);
            }
            else if (!VoidTags.Contains(tag) && !SwiftText.HasSuffix(innerText, "/"))
                stack.Add(StyleFor(tag, innerText, includeExtended));
            index = end + 1;
        }
        Flush();

        // Empty runs are dropped and neighbours with equal styles are merged before entities are
        // decoded in each run's text.
        return Coalesced(runs.Select(run => new Run(run.Text.ToString(), run.Style))).
            Select(run => run with { Text = DecodeEntities(run.Text) }).ToArray();
    }

    /// <summary>
    /// Builds the style a single opening tag adds. It reads the style attribute (entity-decoded,
    /// lowercased for matching) and the class attribute. Underline, color and font values apply
    /// only in extended mode. The tag's own meaning is added last. For example, &lt;b
    /// style="font-weight:400"&gt; is not bold, because 400 is an explicit non-bold weight and the
    /// guard sends b to the default arm.
    /// </summary>
    private static InlineStyle StyleFor(string tag, string attributes, bool includeExtended)
    {
        var rawStyle = DecodeEntities(AttributeValue("style", attributes));
        var style = SwiftText.Lowercased(rawStyle);
        var classes = SwiftText.Lowercased(AttributeValue("class", attributes));
        var result = new InlineStyle
        {
            Bold = FontWeightIsBold(style),
            Italic = style.Contains("font-style:italic", StringComparison.Ordinal) ||
                style.Contains("font-style: italic", StringComparison.Ordinal),
            Strikethrough = style.Contains("line-through", StringComparison.Ordinal),
            Code = classes.Contains("notion-inline-code-container", StringComparison.Ordinal) ||
                style.Contains("monospace", StringComparison.Ordinal),
            Spoiler = SwiftText.Lowercased(attributes).Contains("data-is-spoiler", StringComparison.Ordinal)
        };
        if (includeExtended)
        {
            if (style.Contains("underline", StringComparison.Ordinal))
                result = result with { Underline = true };
            // Color is taken only from span and font tags.
            if (tag is "span" or "font" && CssColor(style) is { } color)
                result = result with { Color = color };
            if (!BlockTags.Contains(tag))
            {
                // rawStyle is used so that font family and size values keep their original case.
                if (CssValue("font-family", rawStyle) is { } family)
                    result = result with { FontFamily = family };
                if (CssValue("font-size", rawStyle) is { } size)
                    result = result with { FontSize = size };
            }
            // A font tag's face attribute replaces any font-family taken from its style.
            if (tag == "font" && AttributeValue("face", attributes) is { Length: > 0 } face)
                result = result with { FontFamily = face };
        }

        return tag switch
        {
            "strong" or "b" when !FontWeightIsExplicitlyNonBold(style) => result with { Bold = true },
            "em" or "i" => result with { Italic = true },
            "code" => result with { Code = true },
            "strike" or "del" or "s" => result with { Strikethrough = true },
            "sup" => result with { Superscript = true },
            "u" when includeExtended => result with { Underline = true },
            "a" when DecodeEntities(AttributeValue("href", attributes)) is { Length: > 0 } href => result with { Link = href },
            _ => result
        };
    }
    /// <summary>
    /// Returns the value of the first declaration whose trimmed name is exactly "color", so
    /// "background-color" does not match. Splitting only once keeps any later ':' inside the value.
    /// A blank value gives null.
    /// </summary>
    private static string? CssColor(string style)
    {
        foreach (var declaration in SplittingOmittingEmpty(style, ';'))
        {
            var parts = SplittingOmittingEmpty(declaration, ':', 1);
            if (parts.Count == 2 && SwiftText.TrimmingWhitespaces(parts[0]) == "color")
            {
                var value = SwiftText.TrimmingWhitespaces(parts[1]);
                return value.Length == 0 ? null : value;
            }
        }
        return null;
    }

    /// <summary>
    /// Matches the declaration name without regard to case and returns the trimmed value with its
    /// case kept; returns null when the name is absent or the value is blank.
    /// </summary>
    private static string? CssValue(string name, string style)
    {
        foreach (var declaration in SplittingOmittingEmpty(style, ';'))
        {
            var parts = SplittingOmittingEmpty(declaration, ':', 1);
            if (parts.Count == 2 &&
                SwiftText.Lowercased(SwiftText.TrimmingWhitespaces(parts[0])) == name)
            {
                var value = SwiftText.TrimmingWhitespaces(parts[1]);
                return value.Length == 0 ? null : value;
            }
        }
        return null;
    }

    /// <summary>
    /// Bold means "bold", "bolder", or a numeric weight of 600 or more: "700" is bold and "500" is
    /// not.
    /// </summary>
    private static bool FontWeightIsBold(string style)
    {
        var weight = FontWeight(style);
        return weight is not null &&
            (weight is "bold" or "bolder" || SwiftInt(weight) is >= 600);
    }

    /// <summary>
    /// Counts as explicitly non-bold only when a weight is given: "normal", "lighter", or a number
    /// below 600. With no weight at all, the result is false.
    /// </summary>
    private static bool FontWeightIsExplicitlyNonBold(string style)
    {
        var weight = FontWeight(style);
        return weight is not null &&
            (weight is "normal" or "lighter" || SwiftInt(weight) is < 600);
    }

    /// <summary>
    /// The pattern accepts only lowercase letters and digits, so it expects the lowercased style.
    /// The weight is the text after the last ':' in the matched declaration.
    /// </summary>
    private static string? FontWeight(string style)
    {
        var range = SwiftRegex.RangeOf(style, "font-weight\\s*:\\s*([a-z0-9]+)");
        if (range is not { } value)
            return null;
        var declaration = style.Substring(value.Item1, value.Item2 - value.Item1);
        var parts = SplittingOmittingEmpty(declaration, ':');
        return parts.Count == 0 ? null : SwiftText.TrimmingWhitespaces(parts[^1]);
    }

    /// <summary>
    /// Accepts an optional sign followed by ASCII digits only. For example, "600" gives 600, "+7"
    /// gives 7, "6px" and "" give null, and values too large for int also give null.
    /// </summary>
    private static int? SwiftInt(string value)
    {
        var digits = value.StartsWith('+') || value.StartsWith('-') ? value[1..] : value;
        return digits.Length > 0 &&
            digits.All(unit => unit is >= '0' and <= '9') &&
            int.TryParse(
                value,
                System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture,
                out int result)
                ? result
                : null;
    }
    /// <summary>
    /// Tries a double-quoted value first, then a single-quoted one. The value is the text after the
    /// first quote in the match, with the closing quote dropped. For example, style="color:red"
    /// gives color:red. Returns "" when the attribute is absent.
    /// </summary>
    private static string AttributeValue(string name, string tag)
    {
        foreach (var quote in new[] { "\"", "'" })
        {
            var range = SwiftRegex.RangeOf(tag, $"{name}\\s*=\\s*{quote}([^{quote}]*){quote}");
            if (range is not { } value)
                continue;
            var match = tag.Substring(value.Item1, value.Item2 - value.Item1);
            int equals = match.IndexOf(quote, StringComparison.Ordinal);
            if (equals >= 0)
                return SwiftText.DroppingLast(match[(equals + 1)..], 1);
        }
        return "";
    }
    /// <summary>
    /// Splits only at a separator that is a single code unit on its own, and drops empty pieces.
    /// After maxSplits pieces, the remainder becomes one final piece. For example, "color: red"
    /// split on ':' once gives ["color", " red"], and "a;;b" split on ';' gives ["a", "b"].
    /// </summary>
    private static List<string> SplittingOmittingEmpty(string value, char separator, int maxSplits = int.MaxValue)
    {
        var result = new List<string>();
        int begin = 0;
        int index = 0;
        while (index < value.Length)
        {
            int length = SwiftText.CharacterLength(value, index);
            if (length == 1 && value[index] == separator)
            {
                bool hadSplits = index > begin;
                if (index > begin)
                    result.Add(value.Substring(begin, index - begin));
                index++;
                begin = index;
                if (hadSplits && result.Count == maxSplits)
                    break;
            }
            else
                index += length;
        }
        if (begin < value.Length)
            result.Add(value.Substring(begin));
        return result;
    }

    /// <summary>
    /// Yields runs lazily, skipping empty text and joining consecutive runs whose styles are equal.
    /// </summary>
    private static IEnumerable<Run> Coalesced(IEnumerable<Run> runs)
    {
        Run? current = null;
        foreach (var run in runs.Where(run => run.Text.Length > 0))
        {
            if (current != null && current.Style == run.Style)
                current = current with { Text = current.Text + run.Text };
            else
            {
                if (current != null) yield return current;
                current = run;
            }
        }
        if (current != null) yield return current;
    }

    /// <summary>
    /// "&amp;amp;" is replaced last so that "&amp;amp;lt;" decodes to "&amp;lt;" rather than
    /// "&lt;".
    /// </summary>
    private static string DecodeEntities(string value) => value.Contains('&')
        ? value.Replace("&nbsp;", " ").Replace("&lt;", "<").Replace("&gt;", ">")
            .Replace("&quot;", "\"").Replace("&#39;", "'").Replace("&apos;", "'")
            .Replace("&amp;", "&")
        : value;

    /// <summary>
    /// Wraps each run from the inside out: code, s, sup, u, em, strong, then the spoiler span, then
    /// a style span for color, size and family, and a link outermost. For example, a bold italic
    /// link becomes &lt;a&gt;&lt;strong&gt;&lt;em&gt;text&lt;/em&gt;&lt;/strong&gt;&lt;/a&gt;.
    /// </summary>
    internal static string BuildHtml(IReadOnlyList<Run> runs)
    {
        var html = new StringBuilder();
        foreach (var run in runs)
        {
            var style = run.Style;
            var value = Escape(run.Text);
            if (style.Code) value = $"<code>{value}</code>";
            if (style.Strikethrough) value = $"<s>{value}</s>";
            if (style.Superscript) value = $"<sup>{value}</sup>";
            if (style.Underline) value = $"<u>{value}</u>";
            if (style.Italic) value = $"<em>{value}</em>";
            if (style.Bold) value = $"<strong>{value}</strong>";
            if (style.Spoiler) value = $"<span data-is-spoiler=\"\">{value}</span>";
            var css = new List<string>();
            if (style.Color is { } color) css.Add($"color:{color}");
            if (style.FontSize is { } size) css.Add($"font-size:{size}");
            if (style.FontFamily is { } family) css.Add($"font-family:{family}");
            if (css.Count > 0)
                value = $"<span style=\"{EscapeAttribute(string.Join(";", css))}\">{value}</span>";
            if (style.Link is { } link)
                value = $"<a href=\"{EscapeAttribute(link)}\">{value}</a>";
            html.Append(value);
        }
        return html.ToString();
    }

    /// <summary>
    /// "&amp;" is replaced first so that the entities added afterwards are not escaped a second
    /// time.
    /// </summary>
    private static string Escape(string value) => value
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>
    /// Escapes values placed inside double-quoted attributes, where '&amp;' and '"' are the
    /// characters that matter.
    /// </summary>
    private static string EscapeAttribute(string value) => value
        .Replace("&", "&amp;").Replace("\"", "&quot;");

    /// <summary>
    /// Without field text this behaves like the two-argument overload. Otherwise it patches the
    /// text-tag entry through the mention-holding path.
    /// </summary>
    internal static byte[]? PatchedWebCustomData(byte[] data, string finalText, string? fieldText)
    {
        if (fieldText is null)
            return PatchedWebCustomData(data, finalText);
        var entries = SignalRichText.WebCustomDataEntries(data).ToList();
        var index = entries.FindIndex(entry => entry.Tag == NotionTextType);
        if (index < 0)
            return null;
        var patched = PatchedNotionText(entries[index].Html, finalText, fieldText);
        if (patched is null)
            return null;
        entries[index] = (entries[index].Tag, patched);
        return SlackDelta.WebCustomData(entries);
    }

    /// <summary>
    /// Falls back to the plain patch when holding fails or no mention's text was found in
    /// finalText.
    /// </summary>
    internal static string? PatchedNotionText(string json, string finalText, string fieldText)
    {
        // An edit over a text the text field can't hold whole is a plain span, and a
        // span that covers a mention token synthesizes the mention's text back at its
        // end — which re-listed delivered mentions a second time (the field's copy is
        // the truth). Hold each delivered mention out of the span as a private-use
        // placeholder first, then write each run back into its own node, recovering
        // every surviving token by its placeholder.
        if (Held(json, finalText, fieldText) is var (heldJson, heldText, mentions) && mentions.Count > 0)
        {
            return PatchedNotionText(heldJson, heldText) is { } fielded
                ? Released(fielded, mentions)
                : null;
        }
        return PatchedNotionText(json, finalText);
    }

    /// Holds each mention the field delivered out of the proposed text, as a
    /// private-use character: the span arrives with a mention token per
    /// surviving mention, and splicing into the token itself synthesizes a
    /// mention's full text back at the token's end, re-listing it. Returns null
    /// unless every delivered mention lines up in reading order — a changed
    /// count or a stray mention is ambiguous, and a mention needs the whole
    /// serialized value rather than one replaced node.
    private static (string Json, string Text, List<JsonNode> Mentions)? Held(string json, string finalText, string fieldText)
    {
        JsonObject root;
        try
        {
            if (JsonNode.Parse(json) is not JsonObject parsed ||
                parsed["editing"] is not JsonArray editing ||
                editing.Any(segment => segment is not JsonArray))
                return null;
            root = parsed;
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
        // A null pairing means the segments and the field text disagree, so no mention is held.
        var segments = MentionTexts(root["editing"]!.AsArray().Cast<JsonArray>().ToList(), fieldText);
        if (segments == null) return null;
        var mentions = new List<JsonNode>();
        var text = new StringBuilder();
        int cursor = 0;
        foreach (var (segment, mentionText) in segments)
        {
            // The search starts at the cursor, so each mention's text must come after the previous
            // one. A mention whose text is not in finalText is left alone and keeps its token.
            int span = finalText.IndexOf(mentionText, cursor, StringComparison.Ordinal);
            if (span < 0) continue;
            // For example, with finalText "Hi Ann!" and a mention paired with "Ann", the held text
            // becomes "Hi " + placeholder 0 + "!".
            string token = char.ConvertFromUtf32(HeldMentionBase + mentions.Count);
            mentions.Add(segment[1]!.DeepClone());
            // Writing the placeholder into the segment lets Patched see the mention as a single
            // character that carries the mention's attributes.
            segment[0] = (JsonNode)token;
            text.Append(finalText, cursor, span - cursor);
            text.Append(token);
            cursor = span + mentionText.Length;
        }
        text.Append(finalText, cursor, finalText.Length - cursor);
        return (root.ToJsonString(Writing), text.ToString(), mentions);
    }

    /// Pairs each edit segment with its span of the delivered text, in reading order:
    /// segments alternate plain runs and mentions, and every mention's text occurs in
    /// the field whole, between the plain runs that sandwich it.
    /// The spans come back with the mention that opens them, or null when the
    /// segments and the field don't line up with nothing left over.
    private static List<(JsonArray Segment, string Text)>? MentionTexts(List<JsonArray> segments, string fieldText)
    {
        var result = new List<(JsonArray Segment, string Text)>();
        JsonArray? pending = null;
        int cursor = 0;
        foreach (var segment in segments)
        {
            // Segments without string text are ignored and move neither the cursor nor the pending
            // mention.
            if (segment.Count == 0 || Text(segment[0]) is not { } value) continue;
            switch (IsMention(segment))
            {
                case true:
                    // Two mentions with no plain text between them cannot be separated within the
                    // field, so the pairing fails.
                    if (pending != null) return null;
                    pending = segment;
                    break;
                // Empty plain text falls through to default and is skipped.
                case false when value.Length > 0:
                    int start = fieldText.IndexOf(value, cursor, StringComparison.Ordinal);
                    // With no mention pending, each plain run must start exactly at the cursor.
                    // For example, segments "Hi ", mention, "!" against "Hi Ann!" pair the mention
                    // with "Ann" and end with the cursor at 7, the field length.
                    if (start < 0 || (pending == null && start != cursor)) return null;
                    if (pending != null)
                    {
                        // A mention whose span of field text would be empty is treated as not
                        // lining up.
                        if (start == cursor) return null;
                        result.Add((pending, fieldText.Substring(cursor, start - cursor)));
                        pending = null;
                    }
                    cursor = start + value.Length;
                    break;
                default: break;
            }
        }
        if (pending != null)
        {
            // A mention at the end takes all remaining field text, which must not be empty.
            if (cursor >= fieldText.Length) return null;
            result.Add((pending, fieldText.Substring(cursor)));
        }
        else if (cursor != fieldText.Length)
            return null;
        return result;
    }

    private static bool IsMention(JsonArray segment) =>
        Text(segment[0]) == MentionToken &&
        (segment.Count > 1 && segment[1] is JsonArray attributes && attributes.Count > 0);

    /// Relists a patched editing value's held placeholders to their mentions,
    /// bare: it already serializes that mention's complete, correct node shape.
    private static string? Released(string patched, List<JsonNode> mentions)
    {
        // The input is the serializer's own output, so it is parsed without the JSON error
        // handling used elsewhere.
        if (JsonNode.Parse(patched) is not JsonObject root ||
            root["editing"] is not JsonArray editing)
            return null;
        var segments = new List<(string Text, JsonNode? Attributes)>();
        foreach (var segment in editing.OfType<JsonArray>())
        {
            if (segment.Count == 0 || Text(segment[0]) is not { } value) continue;
            var attributes = segment.Count > 1 ? segment[1] : null;
            var plain = new StringBuilder();
            // Runes are used so that each placeholder, which lies above the basic plane, is read
            // as one value rather than two surrogates.
            foreach (var unit in value.EnumerateRunes())
            {
                int index = unit.Value - HeldMentionBase;
                if (index < 0 || index >= mentions.Count)
                {
                    plain.Append(unit.ToString());
                    continue;
                }
                // A placeholder's segment carries that mention's attributes. When those attributes
                // match a held mention, the text around the placeholder is written plain so it
                // does not become part of the mention.
                AppendSegment(segments, plain.ToString(), IsHeldAnnotation(attributes, mentions) ? null : attributes);
                plain.Clear();
                segments.Add((MentionToken, mentions[index].DeepClone()));
            }
            AppendSegment(segments, plain.ToString(), IsHeldAnnotation(attributes, mentions) ? null : attributes);
        }
        var result = new JsonArray();
        foreach (var (text, attributes) in segments)
        {
            result.Add(attributes is { } owned
                ? new JsonArray((JsonNode)text, owned.DeepClone())
                : new JsonArray((JsonNode)text));
        }
        root["editing"] = result;
        return root.ToJsonString(Writing);
    }

    /// <summary>
    /// True when the attributes deep-equal any held mention's node; a null value is never held.
    /// </summary>
    private static bool IsHeldAnnotation(JsonNode? annotations, List<JsonNode> mentions) =>
        annotations != null && mentions.Any(mention => JsonNode.DeepEquals(mention, annotations));

    /// <summary>
    /// Empty text adds nothing. Text is merged into the previous run only when that run is not a
    /// mention and its annotations deep-equal these, with two nulls counting as equal. Otherwise a
    /// run is added with a cloned annotation node.
    /// </summary>
    internal static void AppendSegment(List<(string, JsonNode?)> runs, string text, JsonNode? annotations)
    {
        if (text.Length == 0) return;
        if (
            runs.Count > 0 &&
            runs[runs.Count - 1].Item1 != MentionToken &&
            JsonNode.DeepEquals(runs[runs.Count - 1].Item2, annotations)
        )
            runs[runs.Count - 1] = (runs[runs.Count - 1].Item1 + text, runs[runs.Count - 1].Item2);
        else
            runs.Add((text, annotations?.DeepClone()));
    }
}
