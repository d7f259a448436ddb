using System.Text.Json;

namespace QuareLia.Windows.Memory;

internal static partial class MemoryText
{
    /// <summary>
    /// The other lines a chat line is paired with, and whether it is the
    /// user's own.
    /// </summary>
    internal sealed record ChatTwin(IReadOnlyList<string> Others, bool UserLine);

    internal sealed class SendOrigin
    {
        public SendOrigin(string key, IReadOnlyList<string> turns)
        {
            Key = key;
            // Order keeps the given list as is, so later changes to that list show through here.
            Order = turns;
            // Turns is an ordinal set built from the same list as Order, so a turn listed twice
            // appears twice in Order but once in Turns, and membership tests are case-sensitive.
            Turns = turns.ToHashSet(StringComparer.Ordinal);
            // Place and Account start empty rather than null unless set by an initializer.
            Place = string.Empty;
            Account = string.Empty;
        }

        /// <summary>
        /// Key stays settable after construction, unlike Order and Turns.
        /// </summary>
        internal string Key { get; set; }

        internal IReadOnlyList<string> Order { get; }

        internal IReadOnlySet<string> Turns { get; }

        internal string Place { get; init; }

        internal string Account { get; init; }

        internal long? ConversationId { get; set; }

        /// <summary>
        /// Whether a line at this position of a view that lines up with nothing could be what the send
        /// added: a position past every turn the send saw.
        /// </summary>
        internal bool WasPlausibleGap(int index) => index >= Order.Count;
    }

    internal readonly record struct Expression(string Phrase, int Count, double Score);

    internal readonly record struct StyleStats(string Emoji);

    internal sealed record ChoosePlace(string Key, string Name, bool Excluded, double? LastSeen);

    internal sealed record ChooseRow(string Key, string Name, bool Excluded);

    internal readonly record struct Loop(string Kind, string Text, int AgeDays);

    internal sealed class Fit
    {
        internal List<(string, string)> Examples { get; init; } = [];

        internal List<(string, string)> Edits { get; init; } = [];

        internal List<string> Expressions { get; init; } = [];

        internal List<Loop> OpenLoops { get; init; } = [];

        internal List<string> Earlier { get; init; } = [];

        internal List<(string, string)> UsualAnswers { get; init; } = [];
    }

    /// <summary>
    /// FitIndices holds one list of ints for each list in Fit, under the same names.
    /// </summary>
    internal sealed class FitIndices
    {
        internal List<int> Examples { get; init; } = [];

        internal List<int> Edits { get; init; } = [];

        internal List<int> Expressions { get; init; } = [];

        internal List<int> OpenLoops { get; init; } = [];

        internal List<int> Earlier { get; init; } = [];

        internal List<int> UsualAnswers { get; init; } = [];
    }
}
