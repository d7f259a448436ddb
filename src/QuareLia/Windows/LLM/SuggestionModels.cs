using System.Text.Json;
using System.Text.Json.Serialization;
using QuareLia.Windows.Controller;

namespace QuareLia.Windows.LLM;

/// <summary>Result of a suggestion-generation call.</summary>
public enum SuggestionStatus
{
    /// <summary>200 — suggestions present in <see cref="SuggestionResponse.Suggestions"/>.</summary>
    OK,
    /// <summary>429 — server cap reached, do not retry. UI should disable within-limit features.</summary>
    CapReached,
    /// <summary>Client-side backoff in effect from a prior 429.</summary>
    Cooldown,
    /// <summary>Transport / parse failure — recoverable, retry on next user action.</summary>
    Error,
    /// <summary>No LLM context — caller should keep showing local-match suggestions.</summary>
    NoContext,
}

/// <summary>What the service returns from <see cref="ISuggestionService.GetSuggestionsAsync"/>.</summary>
public sealed class SuggestionResponse
{
    /// <summary>
    /// Declared required, so neither an initializer nor a deserialized body can yield a response
    /// without a status; every other member is optional and callers read them only alongside this
    /// value. Because the members are init-only, a response is fixed once built, so callers that
    /// want to change a field must build a new response.
    /// </summary>
    public required SuggestionStatus Status { get; init; }

    /// <summary>The 10/12 (or locally filtered) options. Populated only when
    /// <see cref="Status"/> is <see cref="SuggestionStatus.OK"/>.</summary>
    public IReadOnlyList<string>? Suggestions { get; init; }

    /// <summary>True when the server intentionally omitted model suggestions —
    /// most commonly due to \u201cNo LLM token available\u201d (quota exhausted, no Claude
    /// Code OAuth). Local-match suggestions still cost zero LLM tokens and stay
    /// available; the UI should skip auto-fill and let the user start typing
    /// to surface letter-prefix local matches. False otherwise.</summary>
    public bool Abstained { get; init; }

    /// <summary>Free-tier quota state on a 200 response, or the marker for an
    /// upgrade required (<see cref="FreeQuota.Blocked"/>) on a 402. Null when the server
    /// set no quota state and no marker accompanied the response. The
    /// orchestrator mirrors this into its nudge-relevant fields for
    /// <see cref="FreeQuota.CanGenerate"/>, while the 402 marker blocks both generation
    /// and ordinary query widgets until an account refreshes to paid access.</summary>
    public FreeQuota? Quota { get; init; }

    /// <summary>Signals the server applied to this user\u2019s successful write from
    /// the per-user Error Correction Knowledgebase (ECKB): one per ECKB
    /// entry that contributed to this request. Pure local-AI trust-building metadata —
    /// the UI may surface a subtle \u201cwe saved you N characters by remembering X\u201d
    /// hint. Null when the server response carried no such signals (or the body
    /// could not be parsed for them); UI must tolerate null without throwing,
    /// logging, or changing behavior — this field is explicitly non-probative
    /// and exists for trust-building nudges only.</summary>
    public IReadOnlyList<AppliedSignal>? AppliedSignals { get; init; }
}

/// <summary>
/// One per-user ECKB signal the server applied while generating this suggestion — a single
/// entry from the response's <c>appliedSignals</c> array. Carries ONLY the
/// two attribution fields and NEVER any preference/behavior value. Case-insensitive
/// property matching in the deserializer lets a <c>null</c> or missing <c>suggestionId</c> on the
/// wire bind cleanly onto the optional <see cref="SuggestionId"/> member via the
/// <c>(Type, SavedCharacters, SuggestionId)</c> ctor.
/// </summary>
/// <param name="Type">Free-form attribution tag (e.g. \u201cmatch\u201d) — consumed
/// as opaque by the UI, never parsed into behavior.</param>
/// <param name="SavedCharacters">Characters saved by remembering this preference
/// for this suggestion.</param>
/// <param name="SuggestionId">Optional attribution id; may arrive as JSON null
/// or be absent.</param>
public sealed record AppliedSignal(string Type, int SavedCharacters, string? SuggestionId = null);

/// <summary>
/// Body of the 429 the server returns when a user is over their suggestion cap.
/// </summary>
/// <param name="Cap">The exhausted cap, verbatim from the server
/// (<c>free_tier_cap</c> / <c>hidden_keyboard_cap</c>).</param>
public sealed record CapResponse(string? Cap, string? ResetsAt, string? Code = null);

/// <summary>Body of the 402 the server returns when the account's posture is no-access
/// (suspended, token-budget-exceeded). Distinct from <see cref="CapResponse"/> (429) — paused
/// work resumes, there is no try-again clock, and the token leg is not a free resource.</summary>
/// <param name="Code"><c>account_blocked</c>.</param>
public sealed record QuotaEnvelope(FreeQuota Quota, string? Code);

// Source-generated JSON context for (de)serialization inside this assembly.
[JsonSourceGenerationOptions(
    JsonSerializerDefaults.Web,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(SuggestionRequest))]
[JsonSerializable(typeof(SuggestionResponse))]
[JsonSerializable(typeof(CapResponse))]
[JsonSerializable(typeof(AppliedSignal))]
[JsonSerializable(typeof(QuotaEnvelope))]
[JsonSerializable(typeof(SuggestionEvent))]
internal partial class SuggestionJsonContext : JsonSerializerContext;
