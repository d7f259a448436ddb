/*
 * Holds raw memory rows in settable, mutable collections and values; each list starts empty, so
 * readers can iterate it without a null check unless a caller assigns null.
 */
using System;
using System.Collections.Generic;


namespace QuareLia.Windows.Memory;


/// <summary>
/// The raw rows memory gathers from disk before it understands any of them.
/// </summary>
internal sealed class MemoryPayloadSource
{
	/// <summary>
	/// An incoming text paired with a reply, carrying a read-only list of message ids.
	/// </summary>
	internal sealed record Pair(string Incoming, string Reply, IReadOnlyList<long> MessageIds);

	internal sealed record Edit(string Suggested, string Sent, long SuggestionId);

	internal sealed record Loop(string Kind, string Text, int AgeDays, long MessageId);

	internal sealed record Line(string Text, long MessageId);



	internal List<Pair> Examples { get; set; } = new List<Pair>();

	internal List<Edit> Edits { get; set; } = new List<Edit>();

	internal List<string> Expressions { get; set; } = new List<string>();

	internal int ExpressionsBasis { get; set; }

	internal double ExpressionsBuilt { get; set; }

	internal bool UsedVectors { get; set; }

	internal List<string> OwnTexts { get; set; } = new List<string>();

	/// <summary>
	/// Keys compare ordinally, so lookups are case-sensitive and culture-independent.
	/// </summary>
	internal Dictionary<string, string> UserCard { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);

	internal List<Loop> OpenLoops { get; set; } = new List<Loop>();

	internal List<Line> Earlier { get; set; } = new List<Line>();

	internal int MessagesToPerson { get; set; }

	internal List<Pair> UsualAnswers { get; set; } = new List<Pair>();

	internal List<string> Contacts { get; set; } = new List<string>();

	/// <summary>
	/// Stays null until a caller assigns a value.
	/// </summary>
	internal long? PersonId { get; set; }
}
