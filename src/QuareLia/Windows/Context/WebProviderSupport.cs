using System;
using System.Collections.Generic;
using System.Linq;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Context;

/// Shared tree traversals and text cleanup used by the web context providers.
internal static class WebProviderSupport
{
	/// A NO-BREAK SPACE, treated as an ordinary space when cleaning text.
	private static readonly string NoBreakSpace = char.ConvertFromUtf32(0x00A0);

	/// The "first static text" of an element: itself when it is one meeting the filter, otherwise the
	/// first found depth-first within the given depth.
	internal static string? FirstStaticText(this AccessibilityElement element, int maxDepth, Func<string, bool>? accepting = null)
	{
		if (element.Role == "AXStaticText" &&
			element.Value is { } value)
		{
			// Trimming happens before the filter, so the filter sees trimmed text and
			// whitespace-only values are passed over.
			string content = SwiftText.TrimmingWhitespacesAndNewlines(value);
			if (content.Length > 0 && (accepting?.Invoke(content) ?? true))
				return content;
		}

		// Depth 0 still checks the element itself; only its children are skipped.
		if (maxDepth <= 0)
			return null;

		foreach (AccessibilityElement child in element.Children)
		{
			if (child.FirstStaticText(maxDepth - 1, accepting) is { } text)
				return text;
		}

		return null;
	}

	/// The nearest ancestor, at most the given number of hops up, meeting the predicate.
	internal static AccessibilityElement? NearestAncestor(this AccessibilityElement element, int maxHops, Func<AccessibilityElement, bool> matches)
	{
		AccessibilityElement? current = element.Parent;
		// One hop checks the parent only; the element itself is never tested.
		for (int hop = 0; current is not null && hop < maxHops; hop++, current = current.Parent)
		{
			if (matches(current))
				return current;
		}

		return null;
	}

	/// True when the element, or one of its descendants within the given depth, meets the predicate.
	internal static bool ContainsDescendant(this AccessibilityElement element, int maxDepth, Func<AccessibilityElement, bool> matches)
	{
		if (matches(element))
			return true;

		if (maxDepth <= 0)
			return false;

		foreach (AccessibilityElement child in element.Children)
		{
			if (ContainsDescendant(child, maxDepth - 1, matches))
				return true;
		}

		return false;
	}

	/// The chain of elements from this one down to the deepest container shared by every element
	/// meeting the predicate (the element itself first, the container last). Subtrees the descend
	/// filter rejects are skipped. Empty where none meets the predicate, or the element itself does.
	internal static List<AccessibilityElement> ChainToCommonContainer(
		this AccessibilityElement element,
		Func<AccessibilityElement, bool> matches,
		Func<AccessibilityElement, bool>? descend = null)
	{
		var paths = new List<int[]>();

		void Visit(AccessibilityElement current, List<int> path)
		{
			// A matching element ends the descent, so matches nested inside another match are
			// never recorded.
			if (matches(current))
			{
				paths.Add([.. path]);
				return;
			}

			if (descend is not null && !descend(current))
				return;

			for (int index = 0; index < current.Children.Count; index++)
			{
				path.Add(index);
				Visit(current.Children[index], path);
				// Removing the index after each child keeps the shared path list equal to the
				// route to the current element.
				path.RemoveAt(path.Count - 1);
			}
		}

		Visit(element, []);

		// An empty first path means the element itself matched, and Visit stops there without
		// recording any other path.
		if (paths.Count == 0 || paths[0].Length == 0)
			return [];

		// Matches never contribute themselves, so the start is their parent's path; e.g. matches
		// at [0,2,1] and [0,2,3] leave [0,2] as the shared container.
		int[] common = paths[0][..^1];

		foreach (int[] path in paths.Skip(1))
		{
			int shared = 0;
			// The bound path.Length - 1 keeps each match's own index out of the prefix, so a match
			// can never be the container.
			while (shared < common.Length && shared < path.Length - 1 && common[shared] == path[shared])
				shared++;

			common = common[..shared];
		}

		var chain = new List<AccessibilityElement> { element };
		foreach (int index in common)
		{
			IReadOnlyList<AccessibilityElement> children = chain[^1].Children;
			// Indices were recorded during the walk; if the children list has changed since, the
			// chain is abandoned rather than built partly.
			if (index >= children.Count)
				return [];

			chain.Add(children[index]);
		}

		return chain;
	}

	/// Whether, walking the element's tree depth-first, the first element is reached before the
	/// second. The first element's own subtree is not searched.
	internal static bool Holds(this AccessibilityElement element, AccessibilityElement first, AccessibilityElement second)
	{
		bool? answer = null;
		bool seenFirst = false;

		void Visit(AccessibilityElement current)
		{
			// Once second is reached the result is fixed, and every remaining visit returns at
			// once.
			if (answer.HasValue)
				return;

			// Second is checked before first, so when both are the same element the answer is
			// false.
			if (ReferenceEquals(current, second))
			{
				answer = seenFirst;
				return;
			}

			if (ReferenceEquals(current, first))
			{
				seenFirst = true;
				return;
			}

			foreach (AccessibilityElement child in current.Children)
				Visit(child);
		}

		Visit(element);

		// Where second is never reached, including when it lies inside first's skipped subtree,
		// the answer is false.
		return answer ?? false;
	}

	/// The avatar link that introduces a YouTube comment: a link holding an image.
	internal static bool IsAvatarLink(this AccessibilityElement element)
	{
		if (element.Role != "AXLink")
			return false;

		// An image close below the link is enough; deeper down, only when the link carries no text.
		if (element.ContainsDescendant(3, descendant => descendant.Role == "AXImage"))
			return true;

		return element.FirstStaticText(6) is null &&
			element.ContainsDescendant(6, descendant => descendant.Role == "AXImage");
	}

	/// The whitespace cleanup the human-readable result goes through, collapsing runs and trimming.
	internal static string CollapsingWhitespace(string value) =>
		SwiftText.TrimmingWhitespaces(IcuRegex.Replace(SwiftText.ReplacingOccurrences(value, NoBreakSpace, " "), @"\s+", " ", false));

	/// The whitespace cleanup, optionally also stripping object replacement characters and byte order marks.
	internal static string CollapsingWhitespace(string value, bool strippingWidgets)
	{
		if (!strippingWidgets)
			return CollapsingWhitespace(value);

		// Characters are stripped before the regex runs, so spaces on both sides of a removed
		// character collapse into one.
		return SwiftText.TrimmingWhitespaces(
			IcuRegex.Replace(
				SwiftText.ReplacingOccurrences(
					SwiftText.ReplacingOccurrences(
						SwiftText.ReplacingOccurrences(value, NoBreakSpace, " "),
						ObjectReplacement, ""),
					ByteOrderMark, ""),
				@"\s+", " ", false));
	}

	private static readonly string ObjectReplacement = char.ConvertFromUtf32(0xFFFC);
	private static readonly string ByteOrderMark = char.ConvertFromUtf32(0xFEFF);
}
