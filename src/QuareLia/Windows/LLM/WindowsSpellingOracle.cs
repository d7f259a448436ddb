
/*
 * Decides whether a reply has a real misspelling. It takes the language recognized on the whole
 * text, maps it to an installed checker language, runs the host's checker and filters the flagged
 * ranges. The word dictionary reuses the static language mapping and issue filter.
 */
namespace QuareLia.Windows.LLM;

/// Which language's checker runs against a reply: the language detected
/// on the full text.
internal sealed class WindowsSpellingOracle : ISpellingOracle
{
    private readonly ILanguageRecognizer recognizer;
    private readonly ISpellCheckerHost host;

    public WindowsSpellingOracle(ILanguageRecognizer recognizer, ISpellCheckerHost host)
    {
        this.recognizer = recognizer;
        this.host = host;
    }

    public bool HasMisspelling(string text, IReadOnlyList<string> ignoredWords)
    {
        var language = CheckerLanguage(recognizer.Recognize(text).Dominant, host);
        if (language is null)
        {
            DebugLog.Suggestions(() => "proactive spell-check: no installed checker for the reply's language");
            return false; // unknown, not proof — the caller may offer the text
        }
        // Returns true as soon as any flagged range qualifies.
        return host.Check(language, text, ignoredWords).Any(issue => IsMisspelling(issue, text, ignoredWords));
    }

    /// A flagged word counts unless it is among the ignored words, a trailing
    /// possessive set aside.
    internal static bool IsMisspelling(
        SpellingIssue issue,
        string text,
        IReadOnlyList<string> ignoredWords)
    {
        // Only flags with GetSuggestions or Change count; all other actions are ignored.
        if (issue.Action is not (SpellingAction.GetSuggestions or SpellingAction.Change))
            return false;
        // Clamping keeps Substring in range when a flag runs past the text. For example, with a
        // text length of 5, Start 7 and Length 3, the word becomes empty.
        var start = Math.Clamp(issue.Start, 0, text.Length);
        var word = text.Substring(start, Math.Clamp(issue.Length, 0, text.Length - start));
        // Strips a straight or curly possessive, so "QuareLia's" matches an ignored "QuareLia",
        // case-insensitively.
        if (word.EndsWith("'s", StringComparison.OrdinalIgnoreCase) ||
            word.EndsWith("’s", StringComparison.OrdinalIgnoreCase))
            word = word[..^2];
        return ignoredWords.Contains(word, StringComparer.OrdinalIgnoreCase) is false;
    }

    internal static string? CheckerLanguage(string? detected, ISpellCheckerHost host)
    {
        // With no detected language, this uses the first user language the host supports.
        if (string.IsNullOrEmpty(detected))
            return host.UserLanguages.FirstOrDefault(host.IsSupported);
        var language = PrimarySubtag(detected);
        // Checks in order of preference: a supported user language with the same primary subtag,
        // then the bare subtag, then any supported tag with that subtag. For example, "en-GB" with
        // user languages "de-DE" and "en-US" gives "en-US".
        return host.UserLanguages.FirstOrDefault(tag => PrimarySubtag(tag) == language && host.IsSupported(tag))
               ?? (host.IsSupported(language) ? language : null)
               ?? host.SupportedLanguages.FirstOrDefault(tag => PrimarySubtag(tag) == language);
    }

    /// <summary>
    /// The primary subtag is the text before the first '-' or '_', lowercased, so "pt_BR" becomes
    /// "pt".
    /// </summary>
    private static string PrimarySubtag(string tag) =>
        (tag.IndexOfAny([
                '-', '_'
            ]) < 0 ? tag : tag[..tag.IndexOfAny([
                '-', '_'
            ])]).ToLowerInvariant();

    private const char RightSingleQuote = '’';
}
