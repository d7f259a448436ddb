/*
 * Defines the JSON shapes exchanged with a suggestion API and a service that posts a request to
 * its generate endpoint and turns the streamed reply into a sequence of SuggestionEvent objects.
 * GetSuggestionsStreamingAsync ties the caller's token to a 120-second cutoff, then hands off to
 * one of two line parsers, chosen by whether the request's Context JSON carries "curated": true.
 * Both parsers read the body line by line, remember the most recent "event: " name, and interpret
 * each following "data: " line according to that name until a terminal frame, an error frame or
 * the end of the body. Each parser ends with an empty suggestion event when it never recorded a
 * suggestion list, so consumers get at least one suggestion event whenever the response body is
 * read. Serialization goes through the source-generated SuggestionJsonContext, which uses web
 * (camelCase) defaults and omits null values when writing.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuareLia.Windows.Memory;

namespace QuareLia.Windows.LLM;

/// <summary>
/// Request body serialized for the generate endpoint; because nulls are omitted when writing, any
/// nullable property left unset is absent from the JSON rather than sent as null.
/// </summary>
public class SuggestionRequest
{
    public string Type { get; init; } = "generate";
    public string Draft { get; init; } = "";
    /// <summary>
    /// Expected to hold a JSON object as text; IsCurated parses it to pick the stream format, and
    /// an empty or unparseable value selects the non-curated path.
    /// </summary>
    public string Context { get; init; } = "";
    public string App { get; init; } = "";
    public string Language { get; init; } = "en";
    public string? UserName { get; init; }
    public string? ReplyTarget { get; init; }
    public bool? IsUserAuthor { get; init; }
    public string? LastMessage { get; init; }
    public string? PreviousTarget { get; init; }
    public bool? IsEmail { get; init; }
    public bool? IsGroup { get; init; }
    public string? PublicComment { get; init; }
    public string? RephraseMode { get; init; }
    public string? CustomInstructions { get; init; }
    public string? RequestId { get; init; }
    public int? FreeQuotaVersion { get; init; }
    public string? DraftAbove { get; init; }
    public string? HandledAnchor { get; init; }
    public string? WebsiteSurface { get; init; }
    public MemoryPayload? Memory { get; init; }
    public string? RephraseScope { get; init; }
}

/// <summary>
/// Shape of one data frame in either stream; Suggestions starts as an empty list, so a frame
/// without a suggestions key yields an empty list, while an explicit JSON null leaves it null.
/// </summary>
public class SuggestionResponse
{
    public List<string> Suggestions { get; set; } = [];
    public MemoryPayload? Memory { get; set; }
    public QuotaEnvelope? Quota { get; set; }
    public bool? Abstain { get; set; }

    /// <summary>daily budget snapshot.</summary>
    public CapResponse? Cap { get; set; }

    /// <summary>applied session signals.</summary>
    public AppliedSignal? Applied { get; set; }
}

/// <summary>
/// Read from "cap" data lines; the non-curated parser copies Tier, Model, BlockedReason and
/// ByokKeyType into the emitted event.
/// </summary>
public class CapResponse
{
    public bool Blocked { get; set; }
    public string? Tier { get; set; }
    public string? Model { get; set; }
    public string? BlockedReason { get; set; }
    public string? ByokKeyType { get; set; }
    // Daily usage cap: the server's per-user cap tier, days left until the server
    // drops the cap to basic, and the last UTC day (YYYY-MM-DD) the capped tier
    // was used. All optional.
    public int? UserTier { get; set; }
    public int? CapDaysRemaining { get; set; }
    public string? LastCapDay { get; set; }
}

/// <summary>applied session signals.</summary>
public class AppliedSignal
{
    public bool Ok { get; set; }
    public bool Partial { get; set; }
    public bool Dismissed { get; set; }
}

public class QuotaEnvelope
{
    public bool Blocked { get; set; }
    public int FreeRemaining { get; set; }
    public int FreeCap { get; set; }
    public int Paid { get; set; }
}

/// <summary>
/// Flattened event handed to consumers; only the fields matching Type are filled, and abstain
/// outcomes arrive as Type "suggestion" with Abstain set to true.
/// </summary>
public class SuggestionEvent
{
    public string Type { get; set; } = ""; // "suggestion", "memory", "quota", "cap"
    public List<string>? Suggestions { get; set; }
    public MemoryPayload? Memory { get; set; }
    public QuotaEnvelope? Quota { get; set; }
    public bool? Abstain { get; set; }
    public string? CapTier { get; set; }
    public string? CapModel { get; set; }
    public string? CapBlockedReason { get; set; }
    public string? ByokKeyType { get; set; }
}

/// <summary>
/// Service for requesting message suggestions from the QuareLia LLM API.
/// </summary>
public class LLMSuggestionService
{
    /// <summary>
    /// One client per service instance, reused across all calls.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly string _apiBaseUrl;

    // Generous timeout — the suggestion service is a reasoning model over network + rate limits.
    private const int DefaultTimeoutSeconds = 120;

    public LLMSuggestionService()
    {
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(DefaultTimeoutSeconds)
        };

        // Every endpoint is formed by appending a path to this base.
        _apiBaseUrl = "https://api-v2.suggest.example/v1";
    }

    /// <summary>
    /// Gets the list of available models.
    /// </summary>
    public async Task<List<ModelInfo>> GetModelsAsync()
    {
        // Any failure, including a non-success status or a malformed body, is logged and turned
        // into an empty list, so callers see no models rather than an exception.
        try
        {
            var response = await _httpClient.GetAsync($"{_apiBaseUrl}/models");
            response.EnsureSuccessStatusCode();

            var result = await response.Content.ReadFromJsonAsync<List<ModelInfo>>();
            // A JSON body of null deserializes to null and is replaced by an empty list here.
            return result ?? [];
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"LLM Model Info Request Failed: {ex}");
            return [];
        }
    }

    /// <summary>
    /// Gets message suggestions from the LLM API.
    /// </summary>
    public async IAsyncEnumerable<SuggestionEvent> GetSuggestionsStreamingAsync(SuggestionRequest request, [EnumeratorCancellation] CancellationToken externalToken = default)
    {
        // The linked source cancels when the caller cancels or after 120 seconds, whichever comes
        // first, and it covers reading the whole stream, not only the request; it is disposed once
        // enumeration finishes or the consumer disposes the enumerator.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
        linkedCts.CancelAfter(TimeSpan.FromSeconds(DefaultTimeoutSeconds));
        var token = linkedCts.Token;
        var events = IsCurated(request.Context)
            ? GetSuggestionsFramedStreamAsync(request, token)
            : GetSuggestionsSseStreamAsync(request, token);
        // Forwards each event unchanged; exceptions thrown by the chosen parser, such as a
        // non-success status, reach the consumer from here.
        await foreach (var ev in events)
        {
            yield return ev;
        }
    }

    /// <summary>
    /// Curated-app stream: POST whose response arrives as <c>phase</c>/<c>snapshot</c>/<c>complete</c>/<c>final</c>/<c>abstain</c>/<c>error</c>
    /// events — each data line one full frame. Emitted as typed suggestion events so the overlay
    /// redraws N times instead of once.
    /// </summary>
    private async IAsyncEnumerable<SuggestionEvent> GetSuggestionsFramedStreamAsync(SuggestionRequest request, CancellationToken token)
    {
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/generate");
        // This Accept header is the only request difference from the non-curated path; the body is
        // parsed with the same event/data line scheme.
        httpRequest.Headers.Accept.ParseAdd("application/x-ndjson");
        httpRequest.Content = new StringContent(JsonSerializer.Serialize(request, SuggestionJsonContext.Default.SuggestionRequest), Encoding.UTF8, "application/json");

        HttpResponseMessage? response = null;
        try
        {
            response = await _httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, token);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"LLM Framed Generate Request Failed: {ex}");
        }

        // A failed or cancelled send does not throw to the consumer; it produces a single empty
        // suggestion event and ends.
        if (response == null)
        {
            yield return new SuggestionEvent { Type = "suggestion", Suggestions = [] };
            yield break;
        }

        // Throws on a non-success status, which surfaces to whoever is enumerating.
        response.EnsureSuccessStatusCode();

        using var stream = await response.Content.ReadAsStreamAsync(token);
        using var reader = new StreamReader(stream);

        // The event name persists until the next "event: " line; a data line seen before any event
        // line has a null name and falls through to the snapshot handling below.
        string? currentEvent = null;
        List<string>? lastSuggestions = null;
        while (true)
        {
            var line = await reader.ReadLineAsync(token);
            if (line == null) break;
            if (string.IsNullOrWhiteSpace(line)) continue;

            if (line.StartsWith("event: "))
            {
                currentEvent = line.Substring(7).Trim();
            }
            else if (line.StartsWith("data: "))
            {
                var data = line.Substring(6);
                if (currentEvent == "phase")
                {
                    // No text yet; only suggestions:[] would be a terminal emptiness signal.
                    continue;
                }
                // Unlike snapshots, a complete frame never clears the list: an empty, unparseable
                // or list-less complete frame is skipped and the previous suggestions stand.
                if (currentEvent == "complete")
                {
                    // A revised pick; empty = keep the last emitted suggestions.
                    SuggestionResponse? complete = null;
                    try
                    {
                        complete = JsonSerializer.Deserialize(data, SuggestionJsonContext.Default.SuggestionResponse);
                    }
                    catch { }
                    if (complete?.Suggestions != null && complete.Suggestions.Count > 0)
                    {
                        lastSuggestions = complete.Suggestions;
                        yield return new SuggestionEvent { Type = "suggestion", Suggestions = lastSuggestions };
                    }
                    continue;
                }

                SuggestionResponse? frame;
                // Frames that fail to parse are skipped without ending the stream.
                try
                {
                    frame = JsonSerializer.Deserialize(data, SuggestionJsonContext.Default.SuggestionResponse);
                }
                catch { continue; }

                // Only reached when the error data parsed as JSON; an unparseable error line is
                // skipped by the catch above and reading continues.
                if (currentEvent == "error")
                {
                    System.Diagnostics.Debug.WriteLine($"LLM Framed Generate Error: {data}");
                    break;
                }
                // Either the event name or an abstain flag inside any parsed frame ends the
                // stream, so a snapshot frame with abstain true also terminates.
                if (currentEvent == "abstain" || frame?.Abstain == true)
                {
                    // contract-abstain — no suggestions.
                    yield return new SuggestionEvent { Type = "suggestion", Suggestions = [], Abstain = true };
                    break;
                }

                // snapshot / final frames carry full text; re-states can shrink the
                // list, so clear each frame and still emit empty ones, matching the
                // legacy non-curated stream handling.
                lastSuggestions = frame?.Suggestions;
                yield return new SuggestionEvent
                {
                    Type = "suggestion",
                    Suggestions = lastSuggestions
                };

                // Stops reading even if the server sends more lines after the final frame.
                if (currentEvent == "final") break;
            }
        }

        // Example: a body containing only phase frames and then ending emits nothing in the loop,
        // so this yields one empty event; after an abstain or error that came before any list was
        // recorded, this also runs, adding an empty event after the abstain event.
        if (lastSuggestions == null)
        {
            yield return new SuggestionEvent { Type = "suggestion", Suggestions = [] };
        }
    }

    private async IAsyncEnumerable<SuggestionEvent> GetSuggestionsSseStreamAsync(SuggestionRequest request, CancellationToken token)
    {
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/generate");
        httpRequest.Content = new StringContent(JsonSerializer.Serialize(request, SuggestionJsonContext.Default.SuggestionRequest), Encoding.UTF8, "application/json");

        // Unlike the curated path, a failed or cancelled send here ends the sequence with no
        // events at all.
        HttpResponseMessage response;
        try
        {
            response = await _httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, token);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"LLM Generate Request Failed: {ex}");
            yield break;
        }

        response.EnsureSuccessStatusCode();

        using var stream = await response.Content.ReadAsStreamAsync(token);
        using var reader = new StreamReader(stream);

        // Same event/data scheme as the curated parser, but each event name maps to its own
        // payload type.
        string? currentEvent = null;
        List<string>? lastSuggestions = null;
        while (true)
        {
            var line = await reader.ReadLineAsync(token);
            if (line == null) break;

            if (string.IsNullOrWhiteSpace(line)) continue;

            if (line.StartsWith("event: "))
            {
                currentEvent = line.Substring(7).Trim();
            }
            else if (line.StartsWith("data: "))
            {
                var data = line.Substring(6);
                // Stays null for phase, complete or any unrecognized event name, so those data
                // lines produce nothing.
                SuggestionEvent? evt = null;
                try
                {
                    if (currentEvent == "suggestion")
                    {
                        var result = JsonSerializer.Deserialize(data, SuggestionJsonContext.Default.SuggestionResponse);
                        // Each suggestion frame replaces the list outright, so a later frame with
                        // fewer items shrinks what the consumer shows.
                        lastSuggestions = result?.Suggestions;
                        evt = new SuggestionEvent
                        {
                            Type = "suggestion",
                            Suggestions = lastSuggestions
                        };
                    }
                    else if (currentEvent == "memory")
                    {
                        var memory = JsonSerializer.Deserialize(data, SuggestionJsonContext.Default.MemoryPayload);
                        evt = new SuggestionEvent
                        {
                            Type = "memory",
                            Memory = memory
                        };
                    }
                    else if (currentEvent == "quota")
                    {
                        var quota = JsonSerializer.Deserialize(data, SuggestionJsonContext.Default.QuotaEnvelope);
                        evt = new SuggestionEvent
                        {
                            Type = "quota",
                            Quota = quota
                        };
                    }
                    else if (currentEvent == "abstain")
                    {
                        // Abstain does not set lastSuggestions, so if no suggestion frame came
                        // earlier the trailing empty event is also yielded after this one.
                        var result = JsonSerializer.Deserialize(data, SuggestionJsonContext.Default.SuggestionResponse);
                        evt = new SuggestionEvent
                        {
                            Type = "suggestion",
                            Suggestions = result?.Suggestions ?? [],
                            Abstain = true
                        };
                    }
                    else if (currentEvent == "cap")
                    {
                        var cap = JsonSerializer.Deserialize(data, SuggestionJsonContext.Default.CapResponse);
                        evt = new SuggestionEvent
                        {
                            Type = "cap",
                            CapTier = cap?.Tier,
                            CapModel = cap?.Model,
                            CapBlockedReason = cap?.BlockedReason,
                            ByokKeyType = cap?.ByokKeyType
                        };
                    }
                    else if (currentEvent == "error")
                    {
                        System.Diagnostics.Debug.WriteLine($"LLM Generate Error: {data}");
                        // Breaks out of the read loop, not just the try block; the trailing empty
                        // event still follows when no suggestions were recorded.
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // A malformed data line is logged and skipped; reading continues with the next
                    // line.
                    System.Diagnostics.Debug.WriteLine($"LLM Generate Parse Error: {ex}");
                }

                if (evt != null)
                {
                    yield return evt;
                }
            }
        }

        // Guarantees at least one suggestion event once the body was read, for example when the
        // stream held only memory and quota frames.
        if (lastSuggestions == null)
        {
            yield return new SuggestionEvent { Type = "suggestion", Suggestions = [] };
        }
    }

    /// <summary>
    /// Whether the request context JSON marks the target app as curated.
    /// </summary>
    private static bool IsCurated(string? context)
    {
        // Only a literal JSON true counts: a string "true", the number 1, invalid JSON, or a
        // non-object root (where TryGetProperty throws and the catch applies) all return false.
        if (string.IsNullOrWhiteSpace(context)) return false;
        try
        {
            using var d = JsonDocument.Parse(context);
            return d.RootElement.TryGetProperty("curated", out var el)
                && el.ValueKind == JsonValueKind.True;
        }
        catch { return false; }
    }
}
