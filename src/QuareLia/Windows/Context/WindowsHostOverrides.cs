namespace QuareLia.Windows.Context;

/// <summary>
/// Per-host override bag. Every field is nullable so a row only carries the
/// values it actually wants to change — a row with <c>Caret = null</c> keeps
/// the assembly-wide caret profile.
/// </summary>
/// <param name="Caret">
/// Caret-profile overrides. <c>null</c> means "use the assembly-wide
/// defaults as-is".
/// </param>
/// <param name="Paragraph">
/// Paragraph-profile overrides. <c>null</c> means "use the assembly-wide
/// defaults as-is".
/// </param>
/// <param name="Apply">
/// Apply / clipboard-write overrides (<see cref="ApplyOverrides"/>). <c>null</c>
/// means "use the wire-format / write-strategy defaults as-is".
/// </param>
/// <param name="TextExtraction">
/// UIA extraction-quality overrides (<see cref="TextExtractionHostOverrides"/>).
/// <c>null</c> means "use the shipped extraction defaults as-is".
/// </param>
public sealed record WindowsHostOverrides(
    CaretOverrides? Caret = null,
    ParagraphOverrides? Paragraph = null,
    ApplyOverrides? Apply = null,
    TextExtractionHostOverrides? TextExtraction = null)
{
    /// <summary>
    /// Singleton "no overrides" instance. Equivalent to passing
    /// <c>new WindowsHostOverrides()</c> with no arguments — every field is
    /// <c>null</c>.
    /// </summary>
    public static WindowsHostOverrides None { get; } = new();
}
