using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using System;
using System.Collections.Generic;
using QuareLia.Windows.Controller;
using System.Linq;

namespace QuareLia.Windows.Monitoring;

/// <summary>The single normalized live input for every analysis surface. Paragraph is the caret-centered read window with the caret's 0-based paragraph index; the rest is the editor read, the assembled draft context, composition state, the host policy, and an optional bounded conversation history.</summary>
public sealed record WritingContext(
    TextSnapshot Snapshot,
    ParagraphDraftSnapshot Paragraph,
    string Context,
    CompositionState Composition,
    ConversationContext? Conversation = null)
{
    /// <summary>
    /// Host policy also decides how the caret splits a paragraph, so changing it can change every
    /// eligibility check below.
    /// </summary>
    public WindowsHostProfile Host { get; init; } = WindowsHostProfile.Default;

    /// <summary>The whole-document accessibility tree this frame was read from, or null when none is available.</summary>
    public AccessibilityTree? Tree { get; init; }

    // Correction: plain committed paragraph, collapsed selection, caret not splitting the paragraph — no composition or existing selection.
    public bool IsCorrectionEligible => Composition == CompositionState.Inactive && Snapshot.SelectionLength == 0 &&
        Snapshot.SelectionStart == Snapshot.CaretOffset && IsPlainParagraph(Paragraph.ParagraphText) && !IsMidParagraphEdit;

    // The caret splits the paragraph into prefix + suffix.
    public bool IsMidParagraphEdit => ParagraphSuggestionPolicy.CaretSplit(Snapshot.Text, Paragraph.CaretUtf16, Host.Caret).IsMidParagraphEdit;

    // Paragraph apply: committed plain paragraph at the caret — selections are allowed.
    public bool IsParagraphApplyEligible => Composition == CompositionState.Inactive && IsPlainParagraph(Paragraph.ParagraphText);

    // Reconcile of a pending ghost: committed plain paragraph, collapsed selection, caret not splitting the paragraph.
    public bool IsCompletionReconcileEligible => Composition == CompositionState.Inactive && Snapshot.SelectionLength == 0 &&
        Snapshot.SelectionStart == Snapshot.CaretOffset && IsPlainParagraph(Paragraph.ParagraphText) && !IsMidParagraphEdit;

    // Fire: committed plain (or empty) paragraph, collapsed selection, caret not splitting the paragraph.
    public bool IsCompletionFireEligible => Composition == CompositionState.Inactive && Snapshot.SelectionLength == 0 &&
        Snapshot.SelectionStart == Snapshot.CaretOffset && (Paragraph.ParagraphText.Length == 0 || IsPlainParagraph(Paragraph.ParagraphText)) && !IsMidParagraphEdit;

    // Rephrase: a committed, plain, sufficiently long paragraph under the caret (selections allowed — the selection IS the rephrase scope).
    public bool IsRephraseEligible => Composition == CompositionState.Inactive && IsPlainParagraph(Paragraph.ParagraphText) && Paragraph.ParagraphText.Trim().Length >= 12;

    /// <summary>
    /// A paragraph is plain when it has 1 to 4000 UTF-16 units and no control character other than
    /// tab; U+2028 and U+2029 are also rejected because they break a line without being control
    /// characters. Empty text is never plain, so completion firing checks for the empty case on its
    /// own.
    /// </summary>
    public static bool IsPlainParagraph(string text) =>
        text.Length is > 0 and <= 4000 && !text.Any(character => (character != '\t' && char.IsControl(character)) || character is '\u2028' or '\u2029');

    /// <summary>Exact analysis-input match between two frames (editor read and paragraph), both without an active composition.</summary>
    public bool SameInput(WritingContext other) => other is not null && Composition == CompositionState.Inactive && other.Composition == CompositionState.Inactive &&
        Snapshot.Field == other.Snapshot.Field && Snapshot.Text == other.Snapshot.Text &&
        Snapshot.SelectionStart == other.Snapshot.SelectionStart && Snapshot.SelectionLength == other.Snapshot.SelectionLength &&
        Snapshot.CaretOffset == other.Snapshot.CaretOffset && Paragraph == other.Paragraph;
}

/// <summary>A correction request: its id, the frame it was written against, and the paragraph text sent for analysis.</summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1515:Make type internal")]
public sealed record CorrectionAnalysisRequest(long Id, WritingContext Origin)
{
    /// <summary>
    /// Defaults to the full paragraph under the caret, captured when the request is built; later
    /// edits to the frame do not change it.
    /// </summary>
    public string ModelText { get; init; } = Origin.Paragraph.ParagraphText;
}

[System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1515:Make type internal")]
public sealed record CompletionAnalysisRequest(long Id, WritingContext Origin)
{
    /// <summary>
    /// Only the paragraph text before the caret is sent as the draft, so a completion continues
    /// from the caret and never sees the suffix.
    /// </summary>
    public string Draft { get; init; } = Origin.Paragraph.BeforeCaretParagraph;
    public string Context { get; init; } = Origin.Context;
    public string? ModelDraft { get; init; }
    public string? WebsiteSurface { get; init; }
    public string? HandledAnchor { get; init; }
    public bool BypassCache { get; init; }
}

/// <summary>An accepted correction suggestion, ready to commit: result text, issues, and the request identity. Start/Length are live-origin absolute coordinates; Start is null when no absolute paragraph range is available.</summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1515:Make type internal")]
public sealed record ParagraphEdit(
    CorrectionAnalysisRequest Request,
    string FinalText,
    IReadOnlyList<WritingIssue> Issues,
    string? SuggestionId = null)
{
    /// <summary>
    /// Starts as the frame the request was written against and can be replaced with a newer frame,
    /// so Start and Length follow the live text rather than the request's origin.
    /// </summary>
    public WritingContext LiveOrigin { get; init; } = Request.Origin;
    /// <summary>
    /// Null when no absolute range can be found for the live origin; Length is still taken from the
    /// paragraph range, so callers must check Start before applying.
    /// </summary>
    public int? Start => TextApplicationPolicy.AbsoluteParagraphRange(LiveOrigin)?.Location;
    public int Length => LiveOrigin.Paragraph.ParagraphRange.Length;
}
