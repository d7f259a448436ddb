namespace QuareLia.Windows.Memory;


/// <summary>
/// One past suggestion, for the rows under the memory card.
/// </summary>
internal sealed record MemorySuggestionSummary(
	long Id,
	string Suggested,
	double ShownAt,
	string Outcome,
	string? Title,
	string? PlaceName,
	MemoryUsed Used);
