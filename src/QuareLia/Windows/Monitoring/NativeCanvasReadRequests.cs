namespace QuareLia.Windows.Monitoring;

/// <summary>
/// Request revisions for native rich-document draft reads.
/// </summary>
internal static class NativeCanvasReadRequests
{
    private static long revision;
    private static long attempted;
    private static long requestedAt;
    private static int active;
    // A selector can retain the source and add one selection-settled request.
    // It never lengthens into an unbounded opportunistic-drift sequence.
    private static readonly object driftSync = new();
    private static long driftSource;
    private static long driftExtra;
    // Bounded preflight attempts for one request.
    internal const int PreflightAttempts = 3;
    private static long preflightRevision;
    private static int preflightDeclines;

    internal static void Request(bool paragraphBreak = false)
    {
        long n = Interlocked.Increment(ref revision);
        Interlocked.Exchange(ref requestedAt, Environment.TickCount64);
        // A paragraph break marks the new revision as already attempted, so it does not become
        // pending.
        if (paragraphBreak) Interlocked.Exchange(ref attempted, n);
    }

    /// <summary>
    /// A request stays pending for at most 10 seconds after the latest request time, even if never
    /// attempted.
    /// </summary>
    internal static bool Pending =>
        Interlocked.Read(in revision) != Interlocked.Read(in attempted)
        && Environment.TickCount64 - Interlocked.Read(in requestedAt) <= 10_000;

    internal static bool Preparing => Pending || Volatile.Read(in active) != 0;

    // Give native input time to settle before examining stable host state.
    internal static long Ready =>
        Pending && Environment.TickCount64 - Interlocked.Read(in requestedAt) >= 180
        && KeystrokeInterceptor.SinceLastKeyDown >= TimeSpan.FromMilliseconds(180)
            ? Interlocked.Read(in revision) : 0;

    internal static void Attempted(long request) => Interlocked.Exchange(ref attempted, request);

    // Allow one already-scheduled surface catch-up request for the same source.
    internal static bool RequestAfterCaretDrift(long request)
    {
        lock (driftSync)
        {
            // Each source request gets one extra drift request; the extra itself can never spawn
            // another.
            if (request == driftSource || request == driftExtra) return false;
            driftSource = request;
            // The extra request advances the shared revision, so it also supersedes any other
            // pending request.
            driftExtra = Interlocked.Increment(ref revision);
            Interlocked.Exchange(ref requestedAt, Environment.TickCount64);
            return true;
        }
    }

    // Retries stop once the count reaches PreflightAttempts. A new request resets the count.
    internal static bool MayRetryPreflight(long request)
    {
        // Switching to a different request resets the decline count; with 3 attempts the third
        // call returns false.
        if (Interlocked.Exchange(ref preflightRevision, request) != request)
            Volatile.Write(ref preflightDeclines, 0);
        return Interlocked.Increment(ref preflightDeclines) < PreflightAttempts;
    }

    internal static void CaptureStarted() => Volatile.Write(ref active, 1);
    internal static void CaptureFinished() => Volatile.Write(ref active, 0);
}
