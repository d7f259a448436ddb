using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.Controller;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// One clipboard format and the bytes it held. Captured as bytes, read and closed within the call,
/// so the clipboard can be put back later without holding on to any handle.
/// </summary>
internal sealed record ClipboardFlavour(uint Format, byte[] Data);

/// <summary>
/// The clipboard, as the operations a replacement actually performs. A seam that can be tested
/// without a real clipboard, the way <see cref="ISynthesizedKeys"/> is one for the keys pressed.
/// </summary>
internal interface IClipboardTransport
{
    /// <summary>
    /// GetClipboardSequenceNumber: rises on every write, by any process, and stands still otherwise,
    /// so it is how a replacement knows whether the clipboard has been written under it.
    /// </summary>
    int SequenceNumber { get; }

    /// <summary>
    /// Every clipboard format that currently holds copyable data, with its bytes. Read and closed
    /// within the call.
    /// </summary>
    IReadOnlyList<ClipboardFlavour> Capture();

    /// <summary>Empty the clipboard.</summary>
    void Clear();

    /// <summary>The clipboard's HTML flavour, decoded as UTF-8, trailing NULs stripped.</summary>
    string? ReadHtml();

    /// <summary>CF_UNICODETEXT, cut at its NUL terminator. <c>null</c> when absent.</summary>
    string? ReadPlain() => null;

    /// <summary>
    /// The Chromium custom-formats blob, registered as <c>Chromium Web Custom MIME Data Format</c>.
    /// <c>null</c> when absent.
    /// </summary>
    byte[]? ReadCustomData() => null;

    /// <summary>
    /// Empty the clipboard, then write the custom-formats blob and CF_UNICODETEXT.
    /// </summary>
    void WriteCustomData(byte[]? blob, string plain) { }

    /// <summary>
    /// One empty-and-write holding CF_HTML, the custom blob and CF_UNICODETEXT. Falls back to
    /// <see cref="WriteCustomData(byte[], string)"/> for a transport without HTML support.
    /// </summary>
    void WriteHtmlWithCustomData(byte[] blob, string html, string plain) => WriteCustomData(blob, plain);

    /// <summary>
    /// The custom blob under Gecko's name (<c>application/x-moz-custom-clipdata</c>).
    /// <c>null</c> when absent.
    /// </summary>
    byte[]? ReadGeckoCustomData() => null;

    /// <summary>
    /// Empty the clipboard, then write the Gecko blob and CF_UNICODETEXT.
    /// </summary>
    void WriteGeckoCustomData(byte[] container, string plain) { }

    /// <summary>
    /// The Chromium flavours that mark a copy's source (its source token and page URL), verbatim.
    /// </summary>
    IReadOnlyList<ClipboardFlavour> ReadCopySource() => Array.Empty<ClipboardFlavour>();

    /// <summary>
    /// The flavours that mark a web view as the copy's source. Defaults to <see cref="ReadCopySource"/>.
    /// </summary>
    IReadOnlyList<ClipboardFlavour> ReadSourceMarkers() => ReadCopySource();

    /// <summary>
    /// Empty, then put the saved flavours back.
    /// </summary>
    void Restore(IReadOnlyList<ClipboardFlavour> saved);

    /// <summary>
    /// Empty the clipboard, then write the custom blob, the given source flavours and plain text.
    /// Defaulted to the blob-only write so a transport that predates them stays correct.
    /// </summary>
    void WriteCustomData(byte[]? blob, string plain, IReadOnlyList<ClipboardFlavour> source) =>
        WriteCustomData(blob, plain);

    /// <summary>Empty the clipboard, then write HTML (when given) and plain text.</summary>
    void Write(string? html, string plain);

    /// <summary>
    /// WRITE HTML + plain, with the captured source markers under the same EmptyClipboard as the
    /// payload. Defaulted to a plain write so a transport that predates them stays correct.
    /// </summary>
    void Write(string? html, string plain, IReadOnlyList<ClipboardFlavour> source) => Write(html, plain);
}

/// <summary>
/// The field's own HTML export, rebuilt into a payload and pasted into the field in place of the
/// whole selected text.
/// </summary>
internal static class WholeFieldHtmlPaste
{
    /// <summary>What the field ends holding, given the fragment the copy produced.</summary>
    internal delegate string? Payload(string Fragment);

    /// <summary>The plain text to paste, and how to build the HTML payload from the exported fragment.</summary>
    internal sealed record Request(string Plain, Payload Payload);

    /// <summary>
    /// Rejected when the replacement text is empty, before the clipboard is touched; otherwise the
    /// field is selected, copied and pasted over, and the user's clipboard is restored whatever the
    /// outcome.
    /// </summary>
    internal static EditOutcome Apply(Request request, IClipboardTransport clipboard,
        ISynthesizedKeys keys, Func<string?> readField, Action<int> wait, CancellationToken token)
    {
        // Set by the export check and read later by the payload writer, so the fragment used is
        // the HTML seen on the poll that ended the wait.
        string? exported = null;
        // An empty HTML flavour counts as no export, so polling continues until non-empty HTML
        // appears or the attempts run out.
        return WholeFieldClipboardPaste.Apply(request.Plain, clipboard, keys, readField, wait, token,
            exportArrived: () => (exported = clipboard.ReadHtml() is { Length: > 0 } html ? html : null) != null,
            writePayload: () =>
            {
                // A null payload still pastes: only the plain text is written, with no CF_HTML.
                string? payload = request.Payload(ClipboardHtml.Fragment(exported));
                // Redundant with the empty inside Write, but it leaves the clipboard empty even
                // when Write cannot open it.
                clipboard.Clear();
                clipboard.Write(payload == null ? null : ClipboardHtml.Envelope(payload), request.Plain);
                // HTML writing never reports failure, so the caller's no-payload branch is never
                // taken on this path.
                return true;
            });
    }

    /// <summary>
    /// Place the caret after the rewritten paragraph, when the field still starts with the text before it
    /// followed by the final text.
    /// </summary>
    internal static bool RestoreCaretToParagraphEnd(ITextSelection selection, string before,
        string finalText)
    {
        // Rejected when the field cannot be read or no longer starts with the expected prefix, so
        // the caret is never placed inside text that has shifted.
        string? field = selection.FieldText();
        if (field == null || !field.StartsWith(before + finalText, StringComparison.Ordinal))
            return false;
        // Places a zero-length selection at the end of the rewritten text. For example, a prefix
        // of 12 chars and final text of 30 gives offset 42.
        return selection.Select(before.Length + finalText.Length, 0, field);
    }

    /// <summary>
    /// The flat-text caret restore, or the host-coordinate one for a host whose text carries its own
    /// block breaks.
    /// </summary>
    internal static bool RestoreCaretToParagraphEnd(ITextSelection selection, TextSnapshot snapshot,
        TextRange paragraph, string finalText)
    {
        // A paragraph that ends the draft leaves the caret where it already is.
        if (paragraph.End != snapshot.Text.Length)
        {
            // Without block breaks, offsets in the snapshot are the same as offsets in the field,
            // so the flat prefix can be used as it is.
            if (snapshot.BlockBreaks is null)
                return RestoreCaretToParagraphEnd(selection, snapshot.Text[..paragraph.Location], finalText);

            return WholeFieldDeltaPaste.RestoreCaretToParagraphEnd(selection, snapshot, paragraph, finalText);
        }
        // Also reached when the paragraph runs to the end of the text; it reports success without
        // moving anything.
        return true;
    }
}
