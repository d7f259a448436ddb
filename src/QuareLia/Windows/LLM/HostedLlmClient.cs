/*
 * Declares positional records that only hold values; optional trailing members default to null.
 */
using System.Net.Http;
using System.Net.Http.Json;
using QuareLia.Windows.Controller;

namespace QuareLia.Windows.LLM;

/// <summary>
/// Each count is a nullable int, so an absent count stays null instead of reading as zero.
/// </summary>
internal sealed record SuggestionUsage(int? PromptTokens, int? CompletionTokens, int? TotalTokens);
internal sealed record CapResponse(string Cap, string ResetsAt, string? Code = null);
internal sealed record AppliedSignal(string Type, int SavedCharacters, string? SuggestionId = null);
internal sealed record QuotaEnvelope(FreeQuota Quota, string? SuggestionId);
internal sealed record SuggestionEvent(string SuggestionId, string Event, string? Reason = null);
