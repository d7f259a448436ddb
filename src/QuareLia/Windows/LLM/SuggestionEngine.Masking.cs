/*
 * Masks a suggestion request's text fields through the privacy filter, parses the model's variant
 * replies, and supports completion caching and context trimming. MaskWithinBudgetAsync first trims
 * the context to a character budget. It then masks by one of three routes: a split website
 * observation, a transcript run through MaskWithCacheAsync against MaskedMessageCache, or a single
 * flat MaskAsync call. The masked fields pass through PrivacyMaskPolicy and are written back into
 * the request together with a restore map. ParseProactiveVariants reads a reply as either one JSON
 * object or an array of objects, and uses RepairJsonEscapes and MergeVariantObjects when the array
 * is malformed or split.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuareLia.Windows;
using QuareLia.Windows.Controller;
using QuareLia.Windows.Monitoring;
using PIIMasker;

namespace QuareLia.Windows.LLM;

internal sealed partial class SuggestionEngine : ISuggestionEngine, IDisposable
{
	/// <summary>
	/// Returns null when any masking call fails, returns a different number of fields, or a join
	/// cannot be rebuilt. When no field has text it returns the request unchanged with
	/// NothingToRestore.
	/// </summary>
	static async Task<(SuggestionRequest Request, IReadOnlyDictionary<string, string> Restore)?> MaskWithinBudgetAsync(
		SuggestionRequest req, IPrivacyFilter privacy, string userName, CancellationToken token,
		MaskedMessageCache? cache = null)
	{
		if (!string.IsNullOrEmpty(req.Context))
		{
			// The other fields take priority over the context. For example, with a 4000-character
			// budget and 1000 characters elsewhere, Context keeps at most 3000. If the other
			// fields reach the budget, allowed is 0 and Context becomes null.
			int supporting = SwiftText.Count(req.Draft ?? "")
				+ SwiftText.Count(req.ReplyTarget ?? "")
				+ SwiftText.Count(req.LastMessage ?? "")
				+ SwiftText.Count(req.PreviousTarget ?? "")
				+ SwiftText.Count(req.CustomInstructions ?? "")
				+ SwiftText.Count(req.DraftAbove ?? "");
			int allowed = Math.Max(0, PrivacySafeInputChars - supporting);
			if (SwiftText.Count(req.Context) > allowed)
				req = req with { Context = allowed > 0 ? TrimToRecentContext(req.Context!, allowed) : null };
		}

		// The position order here must match the with-expression below, and index 0 must be
		// Context, because contextAt searches present for 0.
		string?[] values = [req.Context, req.Draft, req.ReplyTarget, req.LastMessage, req.PreviousTarget, req.CustomInstructions, req.DraftAbove];
		// Holds the indices of non-empty fields, so masked outputs can be mapped back by position.
		int[] present = Enumerable.Range(0, values.Length).Where(index => !string.IsNullOrEmpty(values[index])).ToArray();
		if (present.Length == 0)
			return (req, NothingToRestore);

		List<string> fields = present.Select(index => values[index]!).ToList();
		// Context's position among the present fields, or -1 when Context is empty.
		int contextAt = Array.IndexOf(present, 0);
		var markdown = contextAt >= 0 ? GenericWebsiteObservation.SplitMaskLines(values[0]) : null;
		// Transcript splitting is tried only when the context is not a website observation.
		var lines = contextAt >= 0 && markdown is null ? TranscriptMasking.Lines.Split(values[0]) : null;

		List<string> maskedPresent;
		IReadOnlyDictionary<string, string> mapping;
		if (markdown is not null)
		{
			var input = new List<string>();
			// Records each field's slice in the flat input, because the context can contribute
			// many texts. For example, present [0, 2] with three markdown texts gives context (0,
			// 3) and ReplyTarget (3, 1).
			var ranges = new Dictionary<int, (int index, int count)>();
			foreach (int index in present)
			{
				int start = input.Count;
				input.AddRange(index == 0 ? markdown.Texts : [values[index]!]);
				ranges[index] = (start, input.Count - start);
			}

			var masked = await privacy.MaskAsync(input, token);
			// A count mismatch would misalign the slices, so the whole request is abandoned.
			if (masked is null || masked.Fields.Count != input.Count)
				return null;
			mapping = masked.Restore;
			maskedPresent = [];
			foreach (int index in present)
			{
				var (start, count) = ranges[index];
				string? value = index == 0
					? markdown.Joined(masked.Fields.Skip(start).Take(count).ToArray())
					: masked.Fields[start];
				if (value is null)
					return null;
				maskedPresent.Add(value);
			}
		}
		else if (lines is not null && cache is not null)
		{
			// The cache path masks transcript rows on its own and reinserts the context at
			// contextAt.
			fields.RemoveAt(contextAt);
			var result = await MaskWithCacheAsync(fields, contextAt, lines, cache, privacy, token);
			if (result is null)
				return null;
			(maskedPresent, mapping) = result.Value;
		}
		else
		{
			if (lines is not null)
			{
				fields.RemoveAt(contextAt);
				// The context is replaced by its texts, with all senders after them. For example,
				// a Draft plus three texts and two senders makes six inputs, and the last five are
				// split off again below.
				fields.AddRange(lines.Texts);
				fields.AddRange(lines.Senders);
				// This happens when the context split into no rows and no other field was present.
				if (fields.Count == 0)
					return (req, NothingToRestore);
			}
			var masked = await privacy.MaskAsync(fields, token);
			if (masked is null || masked.Fields.Count != fields.Count)
				return null;
			maskedPresent = masked.Fields.ToList();
			mapping = masked.Restore;
			if (lines is not null)
			{
				// The final count outputs are split back into texts and then senders, joined into
				// one context string, and reinserted at contextAt to restore the field order.
				int count = lines.Texts.Count + lines.Senders.Count;
				var masks = maskedPresent.GetRange(maskedPresent.Count - count, count);
				maskedPresent.RemoveRange(maskedPresent.Count - count, count);
				string? context = lines.Joined([.. masks.Take(lines.Texts.Count)], [.. masks.Skip(lines.Texts.Count)], masked.Restore);
				if (context is null)
					return null;
				maskedPresent.Insert(contextAt, context);
			}
		}

		var (publicFields, publicMapping) = PrivacyMaskPolicy.ApplyingPolicies(
			maskedPresent, mapping, message => LogPolicy(message));
		// Only present positions are overwritten, so empty fields keep their original value.
		for (int index = 0; index < present.Length; index++)
			values[present[index]] = publicFields[index];
		var request = req with
		{
			Context = values[0],
			Draft = values[1],
			ReplyTarget = values[2],
			LastMessage = values[3],
			PreviousTarget = values[4],
			CustomInstructions = values[5],
			DraftAbove = values[6]
		};

		// For correction and rephrase requests, the masked Draft gets the user's own name back in
		// place of the [USER] token. The restore map is left as it is.
		if (req.Type is "correction" or "rephrase" && request.Draft is { } draft
			&& draft.Contains("[USER]", StringComparison.Ordinal))
		{
			request = request with { Draft = RestoreUserToken(draft, userName) };
		}

		// On the cache path the map collects keys from every cached entry, so it is narrowed to
		// tokens that actually appear in the final fields.
		if (lines is not null && cache is not null)
		{
			var used = values
				.Where(value => value is not null)
				.SelectMany(value => TranscriptMasking.Tokens(value!))
				.ToHashSet(StringComparer.Ordinal);
			return (request, publicMapping
				.Where(pair => used.Contains(pair.Key))
				.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal));
		}
		return (request, publicMapping);
	}

	/// <summary>
	/// Sends the direct fields, plus only the uncached transcript rows and senders, in one
	/// MaskAsync call. It stores the new results in the cache, re-keys cached entries into the
	/// shared map, and returns the fields with the context reinserted at contextAt.
	/// </summary>
	static async Task<(List<string> Fields, IReadOnlyDictionary<string, string> Restore)?> MaskWithCacheAsync(
		List<string> direct, int contextAt, TranscriptMasking.Lines lines, MaskedMessageCache cache,
		IPrivacyFilter privacy, CancellationToken token)
	{
		var texts = lines.Texts;
		var senders = lines.Senders;
		var cachedTexts = new Dictionary<string, MaskedMessageCache.Entry>(StringComparer.Ordinal);
		var newTexts = new Dictionary<string, int>(StringComparer.Ordinal);
		// Each distinct text is recorded once, at its first index. Later duplicates reuse that
		// result.
		for (int index = 0; index < texts.Count; index++)
		{
			string text = texts[index];
			if (cachedTexts.ContainsKey(text) || newTexts.ContainsKey(text))
				continue;
			if (cache.TryGet(MaskedMessageCache.Kind.Text, text, out var entry))
				cachedTexts[text] = entry;
			else
				newTexts[text] = index;
		}
		// Each new text is masked after up to two preceding rows. Index 5 gives rows 3, 4 and 5;
		// index 1 gives 0 and 1; index 0 gives only 0. Distinct and Order remove the overlap
		// between neighbouring windows.
		int[] passTexts = newTexts.Values
			.SelectMany(index => Enumerable.Range(Math.Max(0, index - 2), Math.Min(index, 2) + 1))
			.Distinct()
			.Order()
			.ToArray();

		var cachedSenders = new Dictionary<string, MaskedMessageCache.Entry>(StringComparer.Ordinal);
		var newSenders = new List<string>();
		// Senders are not deduplicated here. A repeated uncached sender is masked once per
		// occurrence, and the dictionary below keeps the last result.
		foreach (string sender in senders)
		{
			if (cache.TryGet(MaskedMessageCache.Kind.Sender, sender, out var entry))
				cachedSenders[sender] = entry;
			else
				newSenders.Add(sender);
		}

		// The order is direct fields, then pass texts, then new senders. The offsets used below
		// depend on this order.
		string[] fields = [.. direct, .. passTexts.Select(index => texts[index]), .. newSenders];
		var map = new Dictionary<string, string>(StringComparer.Ordinal);
		IReadOnlyList<string> values = [];
		// When every row and sender is cached and there are no direct fields, no masking call is
		// made.
		if (fields.Length > 0)
		{
			var masked = await privacy.MaskAsync(fields, token);
			if (masked is null || masked.Fields.Count != fields.Length)
				return null;
			var restored = PrivacyMaskPolicy.RestoringOwnUserToken(masked.Fields, masked.Restore);
			LogOwnUserTokenRestored(masked.Fields, restored.Fields);
			values = restored.Fields;
			foreach (var (key, value) in restored.Restore)
				map[key] = value;
		}

		var maskedTexts = new Dictionary<string, string>(StringComparer.Ordinal);
		for (int position = 0; position < passTexts.Length; position++)
		{
			// Only the row at a new text's recorded index is kept. Neighbour rows added as
			// preceding context are discarded, and cached neighbours use their cached entry
			// instead.
			if (newTexts.TryGetValue(texts[passTexts[position]], out var index) && index == passTexts[position])
				maskedTexts[texts[index]] = values[direct.Count + position];
		}
		var maskedSenders = new Dictionary<string, string>(StringComparer.Ordinal);
		for (int index = 0; index < newSenders.Count; index++)
			maskedSenders[newSenders[index]] = values[direct.Count + passTexts.Length + index];

		foreach (var (text, masked) in maskedTexts)
			cache.Put(MaskedMessageCache.Kind.Text, text, masked, map);
		foreach (var (sender, masked) in maskedSenders)
			cache.Put(MaskedMessageCache.Kind.Sender, sender, masked, map);

		// Tokens the unmasked inputs already spell: a cached row re-keyed into map skips them.
		HashSet<string> literal = direct.Concat(texts).Concat(senders)
			.SelectMany(TranscriptMasking.Tokens)
			.ToHashSet(StringComparer.Ordinal);
		// Cached rows are re-keyed into map through Merged, which is given the literal tokens. New
		// rows use this call's masked value.
		string?[] maskedTextRows = texts.Select(text =>
			cachedTexts.TryGetValue(text, out var entry) ? TranscriptMasking.Merged(entry.Masked, entry.Map, map, literal)
			: maskedTexts.TryGetValue(text, out var masked) ? masked : null).ToArray();
		string?[] maskedSenderRows = senders.Select(sender =>
			cachedSenders.TryGetValue(sender, out var entry) ? TranscriptMasking.Merged(entry.Masked, entry.Map, map, literal)
			: maskedSenders.TryGetValue(sender, out var masked) ? masked : null).ToArray();
		string? context = lines.Joined(maskedTextRows, maskedSenderRows, map);
		if (context is null)
			return null;
		// The first direct.Count outputs are the direct fields, in their input order.
		var maskedFields = values.Take(direct.Count).ToList();
		maskedFields.Insert(contextAt, context);
		return (maskedFields, map);
	}

	/// <summary>
	/// A null, empty or whitespace-only user name leaves the text unchanged.
	/// </summary>
	internal static string RestoreUserToken(string text, string? userName)
	{
		if (!text.Contains("[USER]", StringComparison.Ordinal))
			return text;
		string value = SwiftText.TrimmingWhitespaces(userName ?? "");
		return value.Length == 0 ? text : text.Replace("[USER]", value, StringComparison.Ordinal);
	}

	/// <summary>
	/// A single object yields one variant. An array yields the first two merged variants, and any
	/// later ones are ignored. NotVariants means the text starts with neither an object nor an
	/// array of objects. Unparseable means it looked like one but could not be read.
	/// </summary>
	internal static ProactiveVariants ParseProactiveVariants(string value)
	{
		string raw = SwiftText.TrimmingWhitespacesAndNewlines(value);
		if (SwiftText.HasPrefix(raw, "{"))
		{
			var object_ = ParseJson(raw);
			if (object_?.ValueKind != JsonValueKind.Object || TextOf(object_.Value, "text") is not { } objectText)
				return ProactiveVariants.Unparseable;
			return new(true, false, objectText, "", TextOf(object_.Value, "tag") ?? "", "");
		}

		if (!LooksLikeVariantArray(raw))
			return ProactiveVariants.NotVariants;
		// The escape repair is tried only when the raw array fails to parse.
		var array = VariantArray(raw) ?? VariantArray(RepairJsonEscapes(raw));
		if (array is null)
			return ProactiveVariants.Unparseable;
		var variants = MergeVariantObjects(array);
		// The first merged object must carry a string text, or the whole reply is rejected.
		if (variants.Count == 0 || TextOf(variants[0], "text") is not { } first)
			return ProactiveVariants.Unparseable;
		if (variants.Count == 1)
			return new(true, false, first, "", "", "");
		return new(
			true,
			false,
			first,
			TextOf(variants[1], "text") ?? "",
			TextOf(variants[0], "tag") ?? "",
			TextOf(variants[1], "tag") ?? ""
		);
	}

	/// <summary>
	/// For example, "[ {" returns true, while "[1]" and "[]" return false.
	/// </summary>
	static bool LooksLikeVariantArray(string value)
	{
		if (!SwiftText.HasPrefix(value, "["))
			return false;
		string afterBracket = SwiftText.DroppingLeadingWhitespace(SwiftText.DroppingFirst(value, 1));
		return SwiftText.HasPrefix(afterBracket, "{");
	}

	static JsonElement? ParseJson(string json)
	{
		try
		{
			using var document = JsonDocument.Parse(json);
			// Clone is needed because the document, and the elements it owns, are disposed when
			// the using block ends.
			return document.RootElement.Clone();
		}
		catch (JsonException)
		{
			return null;
		}
	}

	static List<Dictionary<string, JsonElement>>? VariantArray(string json)
	{
		if (ParseJson(json) is not { ValueKind: JsonValueKind.Array } array)
			return null;
		var variants = new List<Dictionary<string, JsonElement>>();
		foreach (var element in array.EnumerateArray())
		{
			// A single non-object element rejects the whole array.
			if (element.ValueKind != JsonValueKind.Object)
				return null;
			var object_ = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
			foreach (var property in element.EnumerateObject())
				object_[property.Name] = property.Value;
			variants.Add(object_);
		}
		return variants;
	}

	static string? TextOf(JsonElement element, string key)
		=> element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

	static string? TextOf(IReadOnlyDictionary<string, JsonElement> element, string key)
		=> element.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

	internal static string RepairJsonEscapes(string value)
	{
		var output = new StringBuilder(value.Length);
		int index = 0;
		while (index < value.Length)
		{
			if (value[index] != '\\')
			{
				output.Append(value[index++]);
				continue;
			}
			if (index + 1 >= value.Length)
				break;
			char next = value[index + 1];
			if (@"""\/bfnrtu".Contains(next, StringComparison.Ordinal))
				output.Append('\\');
			output.Append(next);
			index += 2;
		}
		return output.ToString();
	}

	/// <summary>
	/// An object with a tag but no text adds its tag to the preceding object. For example,
	/// [{text:a},{tag:x},{text:b}] becomes [{text:a,tag:x},{text:b}]. A tag-only first object, or
	/// an object with neither key, starts its own entry.
	/// </summary>
	internal static List<Dictionary<string, JsonElement>> MergeVariantObjects(IReadOnlyList<Dictionary<string, JsonElement>> raw)
	{
		var merged = new List<Dictionary<string, JsonElement>>();
		var current = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
		foreach (var element in raw)
		{
			if (element.ContainsKey("text"))
			{
				if (current.Count > 0)
					merged.Add(current);
				current = new(element, StringComparer.Ordinal);
			}
			else if (element.TryGetValue("tag", out var tag) && current.Count > 0)
				current["tag"] = tag;
			else
			{
				if (current.Count > 0)
					merged.Add(current);
				current = new(element, StringComparer.Ordinal);
			}
		}
		if (current.Count > 0)
			merged.Add(current);
		return merged;
	}

	void Store(Dictionary<string, CompletionResult> cache, string key, CompletionResult value)
		=> Store(cache, key, value, random);

	internal static void Store(Dictionary<string, CompletionResult> cache, string key, CompletionResult value, Random random)
	{
		// Once the count exceeds CacheLimit, sixteen randomly chosen keys are evicted. These may
		// include the entry just stored.
		cache[key] = value;
		if (cache.Count <= CacheLimit)
			return;
		string[] keys = cache.Keys.ToArray();
		random.Shuffle(keys);
		foreach (string old in keys.AsSpan(0, 16))
			cache.Remove(old);
	}

	/// <summary>
	/// Returns false for an empty string, and true only when the last character is whitespace.
	/// </summary>
	internal static bool DraftEndsAtWordBoundary(string value)
	{
		string? last = SwiftText.Last(value);
		return last is not null && SwiftText.IsWhitespace(last);
	}

	internal static string CacheKey(string mode, string text)
	{
		// The unit separator keeps mode "ab" with text "c" distinct from mode "a" with text "bc".
		// The result is 64 lowercase hex characters.
		byte[] data = Encoding.UTF8.GetBytes(mode + '\u001F' + text);
		return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
	}

	/// <summary>
	/// A completion's key: every input that shapes the reply, joined with the unit separator under
	/// the feature as the mode.
	/// </summary>
	internal static string CacheKey(string? language, string feature, string text, string? draftAbove, string context, string surface)
		=> CacheKey(feature, string.Join('\u001F', language ?? "", draftAbove ?? "", context, surface, text));

	/// <summary>
	/// Website observations use their own trimming. Unstructured context, or a header that leaves
	/// no room, keeps a line-aligned tail. Structured context keeps its header and trims turns
	/// within the remaining room.
	/// </summary>
	internal static string TrimToRecentContext(string context, int maximum)
	{
		if (maximum <= 0 || SwiftText.Count(context) <= maximum)
			return context;
		if (context.StartsWith("WEBSITE_OBSERVATION\n", StringComparison.Ordinal))
			return GenericWebsiteObservation.Trim(context, maximum);
		if (!SwiftText.HasPrefix(context, StructuredContextHeader) || maximum <= StructuredContextHeader.Length)
			return TailFromLineBoundary(context, maximum);

		string body = context[StructuredContextHeader.Length..];
		return StructuredContextHeader + TrimTurns(body, maximum - StructuredContextHeader.Length);
	}

	static string TailFromLineBoundary(string text, int maximum)
	{
		if (SwiftText.Count(text) <= maximum)
			return text;
		// The suffix usually starts mid-line, so everything up to the first newline is dropped.
		// The raw tail is kept when it has no newline or when the newline is its last character.
		string tail = SwiftText.Suffix(text, maximum);
		int index = SwiftText.IndexOfCharacter(tail, '\n');
		if (index < 0)
			return tail;
		string cleanTail = tail[(index + 1)..];
		return cleanTail.Length == 0 ? tail : cleanTail;
	}

	/// <summary>
	/// Trailing blank lines are dropped. Trailing marker lines become an annotation that is
	/// reattached after the turns, and blank lines between turns are removed.
	/// </summary>
	static string TrimTurns(string body, int room)
	{
		var lines = body.Split('\n').ToList();
		while (lines.Count > 0 && SwiftText.IsBlankLine(lines[^1]))
			lines.RemoveAt(lines.Count - 1);

		var annotations = new List<string>();
		while (lines.Count > 0 && IsContextMarkerLine(lines[^1]))
		{
			annotations.Insert(0, lines[^1]);
			lines.RemoveAt(lines.Count - 1);
		}
		string annotation = string.Join('\n', annotations);
		string[] turns = lines.Where(line => !SwiftText.IsBlankLine(line)).ToArray();
		if (turns.Length == 0)
		{
			// With no turns, the annotation is returned if it fits, otherwise an empty string.
			return SwiftText.Count(annotation) <= room ? annotation : "";
		}

		// The extra 1 is the newline that joins the turns to the annotation.
		int annotationSpace = annotations.Count == 0 ? 0 : SwiftText.Count(annotation) + 1;
		int available = room - annotationSpace;
		if (available <= 0)
			return SwiftText.Count(annotation) <= room ? annotation : "";

		string[] selected;
		// When a public-comment marker is present, the first turn is kept beside the newest turns.
		// For example, with available 100 and an 80-character first turn, firstBudget is 50 and
		// the newest turns get up to 49. Whatever room they leave goes to the first turn,
		// truncated if needed.
		if (annotations.Any(line => SwiftText.HasPrefix(line, PublicCommentMarker)) && turns.Length > 1)
		{
			string first = turns[0];
			int firstBudget = Math.Min(SwiftText.Count(first), Math.Max(0, available / 2));
			string[] newest = NewestTurnsFitting(turns[1..], Math.Max(0, available - firstBudget - 1));
			string prefix = string.Join('\n', newest);
			int remaining = available - (prefix.Length == 0 ? 0 : SwiftText.Count(prefix) + 1);
			string firstText = SwiftText.Count(first) <= remaining ? first : TruncateTurn(first, remaining);
			selected = new[] { firstText }.Concat(newest).Where(item => item.Length > 0).ToArray();
		}
		else
		{
			selected = NewestTurnsFitting(turns, available);
		}

		string trimmed = string.Join('\n', selected);
		// If no turn fits, the annotation alone is returned.
		if (trimmed.Length == 0)
			return annotation;
		return annotations.Count == 0 ? trimmed : trimmed + "\n" + annotation;
	}
}
