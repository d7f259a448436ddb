namespace QuareLia.Windows.Context;

/// <summary>Apply / clipboard / write-strategy knobs that deviate per host.</summary>
public sealed record ApplyOverrides(
    bool? RichReplaceViaHtmlClipboard = null,
    bool? RichReplaceHtmlPreservesFontFamily = null,
    bool? RichReplaceViaClipboardDelta = null,
    CorrectionWritePreference? CorrectionWritePreference = null,
    bool? EmptyComposerPasteAtCaret = null,
    bool? PlainInPlaceSpanReplace = null,
    bool? RichReplaceViaSignalWebData = null,
    bool? RichParagraphViaHtmlClipboard = null,
    bool? RichParagraphHtmlExplicitStyles = null,
    bool? MarkdownClipboardTransplant = null,
    bool? ReconstructInlineFormat = null,
    bool? RichReplaceViaNotionWebData = null,
    bool? MoveToParagraphEndBeforeDelete = null,
    bool? YahooWholeParagraphPlainReplace = null,
    bool? CopiedPlainIsHtml = null,
    bool? DocsParagraphHtmlPaste = null,
    bool? CopiedPlainDoublesParagraphBreaks = null,
    bool? PasteOverSelectAllKeepsLeadingText = null,
    bool? ProseMirrorParagraphPaste = null,
    bool? InPlaceEditsAroundTags = null);
