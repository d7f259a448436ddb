using System;
using System.Collections.Generic;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Context;

// The branch choice and the document cleanup of the window text.
public static class WindowText
{
    // The > 40% ownership that puts the window text on the document
    // branch...
    public static bool IsDocumentMode(
        ScreenRect @field,
        ScreenRect window)
    {
        // A zero window height gives a fraction of 0, so the result is never document mode. For
        // example, a field 500 high in a window 1000 high gives 0.5, which is document mode.
        var fraction = window.Height > 0 ? @field.Height / window.Height : 0;
        return fraction > 0.4;
    }

    // ...and the exclusions that keep a caret off the document branch: a
    // web area whose page the backend extracts by itself or owns. A backend
    // that formats the document body puts a caret on that branch as well.
    internal static WindowTextBranch Branch(
        string? focusedRole,
        ElementFrame input,
        double windowHeight,
        IAppContextProvider? documentProvider,
        AccessibilityElement? window = null,
        AccessibilityElement? focused = null)
    {
        // This uses the same 0.4 threshold as IsDocumentMode, and a zero height likewise gives 0.
        var fraction = windowHeight > 0 ? input.Height / windowHeight : 0;
        var caret = focusedRole is "AXTextArea" or "AXTextField" or "AXWebArea";
        var documentLosesCaret =
            documentProvider?.FormatsDocumentBody == true;
        var caretIsTheBody =
            focusedRole == "AXWebArea"
            && !documentLosesCaret
            && (documentProvider?.SelfSufficientColumnExtraction == true
                || (window is not null && focused is not null
                    && documentProvider?.OwnsFocusedPage(window, focused) == true));
        // A caret goes to the document branch when it is not the page body itself and either owns
        // more than 40% of the window or the backend formats the document body. A web-area body
        // falls through to the chat test below.
        if (caret && !caretIsTheBody && (fraction > 0.4 || documentLosesCaret))
        {
            return WindowTextBranch.Document;
        }

        // A tall non-text element is neither document nor chat. This check must come before the
        // width test, or a wide pane would be taken for a chat box.
        if (!caret && fraction > 0.4)
        {
            return WindowTextBranch.None;
        }

        // Any remaining element counts as a chat box only when it is wider than 50.
        return input.Width > 50 ? WindowTextBranch.Chat : WindowTextBranch.None;
    }

    // Whether the next text child sits where the previous one was painted:
    // both frames known, the next box's middle inside the previous line,
    // and the start flush with the previous end.
    internal static bool DrawnInlineAfter(AccessibilityElement previous, AccessibilityElement next)
    {
        static double Middle(ElementFrame frame) => frame.MinY + frame.Height / 2;

        // A missing or zero-height frame has no line to compare against, so the child is not
        // treated as inline.
        if (previous.Frame is not { Height: > 0 } p || next.Frame is not { Height: > 0 } n)
        {
            return false;
        }

        // Up to 2 units of gap or overlap between the previous end and the next start still count
        // as flush.
        return Middle(n) > p.MinY && Middle(n) < p.MaxY && Math.Abs(n.MinX - p.MaxX) <= 2;
    }

    // Whether a text child continues the previous leaf: static-text
    // siblings next to each other that are also drawn next to each other.
    internal static bool ContinuesInline(AccessibilityElement? previous, AccessibilityElement text)
    {
        if (previous?.Role != "AXStaticText" ||
            text.Parent is not { } parent ||
            !ReferenceEquals(previous.Parent, parent))
        {
            return false;
        }

        var siblings = parent.Children;
        // The loop starts at 1 because the first child has no previous sibling. A text that is the
        // first child, or is not found, returns false.
        for (var index = 1; index < siblings.Count; index++)
        {
            if (!ReferenceEquals(siblings[index], text))
            {
                continue;
            }

            return ReferenceEquals(siblings[index - 1], previous) &&
                DrawnInlineAfter(previous, text);
        }

        return false;
    }

    public static string Cleanup(string text)
    {
        var trimmed = SwiftText.TrimmingWhitespacesAndNewlines(
            Replacing(
                Replacing(text, ParagraphSuggestionPolicy.ByteOrderMark, ""),
                ParagraphSuggestionPolicy.ObjectReplacement,
                ""));
        // Text that is only whitespace, BOMs or object-replacement characters yields "".
        if (trimmed.Length == 0)
        {
            return "";
        }

        // "\r\n" must be folded before the lone "\r", or each CRLF would turn into two newlines.
        var lineFolded = Replacing(
            Replacing(Replacing(Replacing(trimmed, "\r\n", "\n"), "\r", "\n"), '\u2028'.ToString(), "\n"),
            '\u2029'.ToString(), "\n");

        var folded = new System.Text.StringBuilder(lineFolded.Length);
        var newlines = 0;
        foreach (var character in lineFolded)
        {
            // Runs of newlines are capped at two, which keeps one blank line. For example,
            // "a\n\n\n\nb" becomes "a\n\nb".
            newlines = character == '\n' ? newlines + 1 : 0;
            if (newlines <= 2)
            {
                folded.Append(character);
            }
        }

        return folded.ToString();
    }

    private static string Replacing(string text, string find, string replacement) =>
        text.Contains(find, StringComparison.Ordinal)
            ? SwiftText.ReplacingOccurrences(text, find, replacement)
            : text;

    // The text of the focused element: own value first, falling back to
    // its children only for text roles.
    internal static string FocusedDocumentText(AccessibilityElement element, bool includeContainers)
    {
        // A non-empty own value wins even when the children hold more text.
        if (element.Value is { Length: > 0 } own)
        {
            return own;
        }

        return element.Role is "AXTextArea" or "AXTextField" or "AXWebArea"
            ? AllText(element, includeContainers)
            : "";
    }

    private static readonly HashSet<string> AllTextSkippedRoles = new(StringComparer.Ordinal)
    {
        "AXScrollBar", "AXRadioButton", "AXPopUpButton", "AXMenuItem",
        "AXMenuBar", "AXMenuBarItem", "AXToolbar", "AXTabGroup",
        "AXPopover", "AXSheet", "AXDialog", "AXMenu", "AXCheckBox",
        "AXSlider", "AXTable", "AXOutline", "AXList", "AXBrowser",
    };

    private static readonly HashSet<string> ContainerSkippedRoles = new(StringComparer.Ordinal)
    {
        "AXScrollBar", "AXRadioButton", "AXPopUpButton", "AXMenuItem",
        "AXMenuBar", "AXMenuBarItem", "AXToolbar", "AXTabGroup",
        "AXPopover", "AXSheet", "AXDialog", "AXMenu", "AXCheckBox",
        "AXSlider",
    };

    // One line per node, deduplicated, capped at depth 50 and 100000
    // characters.
    internal static string AllText(AccessibilityElement element, bool includeContainers)
    {
        // Container mode still walks tables, outlines, lists and browsers. The plain mode skips
        // them together with their whole subtrees.
        var skip = includeContainers ? ContainerSkippedRoles : AllTextSkippedRoles;
        var buffer = new System.Text.StringBuilder();
        var characters = 0;
        var seen = new HashSet<string>(StringComparer.Ordinal);

        void Visit(AccessibilityElement current, int depth)
        {
            // The caps are checked only before a node is visited, so the output can exceed 100000
            // characters by the text of one node.
            if (depth >= 50 || characters >= 100000)
            {
                return;
            }

            // A null role is looked up as "unknown", which is not in either set, so the node is
            // visited.
            if (skip.Contains(current.Role ?? "unknown"))
            {
                return;
            }

            void Collect(string? text)
            {
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }

                var line = SwiftText.TrimmingWhitespacesAndNewlines(
                    ColumnWalk.StripControlCharacters(text));
                if (line.Length == 0 ||
                    line == ParagraphSuggestionPolicy.ObjectReplacement ||
                    !seen.Add(SwiftText.Canonical(line)))
                {
                    return;
                }

                buffer.Append(line);
                // The newline counts as one character toward the cap.
                characters += SwiftText.Count(line);
                buffer.Append('\n');
                characters += 1;
            }

            Collect(current.Value);
            Collect(current.Title);
            Collect(current.Description);

            foreach (var child in current.Children)
            {
                if (characters >= 100000)
                {
                    return;
                }

                Visit(child, depth + 1);
            }
        }

        Visit(element, 0);
        return buffer.ToString();
    }
}
