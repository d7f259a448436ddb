/*
 * Reads a Google Docs clipboard slice and rebuilds it so rewritten text can be pasted with styles
 * borrowed from the copied runs. The slice is a length-prefixed binary list of UTF-16 key/value
 * strings, and one entry holds JSON. ReadWrapped and ReadString parse and check the bytes,
 * ParseObject rejects duplicate JSON keys, and SafeResolved with SafeSlices admit only slices
 * whose non-text styling is empty or neutral. Prepare decides whether the payload needs the slice
 * and calls Restyled, which matches copied runs to slice styles through MatchesStyle and
 * re-encodes the entries. Parse failures in SourceText and Prepare are caught and become null.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuareLia.Windows.Context;

internal static class GoogleDocsNativeClipboard
{
   /// <summary>
   /// Classifies how the slice text lines up with the copied HTML text, as computed by Boundary.
   /// </summary>
   internal enum SelectionBoundary
   {
      /// <summary>
      /// Returned when there is no slice text, when the HTML has no text, or when the slice text or
      /// the plain text is not the HTML text with at most one trailing break.
      /// </summary>
      Unknown,
      ExactParagraph,
      /// <summary>
      /// The slice text is the HTML text plus a trailing \n or \r\n, so the selection included the
      /// closing break.
      /// </summary>
      SelectedTerminalBreak
   }

   /// <summary>
   /// Key of the single entry whose value is the JSON slice; Restyled replaces only this entry's
   /// value.
   /// </summary>
   internal const string Mime = "application/x-vnd.google-docs-document-slice-clip+wrapped";
   /// <summary>
   /// Upper bound on the whole wrapped buffer, checked before any header field is read.
   /// </summary>
   const int MaximumBytes = 2 * 1024 * 1024;
   /// <summary>
   /// Little-endian UTF-16 with no byte order mark that throws on malformed bytes; the resulting
   /// ArgumentException is caught by SourceText and Prepare.
   /// </summary>
   static readonly UnicodeEncoding StrictUnicode = new(false, false, true);

   /// <summary>
   /// The exact key set the resolved object must have: SafeResolved checks both the count and
   /// membership, and keys are already unique, so no key may be missing or extra.
   /// </summary>
   static readonly HashSet<string> ResolvedKeys = new(StringComparer.Ordinal)
   {
      "dsl_spacers", "dsl_styleslices", "dsl_metastyleslices",
      "dsl_suggestedinsertions", "dsl_suggesteddeletions",
      "dsl_entitypositionmap", "dsl_entitymap", "dsl_entitytypemap",
      "dsl_drawingrevisionaccesstokenmap",
      "dsl_relateddocslices", "dsl_nestedmodelmap"
   };

   /// <summary>
   /// Style slice types that SafeSlices allows to carry stsl_leading and stsl_trailing parts.
   /// </summary>
   static readonly HashSet<string> HeaderTypes = new(StringComparer.Ordinal)
   {
      "column_sector", "document", "esignature_signers",
      "language", "list", "paragraph"
   };

   static readonly HashSet<string> StyleTypes = new(StringComparer.Ordinal)
   {
      "autogen", "bookmark_range", "cell", "code_snippet",
      "collapsed_heading", "column_sector", "comment", "doco_anchor",
      "document", "equation", "equation_function", "esignature_signers",
      "field", "footnote", "headings", "horizontal_rule",
      "ignore_spellcheck", "import_warnings", "language", "link",
      "list", "markup", "named_range", "paragraph", "row",
      "suppress_feature", "tbl", "text"
   };

   /// <summary>
   /// Metadata slice types; these may never carry leading or trailing parts.
   /// </summary>
   static readonly HashSet<string> MetaTypes = new(StringComparer.Ordinal)
   {
      "agent_content", "ai_suggestion", "autocorrect",
      "collapsed_content", "composing_decoration", "composing_region",
      "draft_comment", "ignore_word", "on_canvas_nudges",
      "preview_diff", "revision_diff", "spellcheck",
      "voice_corrections", "voice_dotted_span"
   };

   /// <summary>
   /// The default value means no slice is needed: Required is false and Data is null.
   /// </summary>
   internal readonly record struct Prepared(bool Required, byte[] Data);

   /// <summary>
   /// For example, slice text "Hi\n" against HTML text "Hi" gives SelectedTerminalBreak, while
   /// "Hi\n\n" gives Unknown.
   /// </summary>
   internal static SelectionBoundary Boundary(
      string? native, string plain, string html)
   {
      if (native is null) return SelectionBoundary.Unknown;
      var copiedHtml = string.Concat(
         RichRunHtml.ParseRuns(html, true).Select(run => run.Text));
      if (copiedHtml.Length == 0 ||
         !LiteralCopyMatches(native, copiedHtml) ||
         !LiteralCopyMatches(plain, copiedHtml)) return SelectionBoundary.Unknown;
      return native == copiedHtml
         ? SelectionBoundary.ExactParagraph
         : SelectionBoundary.SelectedTerminalBreak;
   }

   /// <summary>
   /// True when the first copied character has a property the target run lacks, such as a bold
   /// first character and a plain target; a target that only adds properties does not count.
   /// </summary>
   static bool NeedsReset(InlineStyle first, InlineStyle target) =>
      (first.Bold && !target.Bold) || (first.Italic && !target.Italic) ||
      (first.Underline && !target.Underline) ||
      (first.Strikethrough && !target.Strikethrough) ||
      (first.Code && !target.Code) || (first.Superscript && !target.Superscript) ||
      (first.Spoiler && !target.Spoiler) ||
      (first.Link is not null && target.Link is null);

   /// <summary>
   /// Accepts copied only as native itself or native with one trailing \n or \r\n, so "ab\n\n"
   /// against "ab" fails.
   /// </summary>
   internal static bool LiteralCopyMatches(string copied, string native) =>
      copied == native || copied == native + "\n" ||
      copied == native + "\r\n";

   /// <summary>
   /// Returns the slice's dsl_spacers string, or null when the bytes are missing, fail ReadWrapped
   /// or lack a resolved object; bad JSON, bad UTF-16 and overflowing lengths are caught here.
   /// </summary>
   internal static string? SourceText(byte[]? source)
   {
      try
      {
         return source is null || ReadWrapped(source) is not { } wrapped ? null :
            Data(wrapped)?["resolved"] is JsonObject resolved ?
               Text(resolved["dsl_spacers"]) : null;
      }
      catch (Exception e) when (e is JsonException or InvalidOperationException
         or ArgumentException or OverflowException) { return null; }
   }

   /// <summary>
   /// Compares expected with the HTML run text, forgiving only a no-break space in expected that
   /// appears as a plain space exactly where two adjacent runs change style. Copied and native must
   /// each be the run text with at most one trailing break, and the lengths must match.
   /// </summary>
   internal static bool RichMirrorMatches(
      string expected, string copied, string native, string? copiedHtml,
      Func<string, string, bool>? transportMatches = null)
   {
      if (native is null || copiedHtml is null) return false;
      var runs = RichRunHtml.ParseRuns(copiedHtml, true);
      var actual = string.Concat(runs.Select(run => run.Text));
      if (!LiteralCopyMatches(copied, actual) ||
         !LiteralCopyMatches(native, actual) || expected.Length != actual.Length) return false;
      // Offsets where a run starts in a style different from the run before; runs "a" and "b" in
      // different styles give {1}.
      var runBoundaries = new HashSet<int>();
      var offset = 0;
      for (var i = 0; i < runs.Length; i++)
      {
         if (i > 0 && runs[i - 1].Style != runs[i].Style) runBoundaries.Add(offset);
         offset += runs[i].Text.Length;
      }
      var mirrored = expected.ToCharArray();
      for (var i = 0; i < expected.Length; i++)
         if (expected[i] != actual[i] && expected[i] == '\u00A0' &&
            actual[i] == ' ' && runBoundaries.Contains(i)) mirrored[i] = ' ';
      var model = new string(mirrored);
      // Without a transportMatches delegate, the comparison is exact ordinal equality.
      return transportMatches?.Invoke(actual, model) ?? actual == model;
   }

   /// <summary>
   /// Docs gives pasted HTML the style of the selection's first character wherever the HTML
   /// states none, so a rewrite with a run plainer than that character needs Docs' own slice,
   /// restyled run by run, to land as written. Required says whether it does; Data is that slice
   /// when it can be proven from the copy (every copied run read back in the slice's own styles,
   /// and every rewritten run styled as a copied run), null otherwise.
   /// </summary>
   internal static Prepared Prepare(
      byte[]? native, string copiedPlain, string copiedHtml, string? payloadHtml, string payloadPlain)
   {
      var copied = RichRunHtml.ParseRuns(copiedHtml, true);
      // With nothing copied there is no first character, so no slice is required.
      if (copied.Length == 0) return default;
      var first = copied[0].Style;
      Run[] payload = payloadHtml is null ? [new Run(payloadPlain, new InlineStyle())]
         : RichRunHtml.ParseRuns(payloadHtml, true);
      // When no payload run lacks a property of the first character, the inherited style changes
      // nothing and no slice is needed.
      if (!payload.Any(run => NeedsReset(first, run.Style))) return default;
      try
      {
         // Data is null when there are no native bytes or Restyled cannot prove the mapping;
         // Required stays true either way.
         return new Prepared(true, native is null ? null : Restyled(native, copiedPlain, copied, payload, payloadPlain));
      }
      catch (Exception e) when (e is JsonException or InvalidOperationException
         or ArgumentException or OverflowException) { return new Prepared(true, null); }
   }

   /// <summary>The copy's own slice carrying the rewrite, each run in the slice style of the copied run it matches.</summary>
   static byte[]? Restyled(
      byte[] native, string copiedPlain, Run[] copied, Run[] payload, string payloadPlain)
   {
      // Any failed guard gives null: the bytes and JSON must parse and pass the safety checks, the
      // copied run text must equal the slice text, the payload runs must spell a non-empty
      // payloadPlain, and the single text slice must pass ValidTextStyles.
      if (ReadWrapped(native) is not { } wrapped || SlackDelta.Entries(native) is not { } entries ||
         Data(wrapped) is not { } data || data["resolved"] is not JsonObject resolved ||
         !SafeResolved(data, resolved) || Text(resolved["dsl_spacers"]) is not { } text ||
         !LiteralCopyMatches(copiedPlain, text) ||
         string.Concat(copied.Select(run => run.Text)) != text ||
         string.Concat(payload.Select(run => run.Text)) != payloadPlain || payloadPlain.Length == 0 ||
         resolved["dsl_styleslices"] is not JsonArray slices ||
         slices.OfType<JsonObject>().FirstOrDefault(slice => Text(slice["stsl_type"]) == "text")
            is not { } textSlice ||
         textSlice["stsl_styles"] is not JsonArray styles || !ValidTextStyles(styles, text)) return null;
      // Every copied run must read back as the slice styles it, so the styles borrowed below
      // are known to mean what the HTML says.
      var known = new List<(InlineStyle Style, JsonObject Native)>();
      var offset = 0;
      foreach (var run in copied)
      {
         // Only the style in force at each run's first UTF-16 position is read back.
         if (StyleAt(styles, offset) is not { } style || !MatchesStyle(style, run.Style)) return null;
         known.Add((run.Style, style));
         offset += run.Text.Length;
      }
      var restyled = new JsonArray();
      JsonObject? previous = null;
      foreach (var run in payload)
      {
         // Empty runs are skipped without touching previous, so they do not split a style that
         // continues across them.
         if (run.Text.Length == 0) continue;
         // The first copied run with an equal InlineStyle supplies the native style; a payload
         // style absent from the copy aborts.
         if (known.FirstOrDefault(pair => pair.Style == run.Style).Native is not { } style) return null;
         // A style is stated where it starts; the positions after it inherit it.
         restyled.Add(ReferenceEquals(style, previous) ? null : style.DeepClone());
         // Example: a bold "ab" followed by a plain "c" gives [bold, null, plain].
         for (var i = 1; i < run.Text.Length; i++) restyled.Add(null);
         previous = style;
      }
      // The text, the style array and the serialised data string are replaced in place on the
      // parsed tree, and the wrapped object is then serialised again.
      resolved["dsl_spacers"] = payloadPlain;
      textSlice["stsl_styles"] = restyled;
      wrapped["data"] = data.ToJsonString();
      var slice = wrapped.ToJsonString();
      return SlackDelta.WebCustomData(
         entries.Select(entry => entry.Type == Mime ? (entry.Type, slice) : entry).ToArray());
   }

   /// <summary>
   /// The wrapped object stores data as a JSON string inside JSON, so it is parsed a second time; a
   /// non-string value yields null.
   /// </summary>
   static JsonObject? Data(JsonObject wrapped)
   {
      var text = Text(wrapped["data"]);
      return text is null ? null : ParseObject(text);
   }

   /// <summary>
   /// Null for missing nodes, non-values and non-string values, so callers can compare the result
   /// directly with a literal.
   /// </summary>
   static string? Text(JsonNode? node) =>
      node is JsonValue value && value.TryGetValue<string>(out var text) ?
         text : null;

   /// <summary>
   /// Layout: a uint32 byte size counting everything after itself, a uint32 entry count from 1 to
   /// 16, count key/value string pairs, then zero bytes to the end of the buffer. Example: size 100
   /// in a 112-byte buffer gives end 104, and bytes 104 to 111 must be zero.
   /// </summary>
   static JsonObject? ReadWrapped(byte[] bytes)
   {
      if (bytes.Length is < 8 or > MaximumBytes) return null;
      var size = BinaryPrimitives.ReadUInt32LittleEndian(bytes);
      var count = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(4));
      if (size > bytes.Length - 4 || count is 0 or > 16) return null;
      var end = checked((int)size + 4);
      if (bytes.AsSpan(end).ContainsAnyExcept((byte)0)) return null;
      var offset = 8;
      var entries = new List<(string Key, string Value)>();
      JsonObject? slice = null;
      for (ulong i = 0; i < count; i++)
      {
         if (ReadString(ref bytes, ref offset, end) is not { } key ||
            ReadString(ref bytes, ref offset, end) is not { } value) return null;
         entries.Add((key, value));
         if (key != Mime) continue;
         // A second slice entry, or one that is not a duplicate-free JSON object, rejects the
         // buffer.
         if (slice is not null || ParseObject(value) is not { } parsed) return null;
         slice = parsed;
      }
      // The pairs must end exactly at end, the slice must name dct kix, and
      // SlackDelta.WebCustomData must re-encode the pairs to the identical bytes.
      return offset == end && Text(slice?["dct"]) == "kix" &&
         bytes.AsSpan().SequenceEqual(SlackDelta.WebCustomData(entries)) ?
         slice : null;
   }

   /// <summary>
   /// JsonDocument is parsed first only to reject duplicate property names anywhere in the tree; a
   /// root that is not an object gives null, and invalid JSON throws JsonException.
   /// </summary>
   static JsonObject? ParseObject(string json)
   {
      using var document = JsonDocument.Parse(json);
      return HasUniqueKeys(document.RootElement) ? JsonNode.Parse(json) as JsonObject : null;
   }

   /// <summary>
   /// Requires a non-empty array no longer than the text, with a stated style at position 0 so
   /// StyleAt always finds one, and every entry null or an object. A style may not start on the low
   /// half of a surrogate pair: in "a😀" (length 3), a style at index 2 is rejected.
   /// </summary>
   static bool ValidTextStyles(JsonArray styles, string text)
   {
      if (styles.Count == 0 || styles.Count > text.Length || styles[0] is not JsonObject)
         return false;
      for (var i = 0; i < styles.Count; i++)
         if (styles[i] is not null && (styles[i] is not JsonObject ||
            (i > 0 && char.IsHighSurrogate(text[i - 1]) &&
            char.IsLowSurrogate(text[i])))) return false;
      return true;
   }

   /// <summary>
   /// Walks back from the position, clamped to the last entry, to the nearest stated style; with
   /// [A, null, B], index 1 gives A and index 7 gives B.
   /// </summary>
   static JsonObject? StyleAt(JsonArray styles, int index)
   {
      for (var i = Math.Min(index, styles.Count - 1); i >= 0; i--)
         if (styles[i] is JsonObject style) return style;
      return null;
   }

   /// <summary>
   /// Null when the key is missing or holds another type, so comparing it with a bool fails on
   /// absent keys.
   /// </summary>
   static bool? OptionalBool(JsonObject native, string key) =>
      native[key] is JsonValue value && value.TryGetValue<bool>(out var flag) ?
         flag : null;

   /// <summary>
   /// Also null for NaN and infinities.
   /// </summary>
   static double? OptionalFinite(JsonObject native, string key) =>
      native[key] is JsonValue value && value.TryGetValue<double>(out var number) &&
      double.IsFinite(number) ? number : null;

   /// <summary>
   /// Only plain runs match: code, superscript, spoiler and links always fail, and each listed _i
   /// flag must be present and false.
   /// </summary>
   static bool MatchesStyle(JsonObject native, InlineStyle style)
   {
      string[] highlights = ["ts_bd_i", "ts_fs_i", "ts_ff_i", "ts_it_i",
         "ts_sc_i", "ts_st_i", "ts_un_i", "ts_va_i", "ts_bgc2_i", "ts_fgc2_i"];
      if (style.Code || style.Superscript || style.Spoiler || style.Link is not null ||
         highlights.Any(key => OptionalBool(native, key) != false)) return false;
      bool weight;
      double size;
      if (OptionalBool(native, "ts_bl") is not { } bold ||
         OptionalFinite(native, "ts_wg") is not { } observedWeight ||
         observedWeight <= 0) return false;
      // Bold is ts_bl or a weight of 600 or more, so ts_bl false with ts_wg 700 reads as bold.
      weight = bold || observedWeight >= 600;
      // Small caps must be off, vertical alignment normal, and the first CSS family, stripped of
      // quotes, must equal ts_ff ignoring case, so "'Arial', sans-serif" matches Arial. The size
      // must be in points and equal ts_fs exactly: "11pt" matches 11, and "14px" never matches.
      if (weight != style.Bold || OptionalBool(native, "ts_it") != style.Italic ||
         OptionalBool(native, "ts_un") != style.Underline ||
         OptionalBool(native, "ts_st") != style.Strikethrough ||
         OptionalBool(native, "ts_sm") != false ||
         Text(native["ts_va"]) != "nor" ||
         style.FontFamily is not { } family ||
         Text(native["ts_ff"]) is not { } observedFamily ||
         !string.Equals(family.Split(',')[0].Trim(' ', '\t', '"', '\''), observedFamily,
            StringComparison.OrdinalIgnoreCase) ||
         style.FontSize?.Trim().ToLowerInvariant() is not { } cssSize ||
         !cssSize.EndsWith("pt", StringComparison.Ordinal) ||
         !double.TryParse(cssSize[..^2].Trim(), NumberStyles.Float,
            CultureInfo.InvariantCulture, out size) || !double.IsFinite(size) ||
         OptionalFinite(native, "ts_fs") != size) return false;
      return ColorMatches(native["ts_fgc2"], style.Color, false) &&
         ColorMatches(native["ts_bgc2"], style.Background, true);
   }

   /// <summary>
   /// Requires a color object with clr_type 0 and a CSS value. A missing or null hclr_color matches
   /// only a background stated as no highlight; otherwise both values must be hex and equal
   /// ignoring case, so #FF0000 matches #ff0000 but rgb(255,0,0) does not.
   /// </summary>
   static bool ColorMatches(JsonNode? node, string? css, bool background)
   {
      if (node is not JsonObject color ||
         color["clr_type"] is not JsonValue type ||
         !type.TryGetValue<double>(out var kind) || kind != 0 || css is null)
         return false;
      if (color["hclr_color"] is null)
         return background && RichRunHtml.IsNoHighlight(css);
      return Text(color["hclr_color"]) is { } observed && observed.StartsWith('#') &&
         css.StartsWith('#') &&
         string.Equals(observed, css, StringComparison.OrdinalIgnoreCase);
   }

   /// <summary>
   /// Data must hold exactly resolved and an empty autotext_content. The five map keys and
   /// dsl_relateddocslices must be empty objects, and each suggestion object may hold only an empty
   /// sgsl_sugg array.
   /// </summary>
   static bool SafeResolved(JsonObject data, JsonObject resolved)
   {
      if (data.Any(pair => pair.Key is not "resolved" and not "autotext_content") ||
         data["autotext_content"] is not JsonObject { Count: 0 } ||
         data.Count != 2 || resolved.Count != ResolvedKeys.Count ||
         resolved.Any(pair => !ResolvedKeys.Contains(pair.Key))) return false;
      foreach (var key in ResolvedKeys.Where(key =>
         key.EndsWith("map", StringComparison.Ordinal) ||
         key == "dsl_relateddocslices"))
         if (resolved[key] is not JsonObject { Count: 0 }) return false;
      foreach (var key in new[] { "dsl_suggestedinsertions", "dsl_suggesteddeletions" })
         if (resolved[key] is not JsonObject suggestions || suggestions.Count != 1 ||
            suggestions["sgsl_sugg"] is not JsonArray { Count: 0 }) return false;
      return SafeSlices(resolved["dsl_styleslices"], false) &&
         SafeSlices(resolved["dsl_metastyleslices"], true);
   }

   /// <summary>
   /// Each slice must be an object with a unique allowed type, a styles array and only the six
   /// known keys. The text slice's styles are left to ValidTextStyles.
   /// </summary>
   static bool SafeSlices(JsonNode? node, bool metadata)
   {
      if (node is not JsonArray slices) return false;
      var seen = new HashSet<string>(StringComparer.Ordinal);
      foreach (var value in slices)
      {
         if (value is not JsonObject slice ||
            Text(slice["stsl_type"]) is not { } type ||
            !(metadata ? MetaTypes : StyleTypes).Contains(type) ||
            !seen.Add(type) ||
            slice["stsl_styles"] is not JsonArray styles ||
            slice.Any(pair => pair.Key is not ("stsl_type" or "stsl_styles" or
               "stsl_leading" or "stsl_trailing" or "stsl_leadingType" or
               "stsl_trailingType"))) return false;
         if (type != "text")
         {
            // Any other slice may hold at most one style, and it must set nothing;
            // ignore_spellcheck may also give isc_smer either bool.
            if (styles.Count > 1) return false;
            foreach (var style in styles)
               if (!Neutral(style, type == "ignore_spellcheck" ? "isc_smer" : null))
                  return false;
         }
         // Leading and trailing parts are allowed only on header types outside metadata, as an
         // object whose Type key repeats the slice type.
         foreach (var side in new[] { "stsl_leading", "stsl_trailing" })
            if ((slice.ContainsKey(side) || slice.ContainsKey(side + "Type")) &&
               (metadata || !HeaderTypes.Contains(type) ||
                slice[side] is not JsonObject || Text(slice[side + "Type"]) != type))
               return false;
      }
      return true;
   }

   /// <summary>
   /// A node sets nothing when it is null, an empty array, false, an empty string, zero, or an
   /// object whose members are each neutral, an op of set, or allowedTrue holding a bool.
   /// allowedTrue applies only at the top level, because the recursion drops it.
   /// </summary>
   static bool Neutral(
      JsonNode? node, string? allowedTrue = null) => node switch
   {
      null => true,
      JsonArray array => array.Count == 0,
      JsonObject obj => obj.All(pair => pair.Key == "op" &&
         Text(pair.Value) == "set" ||
         pair.Key == allowedTrue &&
         (pair.Value as JsonValue)?.TryGetValue<bool>(out _) == true ||
         Neutral(pair.Value)),
      JsonValue value =>
         value.TryGetValue<bool>(out var flag) ? !flag :
         value.TryGetValue<string>(out var text) ? text.Length == 0 :
         value.TryGetValue<double>(out var number) && number == 0,
      _ => false
   };

   /// <summary>
   /// Reads a uint32 count of UTF-16 code units, then those units padded to a 4-byte boundary, and
   /// moves offset past the padding. Example: 3 units take 6 bytes, padded to 8. A count too large
   /// for the doubled length throws OverflowException, and a string running past end returns null.
   /// </summary>
   static string? ReadString(
      ref byte[] wrapped, ref int offset, int end)
   {
      if (offset + 4 > end) return null;
      var count = BinaryPrimitives.ReadUInt32LittleEndian(
         wrapped.AsSpan(offset));
      offset += 4;
      var length = checked((int)count * 2);
      var padded = checked(length + (4 - length % 4) % 4);
      if (offset + padded > end) return null;
      var value = StrictUnicode.GetString(wrapped, offset, length);
      offset += padded;
      return value;
   }

   /// <summary>
   /// Recursively requires every object in the tree to have distinct property names, compared by
   /// ordinal; arrays are checked element by element and scalars always pass.
   /// </summary>
   internal static bool HasUniqueKeys(JsonElement element) => element.ValueKind switch
   {
      JsonValueKind.Object =>
         element.EnumerateObject().Select(property => property.Name)
            .Distinct(StringComparer.Ordinal).Count() ==
         element.EnumerateObject().Count() &&
         element.EnumerateObject().All(property => HasUniqueKeys(property.Value)),
      JsonValueKind.Array => element.EnumerateArray().All(HasUniqueKeys),
      _ => true
   };
}
