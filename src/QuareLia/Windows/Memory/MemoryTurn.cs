namespace QuareLia.Windows.Memory;

/// <summary>
/// FromUser marks turns the person sent, not received ones.
/// </summary>
internal readonly record struct MemoryTurn(string Sender, string Text, bool FromUser)
{
    /// <summary>The turn's key: its sender and text as <see cref="MemoryText.TurnKey"/> writes them.</summary>
    internal string Key => MemoryText.TurnKey(Sender, Text);
}
