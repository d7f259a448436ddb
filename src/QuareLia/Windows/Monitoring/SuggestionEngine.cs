namespace QuareLia.Windows.Monitoring;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;

/// <summary>
/// Produces suggestions for one request. Only AnalyzeAsync is required; CompleteAsync is optional and returns
/// <see cref="CompletionResult.NotQueried"/> by default, so a correction-only engine reports completion as not queried.
/// </summary>
public interface ISuggestionEngine
{
    /// <summary>
    /// Required entry point for correction analysis; engines that cannot complete text implement
    /// only this member.
    /// </summary>
    Task<CompletionResult> AnalyzeAsync(CorrectionAnalysisRequest request, CancellationToken token);

    /// <summary>
    /// Default body lets correction-only engines compile without overriding; callers see NotQueried
    /// rather than an empty completion.
    /// </summary>
    Task<CompletionResult> CompleteAsync(CompletionAnalysisRequest request, CancellationToken token)
        => Task.FromResult(CompletionResult.NotQueried);
}

/// <summary>An accepted completion edit, together with the live origin it is applied against.</summary>
public sealed record CompletionEdit(CompletionAnalysisRequest Request, WritingContext LiveOrigin,
    string FinalText, string Ghost, IReadOnlyList<WritingIssue> Corrections, string SourceGhost = "",
    bool Restated = false, string? SuggestionId = null)
{
    /// <summary>Paragraph-absolute start, or null when no absolute paragraph range is known.</summary>
    public int? Start
    {
        get
        {
            // Start follows the live origin, not the request, so it reflects where the paragraph
            // sits now.
            TextRange? range = TextApplicationPolicy.AbsoluteParagraphRange(this.LiveOrigin);
            return range.HasValue ? range.Value.Location : null;
        }
    }

    /// <summary>
    /// Completion length comes from the paragraph range, whereas rephrase and proactive edits use
    /// the paragraph text length; the two can differ.
    /// </summary>
    public int Length => this.LiveOrigin.Paragraph.ParagraphRange.Length;

    /// <summary>
    /// Issues still to be cleared before this edit, those that carry a range. Empty for a plain completion, and
    /// for a restated edit once <see cref="IssuesCleared"/>.
    /// </summary>
    public IReadOnlyList<WritingIssue> PendingIssues =>
        !Restated || IssuesCleared ? [] : Corrections.Where(issue => issue.Range.HasValue).ToArray();

    /// <summary>True once the queued issues have been applied.</summary>
    public required bool IssuesCleared { get; init; }

    /// <summary>Whether this edit is a plain completion that still carries corrections.</summary>
    public bool HoldsFixes => !Restated && Corrections.Count > 0;

    /// <summary>True when the edit was recorded from the request itself.</summary>
    public required bool RecordedFromRequest { get; init; }
}

/// <summary>An accepted rephrase edit, applied as one whole-paragraph region.</summary>
public sealed record RephraseEdit(RephraseAnalysisRequest Request, WritingContext LiveOrigin,
    string FinalText, IReadOnlyList<WritingIssue> Issues, string? SuggestionId = null)
{
    /// <summary>Paragraph-absolute start, or null when no absolute paragraph range is known.</summary>
    public int? Start
    {
        get
        {
            TextRange? range = TextApplicationPolicy.AbsoluteParagraphRange(this.LiveOrigin);
            return range.HasValue ? range.Value.Location : null;
        }
    }

    /// <summary>
    /// Whole-paragraph region: the replaced span is the full live paragraph text, so FinalText
    /// swaps it in one piece.
    /// </summary>
    public int Length => this.LiveOrigin.Paragraph.ParagraphText.Length;
}

/// <summary>An accepted proactive correction edit, applied as one whole-paragraph region.</summary>
public sealed record ProactiveEdit(ProactiveAnalysisRequest Request, WritingContext LiveOrigin,
    string FinalText, string? SuggestionId = null)
{
    /// <summary>Paragraph-absolute start, or null when no absolute paragraph range is known.</summary>
    public int? Start
    {
        get
        {
            TextRange? range = TextApplicationPolicy.AbsoluteParagraphRange(this.LiveOrigin);
            return range.HasValue ? range.Value.Location : null;
        }
    }

    /// <summary>
    /// Same whole-paragraph rule as a rephrase edit; the length is taken from the live paragraph
    /// text.
    /// </summary>
    public int Length => this.LiveOrigin.Paragraph.ParagraphText.Length;
}
