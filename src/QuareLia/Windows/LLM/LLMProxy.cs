/*
 * Sends suggestion requests and usage signals to a web proxy over HTTP, each with a bearer token
 * from the token delegate, and keeps a daily or monthly usage cap that is loaded from and saved to
 * a cap store. Each suggestion id that is handed out is held with its hand-out time and bearer
 * until an event, an accept or a discard settles it. A single background sweep sends a
 * "discarded"/"canceled" event for ids left unsettled past the timeout. Event sends are chained
 * into one task that callers can await through PendingEvents. FlushUnreported retires the tracker,
 * so later hand-outs are ignored and every remaining id is discarded at once.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using QuareLia.Windows.Controller;
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.LLM;

/// <summary>
/// Only Content and Usage are required; the other fields default to null or false.
/// </summary>
internal sealed record ProxyReply(
    string Content,
    SuggestionUsage Usage,
    string? SuggestionId = null,
    string? WebsiteAnchor = null,
    bool WebsiteUnchanged = false,
    string? CompletionShape = null);

internal sealed partial class LLMProxy : IDisposable
{
    private readonly Func<bool, string?, Task<bool>>? authorize;
    /// <summary>
    /// With no authorize delegate, every check passes.
    /// </summary>
    internal Task<bool> AuthorizeAsync(bool cached, string? feature = null) =>
        authorize?.Invoke(cached, feature) ?? Task.FromResult(true);
    private readonly Action<FreeQuota, string>? receiveQuota;
    private readonly Func<string?, bool>? allowsResult;
    /// <summary>
    /// With no delegate, any id, including null, is allowed.
    /// </summary>
    internal bool AllowsResult(string? id) => allowsResult?.Invoke(id) ?? true;
    private readonly ConcurrentDictionary<string, CancellationTokenSource> pending = new();
    private readonly Uri endpoint;
    private readonly Uri appliedEndpoint;
    private readonly HttpClient http;
    private readonly Func<bool, Task<string?>> token;
    private readonly Func<DateTimeOffset> now;
    private readonly TimeSpan timeout;

    private readonly CapStore? capStore;
    private readonly string? userId;
    private readonly bool ownsHttpClient;
    private readonly Func<bool>? freePlan;
    private readonly Lock capLock = new();
    /// <summary>
    /// Read and written under capLock and seeded from the cap store in the constructor.
    /// </summary>
    private DateTimeOffset? cappedUntil;
    private string? cappedKind;

    /// <summary>
    /// Maps a handed-out suggestion id to its hand-out time and the bearer it was fetched with, so
    /// the later event goes out under the same token; guarded by unreportedLock.
    /// </summary>
    private readonly Dictionary<string, (DateTimeOffset At, string? Bearer)> unreported = new();
    private readonly Lock unreportedLock = new();
    private readonly TimeSpan unreportedResultTimeout;
    private readonly ConnectionWarmUp? connectionWarm;
    /// <summary>
    /// Keeps at most one sweep loop running at a time.
    /// </summary>
    private bool unreportedSweepScheduled;
    private bool retired;
    /// <summary>
    /// Combined task of every tracked event send.
    /// </summary>
    private Task eventWork = Task.CompletedTask;

    internal event Action<CapInfo?>? CapChanged;

    internal LLMProxy(
        Uri baseUri,
        HttpClient http,
        Func<bool, Task<string?>> token,
        Func<DateTimeOffset>? now = null,
        TimeSpan? timeout = null,
        string? userId = null,
        CapStore? capStore = null,
        bool ownsHttpClient = false,
        Func<bool, string?, Task<bool>>? authorize = null,
        Action<FreeQuota, string>? receiveQuota = null,
        Func<string?, bool>? allowsResult = null,
        TimeSpan? unreportedResultTimeout = null,
        ConnectionWarmUp? connectionWarm = null,
        Func<bool>? freePlan = null)
    {
        this.connectionWarm = connectionWarm;
        this.freePlan = freePlan;
        this.unreportedResultTimeout = unreportedResultTimeout ?? TimeSpan.FromSeconds(10);
        endpoint = new(new Uri(baseUri.AbsoluteUri.TrimEnd('/') + "/"), "llm/suggestions");
        appliedEndpoint = new(new Uri(baseUri.AbsoluteUri.TrimEnd('/') + "/"), "llm/applied");
        this.authorize = authorize;
        this.receiveQuota = receiveQuota;
        this.allowsResult = allowsResult;
        this.http = http;
        this.token = token;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        this.timeout = timeout ?? TimeSpan.FromSeconds(30);
        this.userId = userId;
        this.capStore = capStore;
        this.ownsHttpClient = ownsHttpClient;
        // A null store or no saved cap leaves both cap fields null.
        var cap = capStore?.Load(userId, this.now());
        cappedUntil = cap?.ResetsAt;
        cappedKind = cap?.Kind;
    }

    internal async Task RecordAcceptedAsync(string type, int savedCharacters, string? suggestionId = null)
    {
        // Settling first keeps the sweep from later reporting an accepted suggestion as discarded.
        if (suggestionId is not null)
            SettleWithoutEvent(suggestionId);
        // With no token, nothing is sent. On a 401 the delegate is asked again with true, and the
        // request is repeated once.
        var bearer = await token(false);
        if (bearer is null)
            return;
        try
        {
            var status = await SendAppliedAsync(type, savedCharacters, bearer, suggestionId);
            if (status == HttpStatusCode.Unauthorized)
            {
                bearer = await token(true);
                if (bearer is not null)
                    status = await SendAppliedAsync(type, savedCharacters, bearer, suggestionId);
            }
            // The logged status is that of the last attempt.
            DevelopmentDiagnostics.NoticeLine(
                $"accept signal sent [{type}] " +
                $"savedChars={Math.Clamp(savedCharacters, 0, 20000)} " +
                $"status={(int)status}");
        }
        catch (Exception exception) when (
            exception is HttpRequestException
            or ObjectDisposedException
            or TaskCanceledException)
        {
            // Only these three exception types are swallowed; any other exception reaches the
            // caller.
            DevelopmentDiagnostics.Skipped(
                "suggestion.accepted",
                "send_failed",
                $"error={exception.GetType().Name}");
        }
    }

    private async Task<HttpStatusCode> SendAppliedAsync(
        string type,
        int savedCharacters,
        string bearer,
        string? suggestionId)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, appliedEndpoint);
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        var body = JsonSerializer.Serialize(
            new AppliedSignal(type, Math.Clamp(savedCharacters, 0, 20000), suggestionId),
            SuggestionJsonContext.Default.AppliedSignal);
        message.Content = new StringContent(body, Encoding.UTF8, "application/json");
        connectionWarm?.NoteSent();
        using var response = await http.SendAsync(message);
        return response.StatusCode;
    }

    internal void LiftCap()
    {
        lock (capLock)
        {
            // Returns early when no cap is set, so CapChanged is not raised for nothing.
            if (cappedUntil is null && cappedKind is null)
                return;
            cappedUntil = null;
            cappedKind = null;
            capStore?.Save(userId, null, false);
            // Raised while capLock is still held.
            CapChanged?.Invoke(null);
        }
    }

    internal async Task<ProxyReply?> SuggestAsync(SuggestionRequest request, CancellationToken tokenValue) =>
        (await SuggestOutcomeAsync(request, tokenValue)).Item1;

    /// <summary>
    /// Returns the status and body without throwing on error statuses; the token cancels both the
    /// send and the body read.
    /// </summary>
    private async Task<(HttpStatusCode Status, string Body)> SendAsync(
        SuggestionRequest value, string? bearer, CancellationToken tokenValue)
    {
        var started = Stopwatch.GetTimestamp();
        using var message = new HttpRequestMessage(HttpMethod.Post, endpoint);
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        var body = JsonSerializer.Serialize(value, SuggestionJsonContext.Default.SuggestionRequest);
        message.Content = new StringContent(body, Encoding.UTF8, "application/json");
        connectionWarm?.NoteSent();
        using var response = await http.SendAsync(message, tokenValue);
        var responseBody = await response.Content.ReadAsStringAsync(tokenValue);
        var elapsed = (int)Math.Round(Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        if (response.IsSuccessStatusCode)
            DevelopmentDiagnostics.NoticeLine($"suggestion via web proxy ← ok ({elapsed}ms, {responseBody.Length} chars)");
        else if (response.StatusCode == HttpStatusCode.TooManyRequests)
            DevelopmentDiagnostics.NoticeLine($"proxy suggest over cap (429) ({elapsed}ms)");
        else
            DevelopmentDiagnostics.ErrorLine($"proxy suggest HTTP {(int)response.StatusCode} ({elapsed}ms)");
        return (response.StatusCode, responseBody);
    }

    /// <summary>
    /// Returns true only for a cap of "daily" or "monthly" whose code is not the free monthly
    /// limit. Malformed JSON gives false instead of throwing.
    /// </summary>
    private bool TryReadCap(string body, out CapInfo? info)
    {
        info = null;
        try
        {
            var response = JsonSerializer.Deserialize(body, SuggestionJsonContext.Default.CapResponse);
            // A body with this code is never read as a cap here, even if it also names a cap kind.
            if (response?.Code == "FREE_MONTHLY_LIMIT_REACHED")
                return false;
            if (response?.Cap is not ("daily" or "monthly"))
                return false;
            // A missing or unparsable reset time falls back to one hour from now.
            var resetsAt = DateTimeOffset.TryParse(response.ResetsAt, out var parsed)
                ? parsed
                : now().AddHours(1);
            info = new CapInfo(response.Cap, resetsAt);
            DevelopmentDiagnostics.State("suggestion.quota", "capped", $"resetsAt={resetsAt:O}");
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    internal async Task RecordEventAsync(string suggestionId, string eventName, string? reason = null)
    {
        if (suggestionId is null)
            return;
        string? bearer;
        // Removing the id also stops the sweep from discarding it. If the id is no longer tracked,
        // the non-forced token is used instead.
        lock (unreportedLock)
            bearer = unreported.Remove(suggestionId, out var handedOut) ? handedOut.Bearer : null;
        bearer ??= await token(false);
        if (bearer is null)
            return;
        await SendEventAsync(suggestionId, eventName, reason, bearer);
    }

    /// <summary>
    /// The response is ignored, and network, cancellation and disposal errors are swallowed, so an
    /// event send never fails its caller.
    /// </summary>
    private async Task SendEventAsync(string suggestionId, string eventName, string? reason, string? bearer)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(endpoint, "events"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            request.Content = new StringContent(
                JsonSerializer.Serialize(new SuggestionEvent(suggestionId, eventName, reason), SuggestionJsonContext.Default.SuggestionEvent),
                Encoding.UTF8,
                "application/json");
            connectionWarm?.NoteSent();
            using var response = await http.SendAsync(request);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException or ObjectDisposedException)
        {
        }
    }

    private void HandedOut(string id, string? bearer)
    {
        if (id is null)
            return;
        lock (unreportedLock)
        {
            if (retired)
                return;
            // A repeated id overwrites its entry and restarts its timeout.
            unreported[id] = (now(), bearer);
            if (unreportedSweepScheduled)
                return;
            unreportedSweepScheduled = true;
        }
        // Started outside the lock and not awaited; the flag set above keeps a second loop from
        // starting.
        _ = SweepUnreportedAsync();
    }

    internal void SettleWithoutEvent(string id)
    {
        lock (unreportedLock)
            unreported.Remove(id);
    }

    internal void DiscardNow(string? id, string reason)
    {
        if (id is null)
            return;
        (DateTimeOffset At, string? Bearer) handedOut;
        lock (unreportedLock)
            if (!unreported.Remove(id, out handedOut))
                return;
        Track(SendEventAsync(id, "discarded", reason, handedOut.Bearer));
    }

    internal Task FlushUnreported()
    {
        KeyValuePair<string, (DateTimeOffset At, string? Bearer)>[] outstanding;
        lock (unreportedLock)
        {
            // Set under the same lock as the snapshot, so a concurrent HandedOut cannot add an id
            // after the clear.
            retired = true;
            outstanding = unreported.ToArray();
            unreported.Clear();
        }
        // These sends are returned to the caller rather than tracked in eventWork.
        return Task.WhenAll(outstanding.Select(pair =>
            SendEventAsync(pair.Key, "discarded", "canceled", pair.Value.Bearer)));
    }

    // One wake for the whole outstanding map instead of a timer per suggestion.
    private async Task SweepUnreportedAsync()
    {
        while (true)
        {
            // Each cycle waits the full timeout, so an entry can wait almost twice as long. With
            // 10s, an id added at t=1 is not stale at the t=10 wake (cutoff 0) and goes out at
            // t=20.
            await Task.Delay(unreportedResultTimeout);
            KeyValuePair<string, (DateTimeOffset At, string? Bearer)>[] stale;
            bool finished;
            lock (unreportedLock)
            {
                var cutoff = now() - unreportedResultTimeout;
                stale = [.. unreported.Where(pair => pair.Value.At <= cutoff)];
                foreach (var pair in stale)
                    unreported.Remove(pair.Key);
                // The flag is cleared under the same lock, so the next HandedOut after an exit
                // starts a fresh loop.
                finished = retired || unreported.Count == 0;
                if (finished)
                    unreportedSweepScheduled = false;
            }
            // Sends go out after the lock is released.
            foreach (var pair in stale)
                Track(SendEventAsync(pair.Key, "discarded", "canceled", pair.Value.Bearer));
            if (finished)
                return;
        }
    }

    private void Track(Task send)
    {
        lock (unreportedLock)
            eventWork = eventWork.IsCompleted ? send : Task.WhenAll(eventWork, send);
    }

    /// <summary>
    /// Sends tracked after this read are not part of the returned task.
    /// </summary>
    internal Task PendingEvents
    {
        get
        {
            lock (unreportedLock)
                return eventWork;
        }
    }

    public void Dispose()
    {
        // The client is disposed only when owned. Running sweeps and sends are not stopped here.
        if (ownsHttpClient)
            http.Dispose();
    }
}
