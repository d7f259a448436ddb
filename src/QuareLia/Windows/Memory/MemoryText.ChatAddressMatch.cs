/*
 * Declares a record that pairs a string key with an optional ChatKind.
 */
namespace QuareLia.Windows.Memory;

internal static partial class MemoryText
{
    internal sealed record ChatAddressMatch(string Key, ChatKind? Kind);
}
