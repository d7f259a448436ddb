namespace QuareLia.Windows.Context;

/// <summary>
/// Per-app overrides for the "stuff after the caret" padding. Null = global default.
/// </summary>
public sealed record CaretOverrides(
    bool? TolerateCaretLagTail = null,
    bool? AppendSpaceAtNewlineEnd = null,
    bool? AxValueSplitsInlineEmoji = null,
    bool? AxValueSpellsInlineEmojiShortcode = null,
    bool? AxValueDropsBlockNewlines = null,
    bool? AxValueOmitsInlineEmoji = null,
    bool? AxSelectionDropsBlockNewlines = null,
    bool? IgnoreDuplicateSelectionRead = null,
    bool? FieldIsRichText = null,
    bool? AncestorRenderBounds = null);

/// <summary>
/// Per-app overrides for in-place paragraph correction. Null = global default.
/// </summary>
public sealed record ParagraphOverrides(
    bool? SnapTrailingBlankLineOvershoot = null,
    ApplyOverrides? Apply = null,
    EmissionOverrides? Emission = null);

/// <summary>
/// Per-app overrides for which corrections are emitted. Null = global default.
/// </summary>
public sealed record EmissionOverrides(
    bool? RejectCorrectionWordsMismatchingLatin = null);
