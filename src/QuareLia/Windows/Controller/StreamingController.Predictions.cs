namespace QuareLia.Windows.Controller;

/// <summary>
/// Verdict on whether a suggestion still matches the text it was made for.
/// </summary>
internal enum ContentVerdict
{
    Match,
    Mismatch,
    /// <summary>
    /// The comparison is unverifiable, not unmatched.
    /// </summary>
    Inconclusive,
}

/// <summary>The comparison key and verdict for a submission.</summary>
internal readonly record struct ContentCheck(
    ContentVerdict Verdict, string LiveKey, string OrigKey,
    bool ScopeToParagraph);
