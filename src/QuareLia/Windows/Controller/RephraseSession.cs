/*
 * Tracks rephrase requests for one writing context. Each Begin issues a new id and cancellation
 * token and cancels the previous one. Callers check Owns with a result's id to drop stale or
 * cancelled responses, and Dispose cancels whatever is outstanding.
 */
using QuareLia.Windows.LLM;
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.Controller;

internal sealed class RephraseSession : IDisposable
{
    private CancellationTokenSource? request;
    private long nextId;

    internal RephraseSession(WritingContext origin)
    {
        Origin = origin;
        Visible = RephrasePresentationPolicy.VisibleInputOf(origin);
    }

    internal WritingContext Origin { get; }
    internal long ActiveRequestId { get; private set; }
    internal RephraseSelection? Selection { get; init; }
    internal RephrasePresentationPolicy.VisibleInput? Visible { get; }
    internal string VisibleText => Visible?.Text ?? Origin.Paragraph.ParagraphText;

    internal (RephraseAnalysisRequest Request, CancellationToken Cancel) Begin(
        RephraseMode mode,
        string? instructions = null)
    {
        request?.Cancel();
        request?.Dispose();
        request = new CancellationTokenSource();
        // The first Begin yields id 1, so the initial ActiveRequestId of 0 matches no issued
        // request.
        ActiveRequestId = Interlocked.Increment(ref nextId);
        return (new(
            ActiveRequestId,
            Origin,
            mode,
            instructions,
            Visible?.Text,
            Visible?.RequiresHostRepair == true,
            Selection is null ? RephraseScope.WholeParagraph : RephraseScope.ExplicitSelection),
            request.Token);
    }

    /// <summary>
    /// Returns false for any superseded id, and after Dispose, because request is then null and
    /// null == false is false.
    /// </summary>
    internal bool Owns(long requestId) => requestId == ActiveRequestId && request?.IsCancellationRequested == false;

    public void Dispose()
    {
        request?.Cancel();
        request?.Dispose();
        request = null;
    }
}
