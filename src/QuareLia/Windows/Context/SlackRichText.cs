namespace QuareLia.Windows.Context;

using System.Text.RegularExpressions;
using System.Linq;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Memory;

/// <summary>The Slack web realization.</summary>
internal sealed class SlackWebContextProvider : IAppContextProvider
{
    private static readonly IAppContextProvider Slack = new SlackContextProvider();
    public bool Supports(QuareLia.Windows.Accessibility.AppIdentity application, QuareLia.Windows.Accessibility.AccessibilityFieldSignals signals) => false;

    // How far below the page's top edge the header is searched for a channel sigil.
    private const double HeaderBand = 150;
    private const int MaximumDepth = 120;
    private const int PageDepth = 30;

    /// <summary>Whether the pane's header names a channel: a button within the header band carries a channel sigil in its label.</summary>
    /// <remarks>The sigil may sit anywhere in the label.</remarks>
    internal static bool HeaderCarriesChannelSigil(QuareLia.Windows.Accessibility.AccessibilityElement window)
    {
        // The band is measured from the page top, so a web area starting at y = 80 searches
        // buttons whose frames start at y = 230 or above.
        var bandMaxY = PageTop(window) + HeaderBand;
        var found = false;
        void Visit(QuareLia.Windows.Accessibility.AccessibilityElement element, int depth)
        {
            // The depth cap bounds the recursion on very deep accessibility trees; anything nested
            // 120 levels or more below the window is never inspected.
            if (found || depth >= MaximumDepth) return;
            // An element whose frame starts below the band is skipped along with its whole
            // subtree. Elements without a frame are still descended into.
            if (element.Frame is { } frame && frame.MinY > bandMaxY) return;
            if (element.Role is "AXButton" or "AXPopUpButton")
            {
                foreach (var label in new[] { element.Description, element.Title })
                {
                    // Either label is enough. The description is checked before the title, and the
                    // first match ends the whole walk.
                    if (label is { } text && text.Contains('#')) { found = true; return; }
                }
                // A button's children are never searched, whether or not its labels matched.
                return;
            }
            foreach (var child in element.Children) Visit(child, depth + 1);
        }
        Visit(window, 0);
        return found;
    }

    /// <summary>The page's top edge, measured from the web area rather than the window; the window's edge serves when no web area is found.</summary>
    private static double PageTop(QuareLia.Windows.Accessibility.AccessibilityElement window)
    {
        // Depth first, stopping at the first web area within PageDepth levels.
        double? top = null;
        void Visit(QuareLia.Windows.Accessibility.AccessibilityElement element, int depth)
        {
            // Only the first web area in depth-first order counts. Web areas 30 or more levels
            // deep are ignored, and the window edge is used instead.
            if (top is not null || depth >= PageDepth) return;
            if (element.Role == "AXWebArea" && element.Frame is { } page) { top = page.MinY; return; }
            foreach (var child in element.Children) Visit(child, depth + 1);
        }
        Visit(window, 0);
        // The fallback order is the web area's top, then the window's top, then 0 when neither has
        // a frame.
        return top ?? window.Frame?.MinY ?? 0;
    }

    public System.Collections.Generic.IReadOnlySet<string> SupportedHosts { get; } = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal) { "app.slack.com" };
    public int MinimumTitleMatchLabelLength => 4;
    public AppBehaviorOverrides BehaviorOverrides { get; } = new(null, null, null, null, new DraftReconcileOverrides(true), null, null, null, null, null);
    public WindowsHostOverrides HostOverrides { get; } = new(
        new CaretOverrides(true, null, true, null, null, null, null),
        null,
        new ApplyOverrides(null, null, true, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null),
        null);
    public bool SelfSufficientColumnExtraction => true;

    public string ExtractContext(ProviderRead read) => Slack.ExtractContext(read);
    public string FormatContext(string raw) => Slack.FormatContext(raw);

    // The conversation id decides whether the chat is a group; only when it is unavailable does the header's channel sigil answer.
    public bool? IsGroupChat(ProviderRead read)
    {
        if (SlackContextProvider.ConversationIsGroup(read) is { } store)
        {
            DevelopmentDiagnostics.DevNoticeLineFor("slack-ctx", () => $"SlackWeb isGroup={store.ToString().ToLowerInvariant()} (conversation id)");
            return store;
        }
        var root = read.Tree?.Root;
        if (root is null) return null;
        var individual = HeaderCarriesChannelSigil(root);
        DevelopmentDiagnostics.DevNoticeLineFor("slack-ctx", () => $"SlackWeb isGroup={individual.ToString().ToLowerInvariant()} (header sigil)");
        return individual;
    }
    /// <summary>
    /// The chat name is the page title with the Slack suffix removed. It is rejected when only the
    /// app name remains, and then combined with the chat address.
    /// </summary>
    public string MemoryChatName(ProviderRead read) => ChatEvidence.WithChatAddress(read, MemoryChatEvidence.UnlessAppName(ChatEvidence.PageTitle(read) is { } title ? SlackContextProvider.WithoutSlackName(title) : null, read, ["Slack"]));
    public string MemoryChatPerson(ProviderRead read) => SlackContextProvider.Person(read, MemoryChatName(read));
    public bool MemoryChatIsBot(ProviderRead read)
    {
        // The bot check depends on the person name, which is itself derived from the chat name
        // above.
        var person = MemoryChatPerson(read);
        return SlackContextProvider.MarksBot(read, person);
    }
}

/// <summary>Removes list glyphs Slack draws from the private-use area.</summary>
/// <remarks>A line whose first character after its indentation is a private-use glyph loses that glyph and the indentation following it; every other line is returned untouched.</remarks>
internal static partial class SlackRichText
{
    internal static string WithoutUnrenderableListMarker(string value)
    {
        // This fast path returns the same string instance when no code unit is in the private-use
        // range, so common text is not split or rejoined.
        if (!value.Any(IsPrivateUse)) return value;
        return string.Join("\n", SwiftText.ComponentsSeparatedByLineFeed(value).Select(line =>
        {
            var characters = SwiftText.Characters(line);
            var indent = 0;
            while (indent < characters.Length && IsIndent(characters[indent])) indent++;
            var leading = string.Concat(characters[..indent]);
            // A line made only of spaces and tabs, or one whose first non-indent character is not
            // a single private-use unit, comes back exactly as it was.
            if (indent == characters.Length || !IsPrivateUseGlyph(characters[indent])) return line;
            indent++;
            while (indent < characters.Length && IsIndent(characters[indent])) indent++;
            // The indentation before the glyph is kept, and the glyph and the spaces or tabs after
            // it are dropped. For example, two spaces, a glyph, a tab and "item" become two spaces
            // and "item".
            return leading + string.Concat(characters[indent..]);
        }));
    }

    // The cleaned text, or the original when nothing remained after cleaning.
    internal static string ApplicableFinalText(string finalText)
    {
        var cleaned = WithoutUnrenderableListMarker(finalText);
        // Text that held nothing but a glyph would clean to an empty string, so the original is
        // kept instead of sending nothing.
        return cleaned is { Length: > 0 } ? cleaned : finalText;
    }

    // Drops a leading number or list glyph together with the whitespace around it; text without either is returned unchanged.
    internal static string StrippingListMarker(this string value)
    {
        var characters = SwiftText.Characters(value);
        var range = 0;
        while (range < characters.Length && SwiftText.IsWhitespace(characters[range])) range++;
        var body = string.Concat(characters[range..]);
        // The pattern matches only ASCII digits followed by '.' or ')'. "12. x" becomes "x", while
        // "12 x" and "12x" fall through and are returned unchanged.
        if (LeadingNumber().Match(body) is { Success: true } number) range += SwiftText.Characters(number.Value).Length;
        else if (range < characters.Length && IsListMarkerGlyph(characters[range])) range++;
        else return value;
        while (range < characters.Length && SwiftText.IsWhitespace(characters[range])) range++;
        return string.Concat(characters[range..]);
    }

    // Bullet, dash and asterisk glyphs, or a private-use glyph.
    private static bool IsListMarkerGlyph(string character) => character.Length == 1 && "•◦‣·–—-*".Contains(character[0]) || IsPrivateUseGlyph(character);

    /// <summary>
    /// Requiring a single code unit limits this to U+E000 through U+F8FF. Supplementary-plane
    /// private-use characters arrive as surrogate pairs and never match.
    /// </summary>
    internal static bool IsPrivateUseGlyph(string character) => character.Length == 1 && IsPrivateUse(character[0]);
    private static bool IsPrivateUse(char unit) => unit is >= '\uE000' and <= '\uF8FF';
    private static bool IsIndent(string character) => character == " " || character == "\t";

    [GeneratedRegex(@"^[0-9]+[.)]", RegexOptions.CultureInvariant)] private static partial Regex LeadingNumber();
}
