using QuareLia.Windows.Context;

namespace QuareLia.Windows.Monitoring
{
    /// <summary>
    /// How a selection host handles pasted text, stated once per host.
    /// </summary>
    /// <param name="Apply">The apply profile used for this host.</param>
    /// <param name="TelegramMarkup">Whether the host interprets Telegram-style markup.</param>
    /// <param name="OneNotePage">Whether the host is a OneNote page.</param>
    /// <param name="PasteBlankLinesAsBlocks">Whether pastes into this host turn blank-line-separated blocks into separate paragraphs.</param>
    internal sealed record SelectionHost(
        ApplyProfile Apply,
        bool TelegramMarkup = false,
        bool OneNotePage = false,
        bool PasteBlankLinesAsBlocks = false);
}
