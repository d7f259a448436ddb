/*
 * Holds one screen's host settings as an immutable record made of four sub-profiles (caret,
 * paragraph, apply and text extraction), which start from defaults and can be layered with an
 * overrides object. Applying builds a new profile through nested with-expressions, so the instance
 * it is called on, including the shared Default, keeps its values. An override field replaces the
 * base value only when it is non-null. Any sub-profile member not named in Applying is copied
 * through unchanged from the base.
 */
namespace QuareLia.Windows.Context;

using QuareLia.Windows.Controller;

/// <summary>Caret-text realignment + clipboard-paste knobs for this screen, resolved once (§5.5).</summary>
public sealed record WindowsHostProfile
{
    /// <summary>
    /// Shared starting instance; Applying returns a copy, so layering overrides on it leaves this
    /// instance as it is.
    /// </summary>
    public static WindowsHostProfile Default { get; } = new();

    /// <summary>
    /// Starts from the shared CaretProfile.Default instance, while the other sub-profiles are built
    /// with their parameterless constructors.
    /// </summary>
    public CaretProfile Caret { get; init; } = CaretProfile.Default;

    public ParagraphProfile Paragraph { get; init; } = new();

    /// <summary>
    /// Carries the paste and replacement settings; it has the most overridable members, twenty of
    /// them in Applying, against seven for Caret and one each for Paragraph and TextExtraction.
    /// </summary>
    public ApplyProfile Apply { get; init; } = new();

    /// <summary>
    /// Merges field by field with the ?? pattern: a null override keeps the base value, while an
    /// explicit value wins even when it is false. For example, a base CopiedPlainIsHtml of true
    /// with an override of false gives false. Because of the ?. on each section, a null
    /// overrides.Apply, Caret, Paragraph or TextExtraction keeps every listed field of that
    /// section. The overrides argument itself must be non-null, since it is dereferenced directly.
    /// Members that are not named here cannot be overridden.
    /// </summary>
    public WindowsHostProfile Applying(WindowsHostOverrides overrides) => this with
    {
        Apply = Apply with
        {
            RichReplaceViaHtmlClipboard = overrides.Apply?.RichReplaceViaHtmlClipboard ?? Apply.RichReplaceViaHtmlClipboard,
            RichReplaceHtmlPreservesFontFamily = overrides.Apply?.RichReplaceHtmlPreservesFontFamily ?? Apply.RichReplaceHtmlPreservesFontFamily,
            RichReplaceViaClipboardDelta = overrides.Apply?.RichReplaceViaClipboardDelta ?? Apply.RichReplaceViaClipboardDelta,
            CorrectionWritePreference = overrides.Apply?.CorrectionWritePreference ?? Apply.CorrectionWritePreference,
            EmptyComposerPasteAtCaret = overrides.Apply?.EmptyComposerPasteAtCaret ?? Apply.EmptyComposerPasteAtCaret,
            PlainInPlaceSpanReplace = overrides.Apply?.PlainInPlaceSpanReplace ?? Apply.PlainInPlaceSpanReplace,
            RichReplaceViaSignalWebData = overrides.Apply?.RichReplaceViaSignalWebData ?? Apply.RichReplaceViaSignalWebData,
            RichParagraphViaHtmlClipboard = overrides.Apply?.RichParagraphViaHtmlClipboard ?? Apply.RichParagraphViaHtmlClipboard,
            RichParagraphHtmlExplicitStyles = overrides.Apply?.RichParagraphHtmlExplicitStyles ?? Apply.RichParagraphHtmlExplicitStyles,
            CopiedPlainIsHtml = overrides.Apply?.CopiedPlainIsHtml ?? Apply.CopiedPlainIsHtml,
            YahooWholeParagraphPlainReplace = overrides.Apply?.YahooWholeParagraphPlainReplace ?? Apply.YahooWholeParagraphPlainReplace,
            MarkdownClipboardTransplant = overrides.Apply?.MarkdownClipboardTransplant ?? Apply.MarkdownClipboardTransplant,
            ReconstructInlineFormat = overrides.Apply?.ReconstructInlineFormat ?? Apply.ReconstructInlineFormat,
            RichReplaceViaNotionWebData = overrides.Apply?.RichReplaceViaNotionWebData ?? Apply.RichReplaceViaNotionWebData,
            MoveToParagraphEndBeforeDelete = overrides.Apply?.MoveToParagraphEndBeforeDelete ?? Apply.MoveToParagraphEndBeforeDelete,
            DocsParagraphHtmlPaste = overrides.Apply?.DocsParagraphHtmlPaste ?? Apply.DocsParagraphHtmlPaste,
            CopiedPlainDoublesParagraphBreaks = overrides.Apply?.CopiedPlainDoublesParagraphBreaks ?? Apply.CopiedPlainDoublesParagraphBreaks,
            PasteOverSelectAllKeepsLeadingText = overrides.Apply?.PasteOverSelectAllKeepsLeadingText ?? Apply.PasteOverSelectAllKeepsLeadingText,
            ProseMirrorParagraphPaste = overrides.Apply?.ProseMirrorParagraphPaste ?? Apply.ProseMirrorParagraphPaste,
            InPlaceEditsAroundTags = overrides.Apply?.InPlaceEditsAroundTags ?? Apply.InPlaceEditsAroundTags
        },
        Caret = Caret with
        {
            TolerateCaretLagTail = overrides.Caret?.TolerateCaretLagTail ?? Caret.TolerateCaretLagTail,
            AppendSpaceAtNewlineEnd = overrides.Caret?.AppendSpaceAtNewlineEnd ?? Caret.AppendSpaceAtNewlineEnd,
            AxValueSplitsInlineEmoji = overrides.Caret?.AxValueSplitsInlineEmoji ?? Caret.AxValueSplitsInlineEmoji,
            AxValueSpellsInlineEmojiShortcode = overrides.Caret?.AxValueSpellsInlineEmojiShortcode ?? Caret.AxValueSpellsInlineEmojiShortcode,
            AxValueDropsBlockNewlines = overrides.Caret?.AxValueDropsBlockNewlines ?? Caret.AxValueDropsBlockNewlines,
            AxValueOmitsInlineEmoji = overrides.Caret?.AxValueOmitsInlineEmoji ?? Caret.AxValueOmitsInlineEmoji,
            AxSelectionDropsBlockNewlines = overrides.Caret?.AxSelectionDropsBlockNewlines ?? Caret.AxSelectionDropsBlockNewlines
        },
        Paragraph = Paragraph with
        {
            SnapTrailingBlankLineOvershoot = overrides.Paragraph?.SnapTrailingBlankLineOvershoot ?? Paragraph.SnapTrailingBlankLineOvershoot
        },
        TextExtraction = TextExtraction with
        {
            StripsInlineHostSuggestion = overrides.TextExtraction?.StripsInlineHostSuggestion ?? TextExtraction.StripsInlineHostSuggestion
        }
    };

    /// <summary>
    /// Declared after Applying but initialized at construction like the other sub-profiles, so by
    /// default the TextExtraction branch in Applying starts from a constructed instance.
    /// </summary>
    public TextExtractionHostProfile TextExtraction { get; init; } = new();
}

/// <summary>AX-text extraction quirks for this screen (§5.7).</summary>
public sealed record TextExtractionHostProfile
{
    /// <summary>True when the host includes an inline suggestion as one continuous AX run (no separate range).</summary>
    public bool StripsInlineHostSuggestion { get; init; }
}

/// <summary>Trailing-newline + paragraph-boundary quirks for this screen, resolved once (§5.2).</summary>
public sealed record ParagraphProfile
{
    /// <summary>True when AX reports extra line height after a trailing blank <c>\n</c> (Slack), so the host tail shows one hard break too many — trim one segment end when merging adjacent paragraphs.</summary>
    public bool SnapTrailingBlankLineOvershoot { get; init; }
}
