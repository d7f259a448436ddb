using System.Net;
using System.Net.Http;

namespace QuareLia.Windows.LLM;

/// <summary>
/// Proactively re-establishes the HTTPS connection to the LLM host when the app has been idle, so
/// a Correct after a pause doesn't pay a fresh TCP + TLS + full HTTP-stack handshake (~0.8 s
/// observed) before its request can even be sent.
///
/// It sends the same `GET /health` <see cref="OllamaHealthMonitor"/> already sends, through the
/// same shared pooled transport: same host, same scheme, same pool key, same negotiated protocol —
/// which is what makes the socket it opens *reusable* by the request that follows.
///
/// Fire-and-forget, and holds no lock (sidecar-latency-hardening-plan.md §3). A warm-up that races
/// a user-initiated call can at worst open a connection that isn't reused; it can never block or
/// fail a caller, so it is deliberately best-effort and its response is discarded.
/// </summary>
internal sealed class ConnectionWarmUp
{
    /// <summary>
    /// Warm only if this much idle time has passed since the last request — or ever. Twenty
    /// seconds is an estimate, and the only cost of guessing wrong is one unused `/health` GET.
    /// </summary>
    internal static readonly TimeSpan AfterIdle = TimeSpan.FromSeconds(20);

    /// <summary>
    /// A warm-up belongs to a moment the user is about to need the model, so it gives up quickly
    /// rather than tie up a connection slot. This bounds the task we fire and forget.
    /// </summary>
    internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Relative, with no leading slash, so it is appended under the base path instead of replacing
    /// it.
    /// </summary>
    internal const string HealthPath = "health";

    // One never-disposed client serves every warm-up, created with Timeout as its connect timeout.
    private static readonly Lazy<HttpClient> WarmClient = new(
        () => SharedHttp.CreateClient(Timeout),
        System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

    private readonly TimeProvider clock;
    private readonly Func<Uri, CancellationToken, Task<HttpStatusCode>> send;

    // Stored as raw ticks purely so they can move through Interlocked.Read/Write: .NET guarantees
    // those are tear-free even on 32-bit, where reading a 64-bit struct field isn't, and the two
    // sides sit on different threads.
    private long lastSentAt;
    private int sentAny;                             // 0/1; int because Interlocked has no bool
    private int inFlight;

    /// <param name="send">
    /// Issues one request, returning its status code. Exists only so tests can substitute the
    /// request without mocking HttpMessageHandler — the same seam <see cref="LocalSidecarClient"/>
    /// and <see cref="OllamaHealthMonitor"/> carry. Defaults to the shared pooled client.
    /// </param>
    internal ConnectionWarmUp(TimeProvider? clock = null, Func<Uri, CancellationToken, Task<HttpStatusCode>>? send = null)
    {
        this.clock = clock ?? TimeProvider.System;
        // Method group over a static method, so the default carries no instance state and every
        // instance shares WarmClient.
        this.send = send ?? SendThroughSharedPoolAsync;
    }

    /// <summary>
    /// Records that a request just went out. Called *before* the request — warming exists to
    /// prepare for a call, so the call itself must count as activity, or every Correct would
    /// schedule a needless warm-up behind its own response.
    /// </summary>
    internal void NoteSent()
    {
        // Exchange rather than a plain store gives the atomic 64-bit write that IsIdle's
        // Interlocked.Read pairs with.
        Interlocked.Exchange(ref lastSentAt, clock.GetTimestamp());
        Volatile.Write(ref sentAny, 1);
    }

    /// <summary>
    /// No request has gone out yet (so there is no connection to re-establish), or this long has
    /// passed since one did and the connection has likely been reaped.
    /// </summary>
    internal bool IsIdle =>
        Volatile.Read(in sentAny) == 0 || clock.GetElapsedTime(Interlocked.Read(in lastSentAt)) >= AfterIdle;

    /// <summary>
    /// Fires and forgets a warm-up if the app is idle. Safe to call on every request.
    /// Returns the in-flight handshake, or null when it skipped — callers normally discard
    /// that and just ignore the result.
    /// </summary>
    internal Task? WarmIfIdle(Uri restBase)
    {
        // A null base is treated like a warm connection: nothing is sent and no state changes.
        if (restBase is null || !IsIdle)
        {
            return null;                             // still warm
        }

        // Only the caller that flips 0 to 1 fires; every concurrent caller sees 1 and skips until
        // the finally below resets it.
        if (Interlocked.CompareExchange(ref inFlight, 1, 0) != 0)
        {
            return null;                             // a handshake is already on its way; don't stack another
        }

        // Stamped now, not when the handshake completes: this is what stops a second warm-up
        // firing while this one is still resolving DNS.
        NoteSent();

        var health = new Uri(new Uri(restBase.AbsoluteUri.TrimEnd('/') + "/"), HealthPath);
        // Task.Run keeps the synchronous start of send, DNS lookup included, off the caller's
        // thread.
        return Task.Run(async () =>
        {
            string result;
            var startedAt = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                // Cancels the whole send, body drain included, once Timeout elapses; the
                // cancellation lands in the catch above as a type name.
                using var deadline = new CancellationTokenSource(Timeout);
                var status = await send(health, deadline.Token).ConfigureAwait(false);
                // Only the numeric status is kept; any status, including errors, counts as a
                // completed warm-up.
                result = ((int)status).ToString();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                result = ex.GetType().Name;          // a warm-up that errors is just a warm-up that didn't happen
            }
            finally
            {
                // Cleared in finally so a thrown or cancelled send can never leave the flag stuck
                // at 1, which would silence every later warm-up.
                Volatile.Write(ref inFlight, 0);
            }

            // Logged after the flag is cleared, so a slow or failing log call cannot delay the
            // next warm-up.
            DebugLog.Benchmark(() => "phase=connection_warm total_ms=" + DebugLog.Milliseconds(startedAt) + " status=" + result);
        });
    }

    private static async Task<HttpStatusCode> SendThroughSharedPoolAsync(Uri health, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, health);
        using var response = await WarmClient.Value.SendAsync(request, token).ConfigureAwait(false);
        // Drain the body so the connection goes back to the pool. Its contents are nobody's concern.
        await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
        return response.StatusCode;
    }
}
