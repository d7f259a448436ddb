using QuareLia.Windows.Controller;
using System.Collections.Generic;

// The typed result of one completion, proofreading or rephrase request. Every field has a default
// so any slot a mode does not set has a defined value.

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// Ghost and FinalText are never null in the shown factories, and Corrections is always a list, so
/// IsEmpty can read their lengths without null checks. A mode that leaves a field unset gets the
/// default shown beside it.
/// </summary>
public sealed record CompletionResult(string Ghost, string FinalText, IReadOnlyList<WritingIssue> Corrections,
         bool ModelQueried = true,
         // A finished response that could not be applied locally, as opposed to a definitive
         // answer where nothing qualified.
         bool RetryableLocalFailure = false,
         // A proactive rephrase response that came back verbatim (no edit).
         bool RephraseUnchanged = false,
         // Alternate repairs offered beside the primary one; null when there are none.
         IReadOnlyList<string> Alternates = null,
         // The tag of the selected primary repair ("" when there is none).
         string PrimaryTag = "",
         // The tag of the selected alternate ("" when unattempted).
         string AlternateTag = "",
         // The server's id for the suggestion behind a completion; null for a local result.
         string SuggestionId = null,
         // A link to the review page of this one completion; null when there is none.
         string WebsiteAnchor = null,
         // The model passed the text through verbatim instead of changing it.
         bool WebsiteUnchanged = false,
         // The server failure behind an empty result that may be re-requested; null for every
         // other outcome.
         ServerFailure RetryableServerFailure = null)
{
	// No response at all ("", "", nothing).
	public static CompletionResult Empty { get; } = new(Ghost: "", FinalText: "", Corrections: []);

	// The result returned before the model was queried. An empty output, not a verdict.
	public static CompletionResult NotQueried { get; } = new(Ghost: "", FinalText: "", Corrections: [], ModelQueried: false);

	// The selected engine is deliberately unavailable: not queried, and marked as a local failure
	// that may be retried.
	public static CompletionResult PrivacyUnavailable { get; } = new(Ghost: "", FinalText: "", Corrections: [], ModelQueried: false, RetryableLocalFailure: true);

	/// <summary>
	/// FinalText is ignored here, so a proofreading result with corrections or a completion with
	/// ghost text is never empty, while Proactive("") is empty even with alternates.
	/// </summary>
	public bool IsEmpty => Ghost.Length == 0 && Corrections.Count == 0;

	// A proofreading result: the corrections, with `FinalText` the text they apply to.
	public static CompletionResult Correction(string finalText, IReadOnlyList<WritingIssue> issues = null) =>
		new(Ghost: "", FinalText: finalText, Corrections: issues ?? []);

	// A completion result: the ghost text and `FinalText` = the draft extended by it.
	public static CompletionResult Completion(string draft, string ghost) =>
		new(Ghost: ghost, FinalText: draft + ghost, Corrections: []);

	// A proactive result: the primary text as both ghost and final text, with optional alternates.
	public static CompletionResult Proactive(string primary, IReadOnlyList<string> alternates = null) =>
		new(Ghost: primary, FinalText: primary, Corrections: [], Alternates: alternates);
}
