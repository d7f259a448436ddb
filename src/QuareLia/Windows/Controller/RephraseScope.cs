namespace QuareLia.Windows.Controller;

using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Monitoring;

public static class RephraseModes
{
    /// <summary>
    /// Upper bound on the length of custom instructions.
    /// </summary>
    public const int CustomInstructionsLimit = 1_000;

    /// Paragraphs shorter than this, once trimmed, are not rephrased.
    public const int MinimumCharacters = 12;

    /// <summary>
    /// Sends the enum name in lower case, so a member named Formal goes out as "formal"; renaming
    /// an enum member changes what is sent.
    /// </summary>
    public static string WireValue(this RephraseMode mode) => mode.ToString().ToLowerInvariant();
}

/// One rephrase request as the analysis receives it.
public sealed record RephraseAnalysisRequest(
    long Id,
    WritingContext Origin,
    RephraseMode Mode,
    string? CustomInstructions = null,
    string? VisibleText = null,
    bool ApplyUnchangedVisibleText = false,
    RephraseScope Scope = RephraseScope.Paragraph);
