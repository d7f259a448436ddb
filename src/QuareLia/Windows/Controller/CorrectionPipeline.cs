namespace QuareLia.Windows.Controller;

using QuareLia.Windows.Monitoring;

public sealed class CorrectionPipeline(
    IWritingContextSource source,
    ISuggestionEngine engine,
    TimeSpan? analysisDelay = null) : IDisposable
{
    private readonly IWritingContextSource source = source;
    private readonly ISuggestionEngine engine = engine;
    private readonly TimeSpan analysisDelay = analysisDelay ?? DefaultAnalysisDelay;
    private CancellationTokenSource? cancellation;
    private long generation;
    /// <summary>
    /// The paragraph text last sent for analysis. The same text is not analysed again until
    /// <see cref="Cancel"/> clears it; a changed paragraph still analyses.
    /// </summary>
    private string? lastAnalyzedText;

    public bool InFlight { get; private set; }

    public event Action<ParagraphEdit>? ResultReady;
    /// <summary>A correction the client discarded after the model had done the work.</summary>
    public event Action<string, string>? Discarded;

    /// <summary>
    /// Raised when a current request ends without delivering a correction: the request's terminal
    /// result, and whether the live text was validated against the analysed draft.
    /// </summary>
    public event Action<CompletionResult, bool>? NoResult;

    public async Task ScheduleAnalyzeAsync(
        WritingContext context, string? modelText = null)
    {
        var text = context.Paragraph.ParagraphText;
        // An unchanged paragraph is not re-sent, so repeated context reads do not restart
        // analysis; Cancel clears this so the same text can be analysed again.
        if (!context.IsCorrectionEligible || text == lastAnalyzedText) return;
        // Every newer request bumps the generation, and a request checks it after each await, so
        // only the latest can publish or clear InFlight.
        generation++;
        var requestGeneration = generation;
        cancellation?.Cancel();
        cancellation?.Dispose();
        var requestCancellation = new CancellationTokenSource();
        cancellation = requestCancellation;
        var token = requestCancellation.Token;
        lastAnalyzedText = text;
        InFlight = true;
        var delivered = false;
        var terminalResult = CompletionResult.NotQueried;
        var terminalValidated = false;
        DebugLog.Suggestions(() => $"correction triggered: draftLen={text.Length} contextLen={context.Context.Length}");
        DebugLog.Context(() => $"correction context extracted: contextLen={context.Context.Length} draftLen={text.Length}");
        DebugLog.Chunked(DebugLog.Group.Context, "correction draft", () => text);
        DebugLog.Chunked(DebugLog.Group.Context, "correction windowContext", () => context.Context);
        try
        {
            // The model text defaults to the paragraph text when the caller supplies none.
            var request = new CorrectionAnalysisRequest(requestGeneration, context)
            { ModelText = modelText ?? text };
            await Task.Delay(analysisDelay, token);
            var result = await engine.AnalyzeAsync(request, token);
            terminalResult = result;
            // Checked again after the model call because Cancel or a newer request may have run
            // while it awaited.
            if (token.IsCancellationRequested || requestGeneration != generation) return;
            // A non-empty result that is not a plain paragraph is never delivered.
            if (!result.IsEmpty && !WritingContext.IsPlainParagraph(result.FinalText)) return;
            // The field is read again after analysis because the user may have edited or moved
            // while the model ran.
            var live = await source.ReadAsync(token);
            if (token.IsCancellationRequested || requestGeneration != generation) return;
            // Missing live context or a different field is a failed request, not permission to
            // ignore drift.
            if (live is null || live.Snapshot.Field != context.Snapshot.Field)
            {
                // The model did the work and the field changed. Silence here is what `Discarded`
                // exists to avoid: the next attempt re-reads the field and leaves no trace of why.
                if (result.SuggestionId is { } discarded) Discarded?.Invoke(discarded, "canceled");
                return;
            }
            if (!CorrectionPresentationPolicy.StillAnalysed(context, live))
            {
                if (result.SuggestionId is { } discarded) Discarded?.Invoke(discarded, "stale_input");
                return;
            }
            // From here on the live text is known to match the analysed draft, which NoResult
            // reports to its listener.
            terminalValidated = true;
            // An empty result or an unchanged paragraph counts as no result, not as a correction.
            if (result.IsEmpty || result.FinalText == text) return;
            delivered = true;
            ResultReady?.Invoke(new ParagraphEdit(request, result.FinalText, result.Corrections,
                result.SuggestionId));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception exception)
        {
            DevelopmentDiagnostics.Error("correction.pipeline", "analysis_failed",
                $"error={exception.GetType().Name} at={exception.TargetSite?.DeclaringType?.Name}.{exception.TargetSite?.Name}");
        }
        finally
        {
            // A superseded request must not clear the newer request's flag or its token source.
            if (requestGeneration == generation)
            {
                InFlight = false;
                cancellation = null;
            }
            requestCancellation.Dispose();
            // Raised only for the current request, so a superseded one never reports a missing
            // result.
            if (!delivered && requestGeneration == generation) NoResult?.Invoke(terminalResult, terminalValidated);
        }
    }

    public void Cancel()
    {
        // Invalidate synchronously so an in-flight request cannot publish after a new context.
        generation++;
        cancellation?.Cancel();
        cancellation?.Dispose();
        cancellation = null;
        lastAnalyzedText = null;
        InFlight = false;
    }

    public void Dispose() => Cancel();

    internal static readonly TimeSpan DefaultAnalysisDelay = TimeSpan.Zero;
}
