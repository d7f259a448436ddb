namespace QuareLia.Windows.Context;

/// <summary>
/// Canonical per-app strategy for in-place writes (#339).
/// Feature flags only — no host names.
/// </summary>
public sealed record ApplyProfile
{
    /// <summary>Use a transient one-type clipboard HTML transaction for rich replace.</summary>
    public bool RichReplaceViaHtmlClipboard { get; init; }

    /// <summary>
    /// Whether source-app HTML formatting fields can be trusted during a forged clipboard paste.
    /// Chromium-family renderers keep this on; custom editor bridges normalize CF_HTML heavily
    /// and need the verified character-format path instead.
    /// </summary>
    public bool RichReplaceHtmlPreservesFontFamily { get; init; }

    /// <summary>
    /// Rich replace via select-marker HTML paste, then a before/after clipboard delta.
    /// </summary>
    public bool RichReplaceViaClipboardDelta { get; init; }

    /// <summary>How plain corrections choose between UIA and clipboard.</summary>
    public CorrectionWritePreference CorrectionWritePreference { get; init; }

    /// <summary>Empty composer: clipboard HTML paste at caret.</summary>
    public bool EmptyComposerPasteAtCaret { get; init; }

    /// <summary>Plain replace of the in-place span only.</summary>
    public bool PlainInPlaceSpanReplace { get; init; }

    /// <summary>
    /// Rich replace via one-type CF_HTML targeted at a resolved same-text span. The host decides
    /// whether this proof is valid; live apps fall back to clipboard-delta when it is not.
    /// </summary>
    public bool RichReplaceViaSignalWebData { get; init; }

    /// <summary>Whole-paragraph rich (Markdown) replace via CF_HTML + VK_HOME (#282).</summary>
    public bool RichParagraphViaHtmlClipboard { get; init; }

    /// <summary>CF_HTML paragraph replace should emit strong/em style attributes (#305).</summary>
    public bool RichParagraphHtmlExplicitStyles { get; init; }

    /// <summary>Clipboard-text caret inserts may carry HTML.</summary>
    public bool CopiedPlainIsHtml { get; init; }

    /// <summary>Plain whole-paragraph replace when UIA ends before the visual wrap (#298).</summary>
    public bool YahooWholeParagraphPlainReplace { get; init; }

    /// <summary>Use the virtual-clipboard Markdown -> rich HTML transplant before HTML paste.</summary>
    public bool MarkdownClipboardTransplant { get; init; }

    /// <summary>Reconstruct surviving in-place formatting from the verified text UIA returns.</summary>
    public bool ReconstructInlineFormat { get; init; }

    /// <summary>Use Notion's proven virtual-clipboard markdown replacement bridge.</summary>
    public bool RichReplaceViaNotionWebData { get; init; }

    /// <summary>Move through the paragraph tail before deleting a full word under the caret.</summary>
    public bool MoveToParagraphEndBeforeDelete { get; init; } = true;

    /// <summary>Docs: select whole paragraph, paste one HTML block.</summary>
    public bool DocsParagraphHtmlPaste { get; init; }

    /// <summary>Copied plain paragraphs come with doubled paragraph breaks; normalize them.</summary>
    public bool CopiedPlainDoublesParagraphBreaks { get; init; }

    /// <summary>Pasting over a select-all selection keeps the leading text.</summary>
    public bool PasteOverSelectAllKeepsLeadingText { get; init; }

    /// <summary>ProseMirror/Draft editors corrupt whole-document paste; target one caret paragraph.</summary>
    public bool ProseMirrorParagraphPaste { get; init; }

    /// <summary>In-place edits work around inline tags.</summary>
    public bool InPlaceEditsAroundTags { get; init; }
}
