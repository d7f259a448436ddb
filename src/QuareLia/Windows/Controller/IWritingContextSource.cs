using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.Controller;

/// <summary>Reads the focused field afresh, as the pipelines do after the model answered.</summary>
public interface IWritingContextSource
{
    /// <summary>The field as it is now, or null when no writing field can be read.</summary>
    Task<WritingContext?> ReadAsync(CancellationToken token);
}
