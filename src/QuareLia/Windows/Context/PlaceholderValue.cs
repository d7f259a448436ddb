/*
 * Decides whether text read from an editable field is placeholder or chrome rather than user
 * input, and turns such snapshots into empty ones flagged as showing a placeholder.
 * IsPlaceholderValue applies a caller-chosen set of rules, and Normalize feeds it text with
 * ParagraphSuggestionPolicy.ByteOrderMark removed plus the placeholder picked by PlaceholderOf.
 * The accessibility helpers below inspect an element's children to tell whether a blank trailing
 * block or several text runs point to a real draft. Nothing is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;
using QuareLia.Windows.Monitoring;
using static QuareLia.Windows.LLM.SwiftText;

namespace QuareLia.Windows.Context;

/// <summary>
/// Placeholder handling for text snapshots.
/// </summary>
internal static class PlaceholderValue
{
    internal static bool IsPlaceholderValue(
        string value,
        string placeholder,
        string description,
        IReadOnlyList<PlaceholderRule> rules,
        Func<bool>? blankTrailingBlock = null,
        StringStorage storage = StringStorage.Bridged)
    {
        var trimmed = value.TrimmingWhitespacesAndNewlines();
        // Whitespace-only or empty text is never treated as a placeholder, whatever rules are
        // given.
        if (trimmed.Length == 0) { return false; }
        // The rules are checked in this order and the first match returns true.
        if (rules.Contains(PlaceholderRule.InvisibleFillerOnly) &&
            trimmed.EnumerateRunes().All(rune => Rune.GetUnicodeCategory(rune) == System.Globalization.UnicodeCategory.Format))
        {
            return true;
        }
        if (rules.Contains(PlaceholderRule.ValueMirrorsPlaceholder) &&
            !string.IsNullOrEmpty(placeholder) && trimmed.CanonicallyEqual(placeholder.TrimmingWhitespacesAndNewlines()))
        {
            return true;
        }
        if (rules.Contains(PlaceholderRule.ValueMirrorsDescription) &&
            !string.IsNullOrEmpty(description) && trimmed.CanonicallyEqual(description.TrimmingWhitespacesAndNewlines()))
        {
            return true;
        }
        var trailing = rules.Contains(PlaceholderRule.TrailingNewlineChrome);
        var lenient = rules.Contains(PlaceholderRule.TrailingNewlineChromeUnlessBlankBlock);
        // The untrimmed value is used here, because the trailing line feeds are the shape being
        // tested.
        if ((trailing || lenient) && value.HasSuffix("\n"))
        {
            var units = value.Characters();
            var end = units.Length;
            // end backs over the trailing line feeds; for "Hi\n\n", units has length 4 and end
            // stops at 2.
            while (end > 0 && units[end - 1] == "\n") { end -= 1; }
            // Matches only when the text before the trailing line feeds holds no line feed itself.
            if (end > 0 && !HoldsLineFeed(value, units, end, storage))
            {
                if (trailing) { return true; }
                // The lenient rule treats two or more trailing line feeds, or whitespace before
                // them, as typed content. For "Hi\n", end is 2 and one line feed trails after 'i',
                // so the result is true unless blankTrailingBlock reports a blank block.
                if (units.Length - end > 1) { return false; }
                if (units[end - 1].IsWhitespace()) { return false; }
                return !(blankTrailingBlock?.Invoke() ?? false);
            }
        }
        return false;
    }

    private static bool HoldsLineFeed(string value, string[] characters, int end, StringStorage storage)
    {
        // The first branch matches only units that are exactly "\n". The joined-string comparison
        // also catches a unit that merely contains a line feed.
        if (storage == StringStorage.Native || IsTaggedPointerString(value))
        {
            return characters.Take(end).Contains("\n");
        }
        var whole = string.Concat(characters.Take(end));
        return !string.Equals(whole.ReplacingOccurrences("\n", ""), whole, StringComparison.Ordinal);
    }

    internal static TextSnapshot? Normalize(
        TextSnapshot snapshot,
        IReadOnlyList<PlaceholderRule> rules,
        Func<string, bool>? isHostInserted = null,
        Func<bool>? blankTrailingBlock = null,
        bool emptyObjectReplacementIsChrome = false)
    {
        // Empty text is returned unchanged.
        if (snapshot.Text.Length == 0) { return snapshot; }
        var anchored = CompletionAnchorPolicy.Replacing(snapshot.Text, ParagraphSuggestionPolicy.ByteOrderMark, "");
        var signals = snapshot.FieldSignals;
        // With the flag set, web content whose only character is U+FFFC counts as chrome.
        // Otherwise the placeholder rules decide, and isHostInserted gets a last chance to clear
        // the text.
        if (!(emptyObjectReplacementIsChrome &&
              AccessibilityRoles.IsWebContent(signals.FrameworkId) &&
              anchored.Length == 1 && anchored[0] == '\ufffc') &&
            !IsPlaceholderValue(
            anchored,
            PlaceholderOf(snapshot),
            signals.Title,
            rules,
            blankTrailingBlock))
        {
            if (!(isHostInserted?.Invoke(anchored) ?? false)) { return snapshot; }
        }
        // Selection and caret are reset so they cannot point past the now-empty text.
        return snapshot with
        {
            Text = "",
            SelectionStart = 0,
            SelectionLength = 0,
            CaretOffset = 0,
            ShowingPlaceholder = true,
        };
    }

    internal static bool HoldsOnlyPlaceholder(string? value, string text, string placeholder, string name)
    {
        // Only an exact empty value qualifies; a null or non-empty value returns false.
        if (value is not { Length: 0 }) { return false; }
        var read = CompletionAnchorPolicy.Replacing(text, ParagraphSuggestionPolicy.ByteOrderMark, "")
            .TrimmingWhitespacesAndNewlines();
        if (read.Length == 0) { return false; }
        if (read.All(unit => unit == '\ufffc')) { return true; }
        // The read text only needs to be a prefix of a label: "Sea" matches a placeholder of
        // "Search".
        return new[] { placeholder, name }.Any(label =>
            !string.IsNullOrEmpty(label) && label.TrimmingWhitespacesAndNewlines().HasPrefix(read));
    }

    internal static string? PlaceholderOf(TextSnapshot snapshot)
    {
        var signals = snapshot.FieldSignals;
        // HelpText is used as a fallback only for Chrome-framework fields in browser-hosted
        // applications.
        return signals.Placeholder ?? (snapshot.Application.BrowserHost is not null &&
                                       signals.FrameworkId == "Chrome"
            ? signals.HelpText
            : null);
    }

    /// <summary>
    /// Native storage makes HoldsLineFeed scan the units directly.
    /// </summary>
    internal static bool HasTrailingNewlineChromeShape(string value) =>
        value.TrimmingWhitespacesAndNewlines().Length > 0 &&
        IsPlaceholderValue(
            value,
            placeholder: null,
            description: null,
            new[] { PlaceholderRule.TrailingNewlineChrome },
            storage: StringStorage.Native);

    internal static bool HasBlankTrailingBlock(AccessibilityElement element)
    {
        // Needs at least two children, with a last child that is not static text. That child
        // counts as blank when its text, read four levels deep, is blank.
        if (element.Children.Count < 2 || element.Children[^1].Role == "AXStaticText")
        {
            return false;
        }
        return SubtreeText(element.Children[^1], 4).TrimmingWhitespacesAndNewlines().Length == 0;
    }

    internal static bool HoldsSeveralRuns(AccessibilityElement element)
    {
        // Counting stops once two runs are found. A node counts as a run when it has no children
        // or sits six levels down, and its text or description is non-blank.
        var runs = 0;
        void Count(AccessibilityElement node, int depth)
        {
            if (runs > 1) { return; }
            if (node.Children.Count == 0 || depth <= 0)
            {
                var text = SubtreeText(node, 0);
                if (text.Length == 0) { text = node.Description ?? ""; }
                if (text.TrimmingWhitespacesAndNewlines().Length > 0) { runs += 1; }
                return;
            }
            foreach (var child in node.Children) { Count(child, depth - 1); }
        }
        foreach (var child in element.Children) { Count(child, 6); }
        return runs > 1;
    }

    internal static bool StructureShowsDraft(AccessibilityElement element) =>
        HasBlankTrailingBlock(element) || HoldsSeveralRuns(element);

    private static string SubtreeText(AccessibilityElement element, int depth)
    {
        // Values are concatenated depth-first, parent before children.
        var text = CompletionAnchorPolicy.Replacing(element.Value ?? "", ParagraphSuggestionPolicy.ByteOrderMark, "");
        if (depth <= 0) { return text; }
        foreach (var child in element.Children) { text += SubtreeText(child, depth - 1); }
        return text;
    }
}
