namespace QuareLia.Windows.Controller;

/// <summary>
/// Verdict on whether a suggestion still matches the text it was made for.
/// </summary>
internal enum ContentVerdict
{
    Matches,
    Diverged,
    /// <summary>
    /// The draft was emptied, as after a send.
    /// </summary>
    DraftCleared,
    /// <summary>
    /// The comparison is unverifiable, not unmatched.
    /// </summary>
    Inconclusive,
}

/// <summary>The comparison key and verdict for a submission.</summary>
internal readonly record struct ContentCheck(
    ContentVerdict Verdict, string LiveKey, string OrigKey,
    bool ScopeToParagraph);
