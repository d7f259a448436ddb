/*
 * Reads and writes clipboard data made of typed UTF-16 string records, one of which holds a
 * rich-text delta of ops with inline marks, line blocks and emoji embeds. Lines parses that delta
 * into per-line styled runs with embeds at character offsets, and DeltaJson(lines) turns lines
 * back into ops. ReplacedWebCustomData finds the one line matching an original paragraph, pulls
 * embed tokens out of the corrected text with ExtractingEmbeds, realigns the runs, then re-encodes
 * every line with WebCustomData. MappedCharacterOffset places embeds that cannot be found by
 * aligning word tokens between the old and new text.
 */
using System.Text;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Context;

// Slack's native rich-text model: a Quill delta of inline marks, lists and blocks, read from and
// written to Chromium's web custom clipboard data.
internal static class SlackDelta
{
    // The data holds a total byte count, an entry count, then (type, value) UTF-16 string records.
    internal const string WebCustomDataFormat = "Chromium Web Custom MIME Data Format";
    /// <summary>
    /// The two entry types written back by ReplacedWebCustomData and PatchedSpanWebCustomData,
    /// always plain text first and delta second.
    /// </summary>
    internal const string PlainTextEntry = "public.utf8-plain-text";
    internal const string DeltaEntry = "slack/texty";

    /// <summary>
    /// BraceMatchedObject begins its scan at this marker, so the binary header decoded as
    /// characters before it is ignored.
    /// </summary>
    private const string DeltaMarker = "{\"ops\":";

    internal static string? DeltaJson(byte[] blob)
    {
        // The clipboard data is UTF-16LE, so re-read it as text before scanning for the delta.
        if (blob.Length < 2) return null;
        // The header and lengths are decoded as characters too, and an odd trailing byte is
        // dropped by the halving.
        char[] chars = new char[blob.Length / 2];
        // Little-endian: the first byte of each pair is the low half and the second is shifted up
        // by eight bits.
        for (int i = 0; i < chars.Length; i++) chars[i] = (char)(blob[i * 2] | blob[i * 2 + 1] << 8);
        return BraceMatchedObject(new string(chars), DeltaMarker);
    }

    // The brace-balanced JSON object that starts at marker, or null when it never closes.
    internal static string? BraceMatchedObject(string value, string marker)
    {
        // Ordinal search, so only the first occurrence of the marker is used.
        int start = value.IndexOf(marker, StringComparison.Ordinal);
        if (start < 0) return null;
        int depth = 0;
        bool inString = false, escaped = false;
        // The scan starts on the marker's own opening brace, so depth reaches 1 at once and the
        // object ends when it returns to 0.
        for (int i = start; i < value.Length; i++)
        {
            char c = value[i];
            // Braces inside quoted values are skipped, and an escaped quote does not end the
            // string, so an insert of "}" or "\"}" leaves depth unchanged.
            if (inString)
            {
                if (escaped) escaped = false;
                else if (c == '\\') escaped = true;
                else if (c == '"') inString = false;
            }
            else if (c == '"') inString = true;
            else if (c == '{') depth++;
            else if (c == '}') { if (--depth == 0) return value[start..(i + 1)]; }
        }
        // Reached when the text ends before the object closes, such as a truncated copy.
        return null;
    }

    // Quill line formats; a header carries its level.
    internal enum BlockKind { Paragraph, Blockquote, CodeBlock, OrderedList, BulletList, Header }
    /// <summary>
    /// Value equality, so new Block(BlockKind.Paragraph) equals Block.Paragraph; Level is only set
    /// for headers and stays 0 otherwise.
    /// </summary>
    internal readonly record struct Block(BlockKind Kind, int Level = 0)
    {
        internal static Block Paragraph { get; } = new(BlockKind.Paragraph);
        internal bool IsList => Kind is BlockKind.OrderedList or BlockKind.BulletList;
    }

    // An emoji embed in a line: its character offset, the text it reads as, its ":name:" form
    // and the original op.
    internal sealed record Embed(int CharacterOffset, string VisibleText, string? NativeText, string OpJson)
    {
        // The emoji its name resolves to, when known.
        internal string? ReadGlyph { get; init; }
    }

    /// <summary>
    /// Embed offsets count positions within PlainText, and embeds are kept in delta order.
    /// </summary>
    internal sealed record Line(IReadOnlyList<Run> Runs, Block Block, IReadOnlyList<Embed> Embeds)
    {
        internal string PlainText => string.Concat(Runs.Select(run => run.Text));
        internal string VisibleText => InsertingEmbeds(Embeds, PlainText);
    }

    /// <summary>
    /// Start and End index the character array the token was cut from, with End exclusive.
    /// </summary>
    private readonly record struct AlignmentToken(string Text, int Start, int End);

    internal static Line[]? Lines(byte[] blob) => DeltaJson(blob) is { } json ? Lines(json) : null;

    internal static Line[]? Lines(string deltaJson)
    {
        JsonNode? root;
        try { root = JsonNode.Parse(deltaJson); }
        catch (JsonException) { return null; }
        // Unparsable JSON or a missing ops array gives null, while an empty ops array gives an
        // empty array of lines.
        if (root?["ops"] is not JsonArray ops) return null;

        var lines = new List<Line>();
        var runs = new List<Run>();
        var embeds = new List<Embed>();
        // Entries of ops that are not objects are skipped.
        foreach (var op in ops.OfType<JsonObject>())
        {
            // An op whose insert is not a string is an embed; an emoji is kept at the current
            // character offset, anything else is dropped.
            if (op["insert"] is not JsonValue { } insert || !insert.TryGetValue(out string? text))
            {
                // The offset is the summed length of the runs collected so far on this line, so
                // the embed sits after that text.
                if (EmojiEmbed(op, runs.Sum(run => run.Text.Length)) is { } embed) embeds.Add(embed);
                continue;
            }
            var attributes = op["attributes"] as JsonObject;
            var style = InlineStyleOf(attributes);
            // A line's block comes from the op holding the line feed that ends it: for
            // [{"insert":"a"},{"insert":"\n","attributes":{"list":"bullet"}}] the line "a" becomes
            // a bullet list line.
            var block = BlockOf(attributes);
            var pieces = text.ComponentsSeparatedByLineFeed();
            for (int i = 0; i < pieces.Length; i++)
            {
                // Every piece after the first follows a line feed, so it first closes the line
                // collected so far.
                if (i > 0)
                {
                    lines.Add(new Line([.. runs], block, [.. embeds]));
                    runs.Clear();
                    embeds.Clear();
                }
                // Empty "\n" pieces are the line breaks themselves, not runs.
                if (pieces[i].Length > 0) runs.Add(new Run(pieces[i], style));
            }
        }
        // Text after the last line feed has no block attributes of its own, so it becomes a
        // paragraph line.
        if (runs.Count > 0 || embeds.Count > 0) lines.Add(new Line(
            [.. runs], Block.Paragraph, [.. embeds]));
        return [.. lines];
    }

    /// <summary>
    /// A flag counts only when it is a JSON boolean true; both strike keys map to Strikethrough,
    /// and an empty link string means no link.
    /// </summary>
    private static InlineStyle InlineStyleOf(JsonObject? attributes) => new()
    {
        Bold = Flag(attributes, "bold"),
        Italic = Flag(attributes, "italic"),
        Code = Flag(attributes, "code"),
        Strikethrough = Flag(attributes, "strike") || Flag(attributes, "strikethrough"),
        Underline = Flag(attributes, "underline"),
        Link = Text(attributes, "link") is { Length: > 0 } link ? link : null,
    };

    /// <summary>
    /// Checked in this order, so a line marked both blockquote and list is a blockquote. The
    /// code-block key counts by presence alone, any list value other than "ordered" is a bullet
    /// list, and a header needs an integer level.
    /// </summary>
    private static Block BlockOf(JsonObject? attributes)
    {
        if (attributes is null) return Block.Paragraph;
        if (Flag(attributes, "blockquote")) return new Block(BlockKind.Blockquote);
        if (attributes.ContainsKey("code-block")) return new Block(BlockKind.CodeBlock);
        if (Text(attributes, "list") is { } list) return new Block(list == "ordered" ? BlockKind.OrderedList : BlockKind.BulletList);
        if (attributes["header"] is JsonValue { } h && h.TryGetValue(out int level)) return new Block(BlockKind.Header, level);
        return Block.Paragraph;
    }

    private static bool Flag(JsonObject? attributes, string key) =>
        attributes?[key] is JsonValue { } flag && flag.TryGetValue(out bool value) && value;

    private static string? Text(JsonObject? attributes, string key) =>
        attributes?[key] is JsonValue { } value && value.TryGetValue(out string? text) ? text : null;

    private static Embed? EmojiEmbed(JsonObject op, int characterOffset)
    {
        if (op["insert"] is not JsonObject content) return null;
        string? shortcode = null, natively = null;
        // A custom emoji carries its ":name:" text; a stock emoji carries its bare name.
        if (content["slackemoji"] is JsonObject { } custom
            && Text(custom, "text") is { } text && SwiftText.Count(text) > 2 && text.HasPrefix(":") && text.HasSuffix(":")) { shortcode = text[1..^1]; natively = text; }
        else if (content["emoji"] is JsonObject { } stock && Text(stock, "name") is { } name) { shortcode = name; natively = $":{name}:"; }
        // Ops with neither form, or a custom text not wrapped in colons, give no embed.
        if (string.IsNullOrEmpty(shortcode)) return null;
        // The emoji is looked up by its name read as words.
        string description = shortcode.Replace('_', ' ').Replace('-', ' ') + " emoji";
        // For the name thumbs_up the description is "thumbs up emoji"; when it has no visible text
        // the embed is dropped.
        string? visibleText = InlineEmojiRepair.VisibleText(description);
        if (visibleText is null) return null;
        return new Embed(characterOffset, visibleText, natively, op.ToJsonString())
            { ReadGlyph = InlineEmojiRepair.Emoji(description) };
    }

    // A native custom token replaces its mapped visible name in native copies only.
    private static string InsertingEmbeds(
        IReadOnlyList<Embed> embeds,
        string text,
        bool nativeCustomNames = false)
    {
        // Offsets index text.Characters() here, and each is clamped between the current position
        // and the text's end so output order follows embed order.
        if (embeds.Count == 0) return text;
        string[] characters = text.Characters();
        var output = new StringBuilder();
        int position = 0;
        foreach (Embed embed in embeds)
        {
            // For "hi there" with an embed at 2 reading as a glyph, the output is "hi", the glyph,
            // then " there"; an offset past the end appends at the end.
            int target = Math.Max(position, Math.Min(embed.CharacterOffset, characters.Length));
            output.Append(string.Concat(characters[position..target]));
            // Only in native copies does a visible ":name:" give way to NativeText, falling back
            // to the visible text when none is stored.
            output.Append(nativeCustomNames && embed.VisibleText.HasPrefix(":")
                && embed.VisibleText.HasSuffix(":")
                ? embed.NativeText ?? embed.VisibleText : embed.VisibleText);
            position = target;
        }
        output.Append(string.Concat(characters[position..]));
        return output.ToString();
    }

    // A quote block has no distinct clipboard type — it is a paragraph whose attributes
    // mark it — so "does this paste as a quote" is read off the delta itself.
    internal static bool FirstLineIsBlockquote(byte[] blob) => Lines(blob) is [{ Block.Kind: BlockKind.Blockquote }, ..];

    internal static string DeltaJson(IReadOnlyList<Line> lines)
    {
        // Each line yields its text ops with embed ops between them, then one "\n" op carrying its
        // block attributes, so the last line also ends in a line break.
        var ops = new JsonArray();
        foreach (Line line in lines)
        {
            // Split runs into characters so embeds land at their offsets; neighbouring
            // characters of one style merge back into a single op.
            (string Character, InlineStyle Style)[] styled = [.. line.Runs.SelectMany(
                run => run.Text.Characters().Select(character => (character, run.Style)))];
            // Shared with AppendText, which advances it so no character is emitted twice.
            int cursor = 0;
            // Runs "ab" bold and "c" plain with an embed at 1 give ops "a" bold, the embed, "b"
            // bold, "c" plain.
            void AppendText(int end)
            {
                for (int position = cursor; position < end;)
                {
                    InlineStyle style = styled[position].Style;
                    var text = new StringBuilder();
                    while (position < end && styled[position].Style == style)
                        text.Append(styled[position++].Character);
                    ops.Add(Op(text.ToString(), style));
                }
                cursor = end;
            }
            foreach (Embed embed in line.Embeds)
            {
                // Clamped so a decreasing or out-of-range offset cannot move the cursor backwards
                // or past the text.
                AppendText(Math.Max(cursor, Math.Min(embed.CharacterOffset, styled.Length)));
                JsonNode? restored = null;
                // The embed's stored op is written back unchanged when it parses, otherwise its
                // visible text is written as a plain insert.
                try { restored = JsonNode.Parse(embed.OpJson); } catch (JsonException) { }
                ops.Add(restored ?? Op(embed.VisibleText, new InlineStyle()));
            }
            AppendText(styled.Length);
            var newline = new JsonObject { ["insert"] = "\n" };
            // A paragraph has no case in BlockAttributes, so its line break is written with no
            // attributes.
            if (BlockAttributes(line.Block) is { } attributes) newline["attributes"] = attributes;
            ops.Add(newline);
        }
        return new JsonObject { ["ops"] = ops }.ToJsonString();
    }

    private static JsonObject Op(string text, InlineStyle style)
    {
        var op = new JsonObject { ["insert"] = text };
        if (InlineAttributes(style) is { } attributes) op["attributes"] = attributes;
        return op;
    }

    /// <summary>
    /// Strikethrough is always written as "strike", so a line read with "strikethrough" comes back
    /// under the other key. Null means no attributes object is attached.
    /// </summary>
    private static JsonObject? InlineAttributes(InlineStyle style)
    {
        var attributes = new JsonObject();
        if (style.Bold) attributes["bold"] = true;
        if (style.Code) attributes["code"] = true;
        if (style.Italic) attributes["italic"] = true;
        if (style.Link is { } link) attributes["link"] = link;
        if (style.Strikethrough) attributes["strike"] = true;
        if (style.Underline) attributes["underline"] = true;
        return attributes.Count == 0 ? null : attributes;
    }

    /// <summary>
    /// A paragraph yields null so its line break carries no attributes; a header writes its level
    /// as an integer.
    /// </summary>
    private static JsonObject? BlockAttributes(Block block) => block.Kind switch
    {
        BlockKind.Blockquote => new JsonObject { ["blockquote"] = true },
        BlockKind.CodeBlock => new JsonObject { ["code-block"] = true },
        BlockKind.OrderedList => new JsonObject { ["list"] = "ordered" },
        BlockKind.BulletList => new JsonObject { ["list"] = "bullet" },
        BlockKind.Header => new JsonObject { ["header"] = block.Level },
        _ => null,
    };

    /// <summary>
    /// Layout: a uint32 byte count of everything after it, a uint32 entry count, then each type and
    /// value as a uint32 character count, UTF-16 characters and padding to four bytes.
    /// </summary>
    internal static byte[] WebCustomData(IReadOnlyList<(string Type, string Value)> entries)
    {
        var data = new List<byte>();
        AppendCount(data, (uint)entries.Count);
        foreach (var (type, value) in entries)
        {
            AppendString16(data, type);
            AppendString16(data, value);
        }
        // The byte count is known only once the payload is built, so it is written to a second
        // list ahead of the payload.
        var blob = new List<byte>(data.Count + sizeof(uint));
        AppendCount(blob, (uint)data.Count);
        blob.AddRange(data);
        return [.. blob];
    }

    // Returns null where the format does not parse cleanly.
    internal static (string Type, string Value)[]? Entries(byte[] blob)
    {
        // Eight bytes are needed for the byte count and the entry count.
        if (blob.Length < 8) return null;
        uint total = BitConverter.ToUInt32(blob, 0);
        // The byte count must cover at least the entry count and fit within the bytes after it.
        if (total < 4 || total > blob.Length - 4) return null;
        uint count = BitConverter.ToUInt32(blob, 4);
        int cursor = 8;
        var entries = new List<(string Type, string Value)>();
        // Every string is bounds-checked against the whole blob; one short record makes the whole
        // result null, and bytes after the last record are ignored.
        for (uint i = 0; i < count; i++)
        {
            string? type = ReadString16(blob, ref cursor);
            if (type is null) return null;
            string? value = ReadString16(blob, ref cursor);
            if (value is null) return null;
            entries.Add((type, value));
        }
        return [.. entries];
    }

    private static string? ReadString16(byte[] blob, ref int cursor)
    {
        // The character count itself needs four bytes.
        if (cursor + 4 > blob.Length) return null;
        uint chars = BitConverter.ToUInt32(blob, cursor);
        cursor += 4;
        // Widened to long so a huge count cannot wrap when doubled.
        long bytes = chars * 2L;
        if (bytes > blob.Length - cursor) return null;
        var value = new char[chars];
        for (uint i = 0; i < chars; i++) value[i] = (char)(blob[cursor + i * 2] | blob[cursor + i * 2 + 1] << 8);
        // Skips the padding: three characters are six bytes, so the cursor moves 6 + 2 = 8.
        cursor += (int)bytes + (4 - (int)(bytes % 4)) % 4;
        return new string(value);
    }

    /// <summary>
    /// BitConverter uses the machine's byte order, which on Windows is little-endian, matching the
    /// character decoding above.
    /// </summary>
    private static void AppendCount(List<byte> data, uint value) => data.AddRange(BitConverter.GetBytes(value));

    private static void AppendString16(List<byte> data, string value)
    {
        AppendCount(data, (uint)value.Length);
        foreach (char character in value) data.AddRange(BitConverter.GetBytes(character));
        // Pads to four bytes: "abc" takes six bytes and gets two zero bytes, while "ab" gets none.
        data.AddRange(new byte[(4 - value.Length * 2 % 4) % 4]);
    }

    // Rewrites the one line of the copied delta that matches the original paragraph with the
    // final text, keeping its marks, block and embeds. Returns null when the data is unreadable
    // or the matching line is ambiguous.
    internal static byte[]? ReplacedWebCustomData(
        byte[] blob,
        string originalParagraph,
        string finalText,
        IReadOnlyList<string>? originalImageTexts = null)
    {
        if (Lines(blob) is not { } parsed) return null;
        Line[] lines = [.. parsed];
        string target = originalParagraph.TrimmingWhitespacesAndNewlines();
        if (target.Length == 0) return null;
        // The first line whose trimmed visible or plain text equals the target wins; list lines
        // also match the target after StrippingListMarker.
        int index = Array.FindIndex(lines, line =>
        {
            string visible = line.VisibleText.TrimmingWhitespacesAndNewlines();
            string plain = line.PlainText.TrimmingWhitespacesAndNewlines();
            return visible == target || plain == target
                || line.Block.IsList && (visible == target.StrippingListMarker() || plain == target.StrippingListMarker());
        });
        // A removed emoji changes the full paragraph, but its text and block identify the line.
        if (index < 0)
        {
            string withoutEmoji = target.RemovingInlineImages()
                .ReplacingOccurrences(InlineEmojiRepair.SelectionPlaceholder, "").TrimmingWhitespacesAndNewlines();
            // If removing images and the selection placeholder changes nothing, the first search
            // already covered this text, so no line matches.
            if (withoutEmoji == target) return null;
            int[] lineMatches = [.. Enumerable.Range(0, lines.Length).Where(candidate =>
            {
                string plain = lines[candidate].PlainText.TrimmingWhitespacesAndNewlines();
                string expected = lines[candidate].Block.IsList ? withoutEmoji.StrippingListMarker() : withoutEmoji;
                return plain.RemovingInlineImages().TrimmingWhitespacesAndNewlines() == expected;
            })];
            // Zero or several lines with this text leave the target line unknown.
            if (lineMatches.Length != 1) return null;
            index = lineMatches[0];
        }

        Block block = lines[index].Block;
        // List lines store their text without the marker, so the marker is stripped from the new
        // text too.
        string correctedText = block.IsList ? finalText.StrippingListMarker() : finalText;
        IReadOnlyList<Embed> sourceEmbeds = lines[index].Embeds;
        // The images' own texts, when given, replace the embeds' visible texts one for one.
        if (originalImageTexts is { Count: > 0 })
        {
            // The texts are paired with embeds by position, so the counts must agree.
            if (originalImageTexts.Count != sourceEmbeds.Count) return null;
            var visibleEmbeds = new List<Embed>();
            visibleEmbeds.AddRange(sourceEmbeds.Select((embed, position) =>
                embed with { VisibleText = originalImageTexts[position] }));
            sourceEmbeds = [.. visibleEmbeds];
        }
        // ExtractingEmbeds yields the corrected text without embed tokens plus re-placed embeds,
        // and the runs are realigned to that text so marks carry over.
        if (ExtractingEmbeds(correctedText, lines[index].PlainText, sourceEmbeds,
            ReadsImagesAsObjects(originalParagraph)) is { } extracted)
        {
            (string textWithoutEmbeds, Embed[] remappedEmbeds) = extracted;
            lines[index] = lines[index] with
            {
                Runs = RichRunText.Align(lines[index].Runs, textWithoutEmbeds),
                Embeds = remappedEmbeds,
            };
        }
        else return null;

        string? deltaJson = DeltaJson(lines);
        if (deltaJson is null) return null;
        // The plain-text entry is every line with embeds re-inserted, using native names for
        // custom emoji, joined by line feeds.
        string copiedText = string.Join(
            "\n",
            lines.Select(line => InsertingEmbeds(line.Embeds, line.PlainText, nativeCustomNames: true)));
        // Only these two entries are written, whatever other entries the source data held.
        return WebCustomData([(PlainTextEntry, copiedText), (DeltaEntry, deltaJson)]);
    }

    // Returns null if the replacement is empty or the span's delta can't be read.
    internal static byte[]? PatchedSpanWebCustomData(byte[] blob, string replacement)
    {
        // An empty replacement yields null and produces no ops.
        if (replacement.Length == 0) return null;
        if (Lines(blob) is not { } parsed) return null;
        // Runs from all lines are flattened, so line breaks, blocks and embeds are not carried
        // into the patch.
        Run[] units = [.. parsed.SelectMany(line => line.Runs)];
        // No readable runs means no marks to preserve — the replacement pastes plainly.
        Run[] existing = units.Length == 0
            ? [new Run(replacement, new InlineStyle())]
            : RichRunText.Align(units, replacement);
        // No trailing "\n" op is added, so the delta holds only the span's inline text.
        var ops = new JsonArray();
        foreach (Run unit in existing)
            if (unit.Text.Length > 0) ops.Add(Op(unit.Text, unit.Style));
        // Reached when every aligned run came back empty.
        if (ops.Count == 0) return null;
        return WebCustomData([(PlainTextEntry, replacement), (DeltaEntry, new JsonObject { ["ops"] = ops }.ToJsonString())]);
    }

    // The delta's string inserts joined; empty when the delta is missing or unreadable.
    internal static string CopiedText(string? deltaJson)
    {
        // Null, unparsable JSON or no ops array all give an empty string.
        if (deltaJson is null) return "";
        try
        {
            // Embed ops have object inserts and are skipped; "\n" inserts are kept, so breaks
            // appear in the result.
            if (JsonNode.Parse(deltaJson)?["ops"] is not JsonArray ops) return "";
            var text = new StringBuilder();
            foreach (JsonNode? op in ops)
                if (op?["insert"] is JsonValue { } value && value.TryGetValue(out string? insert)) text.Append(insert);
            return text.ToString();
        }
        catch (JsonException) { return ""; }
    }

    // How many more trailing line breaks the copied delta has than the replacement;
    // zero when the copy holds nothing but breaks.
    internal static int TrailingBreaksBeyond(byte[] blob, string replacement)
    {
        // Counts only line feeds at the end.
        int TrailingBreaks(string text) => text.Length - text.TrimEnd('\n').Length;
        string copied = CopiedText(DeltaJson(blob));
        // Also covers an empty copy, so missing or unreadable data gives zero.
        if (copied.All(character => character == '\n')) return 0;
        // The replacement's CRLF pairs count as single breaks: a copy "hello\n\n" against
        // "hello\r\n" gives 2 − 1 = 1.
        return Math.Max(0,
            TrailingBreaks(copied) - TrailingBreaks(replacement.Replace("\r\n", "\n", StringComparison.Ordinal)));
    }

    private static (string VisibleText, Embed[] Embeds)? ExtractingEmbeds(
        string corrected,
        string originalText,
        IReadOnlyList<Embed> source,
        bool readsImagesAsObjects = false)
    {
        // Each embed is looked for in the corrected text by its visible, read-glyph, placeholder
        // and native forms; only positions after the previous match are candidates.
        if (source.Count == 0) return (corrected, []);
        // The list shrinks as matched tokens are removed, so later offsets index the text without
        // earlier embeds.
        var contentCharacters = corrected.Characters().ToList();
        int previousEnd = 0;
        // Indexed by delta order; entries stay null for embeds that are dropped.
        var emojiByDelta = new Embed[source.Count];
        var renderedFallbacks = new List<int>();
        for (int i = 0; i < source.Count; i++)
        {
            Embed embed = source[i];
            // Padded forms come first, so when two forms start at the same spot the longer padded
            // match is removed.
            string[] displayed =
            [
                embed.VisibleText + InlineEmojiRepair.Padding,
                embed.VisibleText + InlineEmojiRepair.JoinerPadding,
                embed.VisibleText,
            ];
            string[] readGlyph = embed.ReadGlyph is { } glyph
                ? [glyph + InlineEmojiRepair.Padding,
                   glyph + InlineEmojiRepair.JoinerPadding, glyph]
                : [];
            // Placeholder tokens are tried when the emoji has no read glyph or one longer than the
            // unresolved placeholder; otherwise only the selection placeholder, and only when the
            // paragraph reads images as objects.
            string[] renderedTokens = embed.ReadGlyph is null
                || embed.ReadGlyph.Length > InlineEmojiRepair.UnresolvedImagePlaceholder.Length
                ? [InlineEmojiRepair.UnresolvedImagePlaceholder + InlineEmojiRepair.JoinerPadding,
                   InlineEmojiRepair.UnresolvedImagePlaceholder,
                   InlineEmojiRepair.SelectionPlaceholder]
                : readsImagesAsObjects ? [InlineEmojiRepair.SelectionPlaceholder] : [];
            string?[] candidates = [.. displayed, .. readGlyph, .. renderedTokens, embed.NativeText];
            var tokens = new List<string>();
            foreach (string? token in candidates)
                if (token is { Length: > 0 } && !tokens.Contains(token, StringComparer.Ordinal)) tokens.Add(token);
            // With no usable token the embed is neither matched nor placed by fallback, so it is
            // dropped.
            if (tokens.Count == 0) continue;
            (int Position, int Length)? match = null;
            foreach (string token in tokens)
            {
                string[] characters = token.Characters();
                // Each token's first occurrence at or after the previous match is taken; across
                // tokens the earliest start wins, and a tie keeps the earlier-listed token.
                for (int start = previousEnd; start + characters.Length <= contentCharacters.Count; start++)
                    if (contentCharacters.Skip(start).Take(characters.Length)
                        .SequenceEqual(characters, StringComparer.Ordinal))
                    {
                        if (match is { } previousMatch && start >= previousMatch.Position) break;
                        match = (start, characters.Length);
                        break;
                    }
            }
            if (match is { } found)
            {
                // For "Great job 🎉 team" where only the bare glyph matches, it is found at 10 and
                // removed, leaving "Great job  team" with the embed at offset 10.
                contentCharacters.RemoveRange(found.Position, found.Length);
                emojiByDelta[i] = embed with { CharacterOffset = found.Position };
                // Characters were removed at this position, so the next search resumes exactly
                // there.
                previousEnd = found.Position;
            }
            // An unmatched custom emoji is placed by mapping its stored offset; others are dropped.
            else if (embed.VisibleText.HasPrefix(":") && embed.VisibleText.HasSuffix(":"))
                renderedFallbacks.Add(i);
        }
        // Fallback offsets are mapped only after all matches are removed, so they target the final
        // text.
        string contentWithoutEmbeds = string.Concat(contentCharacters);
        foreach (int position in renderedFallbacks)
            emojiByDelta[position] = source[position] with
            {
                CharacterOffset = MappedCharacterOffset(source[position].CharacterOffset, originalText, contentWithoutEmbeds),
            };
        // Delta emitters reject decreasing offsets.
        var embeds = new List<Embed>();
        int cursor = 0;
        foreach (Embed embed in emojiByDelta.OfType<Embed>())
        {
            // Offsets are forced non-decreasing and within the text, and null entries are skipped.
            int offset = Math.Max(cursor, Math.Min(embed.CharacterOffset, contentCharacters.Count));
            cursor = offset;
            embeds.Add(embed with { CharacterOffset = offset });
        }
        return (contentWithoutEmbeds, [.. embeds]);
    }

    internal static bool ReadsImagesAsObjects(string paragraph)
    {
        // Scans each occurrence of the selection placeholder's first character.
        char selection = InlineEmojiRepair.SelectionPlaceholder[0];
        int start = paragraph.IndexOf(selection);
        while (start >= 0)
        {
            // An occurrence that does not begin the unresolved-image placeholder counts as a
            // selection placeholder, so it returns true.
            if (!paragraph.AsSpan(start).StartsWith(
                    InlineEmojiRepair.UnresolvedImagePlaceholder.AsSpan(), StringComparison.Ordinal))
                return true;
            start = paragraph.IndexOf(selection, start + 1);
        }
        return false;
    }

    // Maps a character offset in original onto corrected by aligning word and punctuation
    // tokens and interpolating between the nearest matched ones.
    internal static int MappedCharacterOffset(int offset, string original, string corrected)
    {
        string[] originalCharacters = original.Characters();
        string[] correctedCharacters = corrected.Characters();
        int clamped = Math.Max(0, Math.Min(offset, originalCharacters.Length));
        // Identical text keeps the offset, clamped to the text's length.
        if (original == corrected) return Math.Min(clamped, correctedCharacters.Length);

        AlignmentToken[] originalTokens = AlignmentTokens(originalCharacters);
        AlignmentToken[] correctedTokens = AlignmentTokens(correctedCharacters);
        // With no tokens on either side, the offset scales by length: 3 of 8 characters onto 20
        // gives 7.5, which rounds away from zero to 8.
        if (originalTokens.Length == 0 || correctedTokens.Length == 0)
        {
            if (originalCharacters.Length == 0) return 0;
            return Math.Min(correctedCharacters.Length, (int)Math.Round(
                (double)clamped / originalCharacters.Length * correctedCharacters.Length,
                MidpointRounding.AwayFromZero));
        }
        (int[] insertedPositions, int[] removedPositions) = SwiftText.CharacterDifference(
            [.. originalTokens.Select(token => token.Text)],
            [.. correctedTokens.Select(token => token.Text)]);
        // Indexes of corrected tokens that are new and of original tokens that are gone; all
        // others are treated as unchanged.
        var inserted = new HashSet<int>(insertedPositions);
        var removed = new HashSet<int>(removedPositions);

        var originalToCorrected = new Dictionary<int, int>();
        // Unchanged tokens pair up in order.
        int sourceIndex = 0;
        // Pairs the i-th unchanged corrected token with the i-th unchanged original token.
        for (int correctedIndex = 0; correctedIndex < correctedTokens.Length; correctedIndex++)
        {
            if (inserted.Contains(correctedIndex)) continue;
            while (sourceIndex < originalTokens.Length && removed.Contains(sourceIndex)) sourceIndex++;
            if (sourceIndex < originalTokens.Length)
            {
                originalToCorrected[sourceIndex] = correctedIndex;
                sourceIndex++;
            }
        }
        // The offset's token is the first one not ending at or before the offset.
        int originalIndex = originalTokens.TakeWhile(token => token.End <= clamped).Count();
        // The nearest paired tokens before and after the offset anchor the interpolation.
        int? previousAnchor = null;
        for (int original_i = originalIndex - 1; original_i >= 0; original_i--)
            if (originalToCorrected.ContainsKey(original_i)) { previousAnchor = original_i; break; }
        int? nextAnchor = null;
        for (int original_j = originalIndex; original_j < originalTokens.Length; original_j++)
            if (originalToCorrected.ContainsKey(original_j)) { nextAnchor = original_j; break; }

        // Lifted nullable arithmetic: with no earlier anchor the sum is null and the range starts
        // at token 0.
        int previousOriginal = previousAnchor + 1 ?? 0;
        int nextOriginal = nextAnchor ?? originalTokens.Length;
        int previousCorrected, nextCorrected;
        if (previousAnchor is { } first) previousCorrected = originalToCorrected[first] + 1;
        else previousCorrected = 0;
        if (nextAnchor is { } second) nextCorrected = originalToCorrected[second];
        else nextCorrected = correctedTokens.Length;

        // Interpolates within the unpaired span. For "the cat sat" to "the dog sat" at offset 4,
        // if the difference reports "cat" removed and "dog" inserted, the anchors are "the" and
        // "sat", both gaps are 1, and the result is 4, the start of "dog".
        int originalGap = Math.Max(0, nextOriginal - previousOriginal);
        int correctedGap = Math.Max(0, nextCorrected - previousCorrected);
        int relative = Math.Max(0, Math.Min(originalIndex - previousOriginal, originalGap));
        int mappedTokenIndex = originalGap == 0 ? 0 : (int)Math.Round(
            (double)relative / originalGap * correctedGap, MidpointRounding.AwayFromZero);
        int mappedToken = Math.Max(0, Math.Min(previousCorrected + mappedTokenIndex, correctedTokens.Length));
        // Past the last corrected token the offset becomes the end of the corrected text.
        if (mappedToken != correctedTokens.Length) return correctedTokens[mappedToken].Start;
        return correctedCharacters.Length;
    }

    // Words (with inner apostrophes) and single other characters; whitespace is skipped.
    private static AlignmentToken[] AlignmentTokens(string[] characters)
    {
        var tokens = new List<AlignmentToken>();
        int index = 0;
        while (index < characters.Length)
        {
            // Whitespace separates tokens but never becomes one.
            if (SwiftText.IsWhitespace(characters[index]))
            {
                index++;
                continue;
            }
            int start = index;
            if (IsWordCharacter(characters[index]))
            {
                index++;
                while (index < characters.Length)
                {
                    // An apostrophe stays in a word only when a word character follows it, so
                    // "don't" is one token while the apostrophe in "dogs'" stands alone.
                    if (IsWordCharacter(characters[index])) { index++; continue; }
                    if (IsApostrophe(characters[index]) && index + 1 < characters.Length
                        && IsWordCharacter(characters[index + 1])) { index++; continue; }
                    break;
                }
            }
            else index++;
            // "don't stop!" gives don't (0,5), stop (6,10) and ! (10,11).
            tokens.Add(new AlignmentToken(string.Concat(characters[start..index]), start, index));
        }
        return [.. tokens];
    }

    /// <summary>
    /// A character counts when any of its scalars is a letter or digit, so a letter with a
    /// combining mark qualifies; the underscore does not.
    /// </summary>
    private static bool IsWordCharacter(string character) =>
        character.EnumerateRunes().Any(scalar => Rune.IsLetterOrDigit(scalar));

    // A straight or typographic apostrophe.
    private static bool IsApostrophe(string character) => character is "'" or "’";
}
