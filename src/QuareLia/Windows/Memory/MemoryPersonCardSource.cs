using System.Collections.Generic;


namespace QuareLia.Windows.Memory;


/// <summary>
/// One person's facts, gathered for that person's card and nothing else.
/// </summary>
internal sealed record MemoryPersonCardSource(
	long PersonId,
	string? Name,
	IReadOnlyList<MemoryAlias> Aliases,
	int Messages,
	int PrivateConversations,
	IReadOnlyDictionary<string, string> User,
	IReadOnlyList<string> OwnTexts,
	IReadOnlyList<string> Phrases);
