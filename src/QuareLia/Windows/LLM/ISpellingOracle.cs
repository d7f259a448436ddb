namespace QuareLia.Windows.LLM;

/// Whether a reply holds a misspelling, the ignored words set aside.
internal interface ISpellingOracle
{
    bool HasMisspelling(string text, IReadOnlyList<string> ignoredWords);
}
