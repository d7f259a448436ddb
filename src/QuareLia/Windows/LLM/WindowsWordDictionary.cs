
namespace QuareLia.Windows.LLM;

/// Per-language word checks through the same spell checker host that
/// drives proactive. `null` when the language has no installed checker
/// (or no name at all).
internal sealed class WindowsWordDictionary : IWordDictionary
{
    private readonly ISpellCheckerHost host;

    public WindowsWordDictionary(ISpellCheckerHost host) => this.host = host;

    public Func<string, bool>? For(string? languageName)
    {
        if (string.IsNullOrEmpty(languageName))
            return null;
        // The display name is mapped back to a code; an unknown name gives null.
        var code = LanguageDecision.Codes.FirstOrDefault(code => LanguageDecision.Name(code) == languageName);
        if (code is null)
            return null;
        var language = WindowsSpellingOracle.CheckerLanguage(code, host);
        if (language is null)
            return null; // no installed checker — don't guess
        // A word counts as known only when none of its flags is a misspelling; nothing is ignored
        // here.
        return word => host.Check(language, word, Array.Empty<string>())
            .All(issue => !WindowsSpellingOracle.IsMisspelling(issue, word, Array.Empty<string>()));
    }
}
