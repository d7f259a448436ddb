/*
 * Defines the value types the run alignment works with: a style record and a run pairing text with
 * that style.
 */
namespace QuareLia.Windows.Context;

/// <summary>
/// As a record, InlineStyle compares by value across all its properties, which the alignment relies
/// on when merging adjacent characters.
/// </summary>
internal sealed record InlineStyle
{
    internal bool Bold { get; init; }
    internal bool Italic { get; init; }
    internal bool Code { get; init; }
    internal bool Strikethrough { get; init; }
    internal bool Superscript { get; init; }
    internal bool Underline { get; init; }
    internal bool Spoiler { get; init; }
    internal string? Link { get; init; }
    internal string? Color { get; init; }
    internal string? Background { get; init; }
    internal string? FontSize { get; init; }
    internal string? FontFamily { get; init; }
    /// <summary>
    /// True only when every flag is false and every string property is null.
    /// </summary>
    internal bool IsPlain => !Bold && !Italic && !Code && !Strikethrough
        && !Superscript && !Underline && !Spoiler && Link == null && Color == null
        && Background == null && FontSize == null && FontFamily == null;
}

internal sealed record Run(
    string Text,
    InlineStyle Style);
