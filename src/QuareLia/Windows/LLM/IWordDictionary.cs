namespace QuareLia.Windows.LLM;

/// A per-language "is this a word" check; null when the language has none.
internal interface IWordDictionary
{
    Func<string, bool>? For(string? languageName);
}
