namespace QuareLia.Windows.Memory;

internal sealed partial class MemoryStore : IDisposable
{
}
