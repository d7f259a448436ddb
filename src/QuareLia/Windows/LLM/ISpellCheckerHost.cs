namespace QuareLia.Windows.LLM;

/// The installed spell-check engines: which languages they serve and the flags they raise.
internal interface ISpellCheckerHost
{
    IReadOnlyList<string> SupportedLanguages { get; }

    IReadOnlyList<string> UserLanguages { get; }

    bool IsSupported(string languageTag);

    IReadOnlyList<SpellingIssue> Check(string languageTag, string text, IReadOnlyList<string> ignoredWords);
}
