//
//  WebsiteChange.cs
//  QuareLia
//

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using QuareLia.Windows.LLM;

using PIIMasker;

namespace QuareLia.Windows.Controller;

// Texts the author recently wrote on a website, per host, kept for a limited time.
internal sealed class WebsiteAuthorship
{
	internal static readonly WebsiteAuthorship Shared = new();
	internal static readonly TimeSpan Ttl = TimeSpan.FromMinutes(15);

	private const int Limit = 20;

	private readonly object gate = new();
	private readonly Dictionary<string, List<(string Text, DateTimeOffset At)>> texts = new(StringComparer.Ordinal);

	internal void Remember(string text, string host)
	{
		// Texts are folded and cleaned before storing; shorter than 3 characters after that, or
		// with no host, nothing is kept.
		text = WebsiteMarkdown.Clean(SwiftText.FoldingDiacriticsAndCase(text));
		if (SwiftText.Count(text) < 3 || string.IsNullOrEmpty(host))
		{
			return;
		}
		lock (gate)
		{
			var key = host.ToLowerInvariant();
			if (!texts.TryGetValue(key, out var entries))
			{
				texts[key] = entries = [];
			}
			// Expired entries are dropped before adding, so the cap of 20 counts only live texts.
			entries.RemoveAll(entry => DateTimeOffset.UtcNow - entry.At > Ttl);
			entries.Add((text, DateTimeOffset.UtcNow));
			if (entries.Count > Limit)
			{
				// Oldest first: entries are appended in time order, so index 0 is the earliest.
				entries.RemoveAt(0);
			}
		}
	}

	internal IReadOnlyList<string> Recent(string host)
	{
		lock (gate)
		{
			// Keys are copied to an array because hosts with no live entries are removed while
			// iterating.
			foreach (var key in texts.Keys.ToArray())
			{
				texts[key].RemoveAll(entry => DateTimeOffset.UtcNow - entry.At > Ttl);
				if (texts[key].Count == 0)
				{
					texts.Remove(key);
				}
			}
			// A null host is looked up as the empty key, which Remember never stores, so it
			// returns an empty list.
			return texts.TryGetValue(host?.ToLowerInvariant() ?? "", out var entries)
				? entries.Select(entry => entry.Text).ToArray()
				: Array.Empty<string>();
		}
	}

	internal void Clear()
	{
		lock (gate)
		{
			texts.Clear();
		}
	}
}

// Which lines of a fresh website observation are new compared with the previous one, leaving out interface rows and the author's own text.
internal static class WebsiteChange
{
	private const string OwnPrefix = "OWN_TEXT|";

	// Length floor for own texts, and how much longer than an own text a line containing it may be.
	private const int OwnMinimum = 3;
	private const int OwnSlack = 24;

	// contentLines — drop empty rows, the observation header, focus rows and own-text rows
	internal static List<string> ContentLines(string observation)
	{
		var result = new List<string>();
		foreach (var raw in SwiftText.ComponentsSeparatedByLineFeed(observation))
		{
			var line = SwiftText.TrimmingWhitespaces(raw);
			if (line.Length == 0 || line == "WEBSITE_OBSERVATION" || line.StartsWith("FOCUS|", StringComparison.Ordinal) || line.StartsWith(OwnPrefix, StringComparison.Ordinal))
			{
				continue;
			}
			result.Add(line);
		}
		return result;
	}

	// ownTexts — the normalized OWN_TEXT rows of one observation: the author's own typed text.
	internal static List<string> OwnTexts(string observation)
	{
		var result = new List<string>();
		foreach (var raw in SwiftText.ComponentsSeparatedByLineFeed(observation))
		{
			var line = SwiftText.TrimmingWhitespaces(raw);
			if (line.StartsWith(OwnPrefix, StringComparison.Ordinal))
			{
				var text = SwiftText.TrimmingWhitespaces(line[OwnPrefix.Length..]);
				if (text.Length > 0)
				{
					result.Add(text);
				}
			}
		}
		return result;
	}

	// Lowercased letters, marks and numbers only: the OWN comparison's one definition. Punctuation, symbols, separators and
	// format characters are dropped.
	private static string Plain(string text)
	{
		var result = new StringBuilder(text.Length);
		foreach (var rune in text.ToLowerInvariant().EnumerateRunes())
		{
			// Categories up to OtherNumber are the letter, mark and number categories; everything
			// after them in the enum is dropped.
			if (Rune.GetUnicodeCategory(rune) <= UnicodeCategory.OtherNumber)
			{
				result.Append(rune.ToString());
			}
		}
		return result.ToString();
	}

	private static int Scalars(string text) => text.EnumerateRunes().Count();

	// isOwn — a line is own text if its plain form equals an own text's, or contains it and is at most OwnSlack scalars longer.
	internal static bool IsOwn(string line, IReadOnlyList<string> owns)
	{
		var plain = Plain(line);
		var lineScalars = Scalars(plain);
		foreach (var own in owns)
		{
			var ownPlain = Plain(own);
			var ownScalars = Scalars(ownPlain);
			// Length floor
			if (ownScalars < OwnMinimum)
			{
				continue;
			}
			// Example: own text "hello world" has plain form "helloworld" (10 scalars), so a line
			// containing it matches while its plain form is at most 34 scalars.
			if (plain == ownPlain || (plain.Contains(ownPlain, StringComparison.Ordinal) && lineScalars <= ownScalars + OwnSlack))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Lines differing only in digits share a key, so changing counters or times do not read as new
	/// lines.
	/// </summary>
	internal static string Key(string line)
	{
		var result = new StringBuilder(line.Length);
		foreach (var rune in line.EnumerateRunes())
		{
			// Only decimal-digit numbers (Nd) are removed; letters and punctuation survive
			if (Rune.GetUnicodeCategory(rune) != UnicodeCategory.DecimalDigitNumber)
			{
				result.Append(rune.ToString());
			}
		}
		return result.ToString();
	}

	// newLines — a line counts as new only as many times as it exceeds the previous observation's count of the same key;
	// keys listed in `known` and the author's own texts are never new.
	internal static List<string> NewLines(IReadOnlyList<string> previous, IReadOnlyList<string> current, IReadOnlyList<string> ownTexts = null, IReadOnlySet<string> known = null)
	{
		var counts = new Dictionary<string, int>();
		foreach (var line in previous)
		{
			var key = Key(line);
			// Counts per key rather than a set: with two "Reply" rows before and three now,
			// exactly one is new.
			counts[key] = counts.GetValueOrDefault(key) + 1;
		}
		var result = new List<string>();
		foreach (var line in current)
		{
			var key = Key(line);
			// Each earlier occurrence absorbs one current line with the same key.
			if (counts.TryGetValue(key, out var remaining) && remaining > 0)
			{
				counts[key] = remaining - 1;
				continue;
			}
			if (known?.Contains(key) is true)
			{
				continue;
			}
			result.Add(line);
		}
		// Own-text filtering runs last and applies only to lines that would otherwise be new.
		return ownTexts is { Count: > 0 } ? result.Where(line => !IsOwn(line, ownTexts)).ToList() : result;
	}
}
