/*
 * Nested enums that label edits, merges, request uses, stand actions, pairing steps and token
 * kinds for the partial MemoryText class; the file holds no logic.
 */
using System.Text.RegularExpressions;

namespace QuareLia.Windows.Memory;

// Text pairing and normalization for conversation memory.
internal static partial class MemoryText
{
    /// <summary>
    /// default(EditKind) is Same, the first member, not None; reordering members changes default
    /// values and numeric values.
    /// </summary>
    internal enum EditKind
    {
        Same,
        Edited,
        Unrelated,
        None,
    }

    internal enum MergeAction
    {
        None,
        Extend,
        Gap,
        Ignore,
    }

    /// <summary>
    /// Private, like Step, so only MemoryText code can use it.
    /// </summary>
    private enum Piece
    {
        Example,
        Edit,
        Expression,
        Loop,
        Earlier,
        Answer,
    }

    internal enum RequestUseKind
    {
        Full,
        Card,
        None,
    }

    internal enum StandAction
    {
        None,
        Extend,
        Ignore,
        Gap,
        New,
        Repair,
        ClearUnreadRow,
        ClearDraft,
        ClearWrongChat,
    }

    private enum Step
    {
        Match,
        Edit,
        Deleted,
        Newest,
        Sender,
    }

    internal enum TokenKind
    {
        Word,
        Emoji,
        Char,
    }
}
