using QuareLia.Windows.LLM;
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.Controller;

/// <summary>How an accept press left the controller.</summary>
internal enum AcceptExit
{
    /// <summary>The accepted text is being written into the field.</summary>
    WriteStarted,
}

/// <summary>
/// The bookkeeping of a Tab accept: what it counts, and whether a declined write gives the key
/// back to the field.
/// </summary>
internal static class TabApplyPolicy
{
    /// <summary>What an accept records.</summary>
    /// <param name="ResetsSuppression">The ignore streak and the accept cooldown start over.</param>
    /// <param name="RecordsAccepted">The accept is reported with the characters it saved.</param>
    internal readonly record struct Bookkeeping(bool ResetsSuppression, bool RecordsAccepted);

    /// <summary>
    /// A started write is an accept. Spelling fixes alone, with no ghost text, keep the ignore
    /// streak: corrections count their own streak.
    /// </summary>
    internal static Bookkeeping Accounting(AcceptExit exit, bool issues, bool ghostShown) =>
        exit == AcceptExit.WriteStarted
            ? new(ghostShown || !issues, true)
            : new(false, false);

    /// <summary>Only a write that left the field untouched hands Tab back to it.</summary>
    internal static bool ReplaysTab(EditOutcome outcome) => outcome == EditOutcome.Rejected;

    /// <summary>
    /// The characters the user did not have to type: the ghost text written, or for a paragraph
    /// rewrite the changed run between the unchanged start and end.
    /// </summary>
    internal static int SavedCharacters(string type, string finalText, string ghost, string original)
    {
        if (ghost.Length > 0 && type is "completion" or "proactive")
            return SwiftText.Count(ghost);
        var prefix = 0;
        while (prefix < finalText.Length && prefix < original.Length && finalText[prefix] == original[prefix])
            prefix++;
        var suffix = 0;
        while (suffix < finalText.Length - prefix && suffix < original.Length - prefix
            && finalText[^(suffix + 1)] == original[^(suffix + 1)])
            suffix++;
        return SwiftText.Count(finalText[prefix..(finalText.Length - suffix)]);
    }
}
