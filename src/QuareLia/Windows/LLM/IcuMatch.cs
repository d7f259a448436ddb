namespace QuareLia.Windows.LLM;

/// <summary>
/// One regex match with its source indices, so rules can ask "did the user type
/// this" of arbitrary text without knowing whether earlier corrections changed
/// its length. Group ranges are UTF-16 units matching the input string, in the
/// engine's own <c>`Value`</c>/<c>`Index`</c>/<c>`Length`</c> semantics.
/// </summary>
internal readonly record struct IcuMatch(
    int Index,
    int Length,
    IReadOnlyList<(int Index, int Length)?> Groups)
{
    internal int End => Index + Length;

    /// <summary>Group 1..n, or null when the group did not participate.</summary>
    internal string? Group(string text, int number)
    {
        // Groups are numbered from 1, so group n is stored at index n - 1; 0 or a number past the
        // count throws.
        var range = Groups[number - 1];
        // A group that did not take part in the match gives null, not an empty string.
        return range is { } r ? text.Substring(r.Index, r.Length) : null;
    }
}
