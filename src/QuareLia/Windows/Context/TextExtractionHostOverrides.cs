namespace QuareLia.Windows.Context;

/// <summary>
/// UIA text-extraction overrides that deviate per host. Keeping this
/// independent from the apply bag lets observe-only hosts opt into extraction
/// cleanup without inheriting any write-back behavior.
/// </summary>
/// <param name="StripsInlineHostSuggestion">
/// Suppresses the surface's own placeholder-suggestion string from the
/// extracted context. <c>null</c> means "use the shipped default".
/// </param>
public sealed record TextExtractionHostOverrides(
    bool? StripsInlineHostSuggestion = null,
    TextExtractionApplyOverrides? Apply = null);

/// <summary>
/// How the extraction observes the field around a write. <c>null</c> means "use the shipped
/// default".
/// </summary>
public sealed record TextExtractionApplyOverrides(
    bool? UseKeyboardMoveLastObservation = null);
