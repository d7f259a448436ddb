/*
 * Defines record shapes for suggestion server replies and a source-generated JSON context with web
 * defaults, so property names are camelCase and reading ignores case, while null properties are
 * left out when writing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuareLia.Windows.LLM;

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

/// <summary>
/// Only Choices and Usage are required; the four trailing values default to null and are then
/// omitted when serialized.
/// </summary>
internal sealed record SuggestionResponse(
    SuggestionChoice[] Choices,
    SuggestionUsage Usage,
    string? SuggestionId = null,
    string? WebsiteAnchor = null,
    bool? WebsiteUnchanged = null,
    string? CompletionShape = null);

/// <summary>
/// Each choice wraps one message, whose Content holds its text.
/// </summary>
internal sealed record SuggestionChoice(SuggestionMessage Message);

internal sealed record SuggestionMessage(string Content);
