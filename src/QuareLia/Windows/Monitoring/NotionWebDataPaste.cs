/*
 * Replaces the whole contents of a focused field by select-all, copy, patch and paste. The copied
 * web custom data, or a Gecko container converted to that form, has its text replaced with the
 * edit; plain text alone is pasted when no such data comes back or patching yields null. The
 * original clipboard is captured first and is restored when ClipboardRoundTrip returns Restore.
 */
using System.Collections.Generic;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Monitoring;

internal static class NotionWebDataPaste {
    /// <summary>
    /// True when the range starts at 0 and does not end before the field's end; for a field of
    /// length 10, a range covering 0 to 10 counts and one covering 2 to 10 does not.
    /// </summary>
    internal static bool IsWholeField(string field, TextRange paragraph) => paragraph.Location == 0 && !(paragraph.End < field.Length);

    internal static EditOutcome Apply(
        string finalText,
        IClipboardTransport clipboard,
        ISynthesizedKeys keys,
        Func<string> readField,
        Action<int> wait,
        CancellationToken token,
        string? fieldText = null) {
        if (finalText.Length == 0) return EditOutcome.Rejected;

        keys.SelectAll();
        wait(30);
        if (token.IsCancellationRequested) return EditOutcome.FailedOrUnknown;
        // Read after select-all and before the paste, so a later differing read tells the restore
        // loop that the paste changed the field.
        var original = readField();
        var saved = clipboard.Capture();
        var (webData, surrounding, gecko) = Copy(clipboard, keys, wait);
        var patched = webData is null ? null : NotionRichText.PatchedWebCustomData(webData, finalText, fieldText);
        clipboard.Clear();
        if (patched is null) clipboard.Write(html: null, plain: finalText);
        else if (!gecko) clipboard.WriteCustomData(patched, finalText, surrounding);
        else {
            // Gecko-only copies are patched in web-custom-data form and then converted back into a
            // Gecko container; a patch that cannot be split into entries becomes an empty
            // container.
            var entries = SlackDelta.Entries(patched) ?? Array.Empty<(string,string)>();
            clipboard.WriteGeckoCustomData(GeckoCustomData.Container(entries), finalText);
        }
        var sequence = clipboard.SequenceNumber;
        wait(30);
        keys.Paste();
        Logged(patched is null ? "plain" : "notion", finalText);
        // Polls up to 40 times at 50 ms intervals and flags the last attempt to
        // ClipboardRoundTrip; if every attempt keeps waiting, the method still reports Applied
        // without restoring the clipboard.
        for (var attempt = 0; attempt < 40; attempt++) {
            switch (ClipboardRoundTrip.Restore(clipboard.SequenceNumber, sequence, readField() != original, attempt == 39)) {
                case ClipboardRoundTrip.RestoreDecision.Restore:
                    clipboard.Restore(saved);
                    return EditOutcome.Applied;
                case ClipboardRoundTrip.RestoreDecision.Abandon:
                    return EditOutcome.Applied;
                case ClipboardRoundTrip.RestoreDecision.KeepWaiting:
                    wait(50);
                    break;
            }
        }
        return EditOutcome.Applied;
    }

    private static (byte[]? WebData, IReadOnlyList<ClipboardFlavour> SurroundingData, bool GeckoOnly) Copy(
        IClipboardTransport clipboard,
        ISynthesizedKeys keys,
        Action<int> wait) {
        var before = clipboard.SequenceNumber;
        keys.Copy();
        for (var attempt = 0; attempt < 24; attempt++) {
            wait(25);
            // An unchanged sequence number means the copy has not landed yet; the poll allows up
            // to 24 waits of 25 ms, about 600 ms, and then returns no data.
            if (clipboard.SequenceNumber == before) continue;
            var webData = clipboard.ReadCustomData();
            if (webData is not null) return (webData, clipboard.ReadCopySource(), false);
            var gecko = clipboard.ReadGeckoCustomData();
            var entries = gecko is null || gecko.Length == 0 ? null : GeckoCustomData.Entries(gecko);
            return entries is null || entries.Length == 0
                ? (null, Array.Empty<ClipboardFlavour>(), false)
                : (SlackDelta.WebCustomData(entries), Array.Empty<ClipboardFlavour>(), true);
        }
        return (null, Array.Empty<ClipboardFlavour>(), false);
    }

    private static void Logged(string payload, string finalText) =>
        DevelopmentDiagnostics.DevNoticeLineFor("apply", () => $"reformat-paste {SwiftText.Count(finalText)} chars via web-custom-data ({payload})");
}
