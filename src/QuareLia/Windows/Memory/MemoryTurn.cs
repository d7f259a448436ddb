namespace QuareLia.Windows.Memory;

/// <summary>
/// FromUser marks turns the person sent, not received ones.
/// </summary>
internal readonly record struct MemoryTurn(string Sender, string Text, bool FromUser);
