using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using QuareLia.Windows.LLM;
using static QuareLia.Windows.LLM.SwiftText;

namespace QuareLia.Windows.Context {
    /// <summary>
    /// Rewrites OneNote's HTML clipboard fragment so corrected plain text can be pasted back
    /// while each text run keeps its own markup.
    /// </summary>
    internal static class OneNoteClipboardHtml {
        internal sealed record TextNode(int Start, int Length, string Text);

        private const string StartFragment = "<!--StartFragment-->";
        private const string EndFragment = "<!--EndFragment-->";
        private const char NoBreakSpace = '\u00A0';
        private const int TabSpaces = 8;

        /// <summary>
        /// The clipboard document with the fragment text replaced by <paramref name="finalText"/>,
        /// routed per source node. Each node keeps its own escaped text when its text is unchanged
        /// in the final plain text and holds no tab, which protects style, font, color and link
        /// markup; changed text is escaped afresh. Null when a marker is missing or the copied
        /// plain text doesn't reconcile with the fragment's text nodes.
        /// </summary>
        internal static string Patched(string clipboard, string copiedPlain, string finalText) {
            // Empty copied or final text gives no characters to route to nodes, so the patch is
            // refused.
            if (string.IsNullOrEmpty(clipboard) || finalText.Length == 0 || copiedPlain.Length == 0) return null;
            int envelope = clipboard.IndexOf('<');
            int start = clipboard.IndexOf(StartFragment, StringComparison.Ordinal);
            int end = clipboard.LastIndexOf(EndFragment, StringComparison.Ordinal);
            // The envelope must start at or before the start marker, and the last end marker must
            // come after it; otherwise the offsets would slice outside the fragment.
            if (envelope < 0 || start < envelope || end < start) return null;
            start += StartFragment.Length;
            var nodes = TextNodes(clipboard, start, end);
            // A fragment with no text nodes cannot own any copied character, so it is treated as a
            // mismatch.
            int[] owners = nodes.Count == 0 ? null : Owners(nodes, copiedPlain);
            if (owners == null) return null;
            string[] rewritten = Rewritten(copiedPlain, owners, finalText, nodes.Count);
            var fragment = new StringBuilder(end - start);
            int cursor = start;
            for (int i = 0; i < nodes.Count; i++) {
                var node = nodes[i];
                fragment.Append(clipboard, cursor, node.Start - cursor);
                string plain = Plain(copiedPlain, owners, i);
                // A node whose copied text held a tab is always re-escaped, because the tab was
                // matched against a run of non-breaking spaces and its original markup cannot be
                // reused.
                bool unchanged = rewritten[i] == plain && !plain.Contains('\t');
                fragment.Append(unchanged
                    ? clipboard.AsSpan(node.Start, node.Length)
                    : Escaped(rewritten[i]).AsSpan());
                cursor = node.Start + node.Length;
            }
            // Markup after the last text node, up to the end marker, is copied unchanged.
            fragment.Append(clipboard, cursor, end - cursor);
            return Monitoring.ClipboardHtml.EnvelopeDocument(
                clipboard.Substring(envelope, start - envelope), fragment.ToString(), clipboard.Substring(end));
        }

        /// <summary>
        /// The fragment's text runs between tags, each with its position and decoded text. A tag
        /// that doesn't close inside the fragment yields no nodes.
        /// </summary>
        internal static IReadOnlyList<TextNode> TextNodes(string clipboard, int start, int end) {
            var nodes = new List<TextNode>();
            int cursor = start;
            while (cursor < end) {
                if (clipboard[cursor] == '<') {
                    int close = clipboard.IndexOf('>', cursor);
                    // A tag cut off at the fragment end returns no nodes at all, so Patched gives
                    // up and does not guess where text begins.
                    if (close < 0 || close >= end) return Array.Empty<TextNode>();
                    cursor = close + 1;
                    continue;
                }
                int next = clipboard.IndexOf('<', cursor, end - cursor);
                int stop = next < 0 ? end : next;
                // Start and Length point at the raw, still-escaped span so it can be copied back
                // as it was; Text holds the decoded form used for matching.
                nodes.Add(new TextNode(cursor, stop - cursor, Decoded(clipboard.AsSpan(cursor, stop - cursor))));
                cursor = stop;
            }
            return nodes;
        }

        /// <summary>
        /// A run's text as displayed: CR, LF and CRLF become single spaces, numeric references and
        /// the nbsp, amp, lt, gt, quot and apos entities decode, and any other ampersand stays literal.
        /// </summary>
        internal static string Decoded(ReadOnlySpan<char> raw) {
            var decoded = new StringBuilder(raw.Length);
            for (int i = 0; i < raw.Length; i++) {
                char c = raw[i];
                if (c == '\r') {
                    if (i + 1 < raw.Length && raw[i + 1] == '\n') i++;
                    decoded.Append(' ');
                } else if (c == '\n') decoded.Append(' ');
                else if (c == '&' && Reference(raw.Slice(i)) is { } reference) {
                    decoded.Append(reference.Expansion);
                    i += reference.Length - 1;
                }
                else decoded.Append(c);
            }
            return decoded.ToString();
        }

        private static (string Expansion, int Length)? Reference(ReadOnlySpan<char> raw) {
            // Only the first 12 characters are searched for the semicolon, so a stray ampersand
            // does not pull in text far beyond it.
            int semicolon = raw.Slice(0, Math.Min(raw.Length, 12)).IndexOf(';');
            // A semicolon at index 0 or 1 leaves an empty reference body, so the ampersand is kept
            // as literal text.
            if (semicolon < 2) return default;
            ReadOnlySpan<char> body = raw.Slice(1, semicolon - 1);
            if (body[0] == '#') {
                bool hex = body.Length > 1 && (body[1] == 'X' || body[1] == 'x');
                if (!int.TryParse(hex ? body.Slice(2) : body.Slice(1),
                        hex ? NumberStyles.AllowHexSpecifier : NumberStyles.None,
                        CultureInfo.InvariantCulture, out int scalar)
                    || scalar < 0 || scalar > 0x10FFFF || (scalar >= 0xD800 && scalar <= 0xDFFF)) return default;
                return (char.ConvertFromUtf32(scalar), semicolon + 1);
            }
            return body.SequenceEqual("nbsp".AsSpan()) ? (NoBreakSpace.ToString(), semicolon + 1)
                 : body.SequenceEqual("amp".AsSpan()) ? ("&", semicolon + 1)
                 : body.SequenceEqual("lt".AsSpan()) ? ("<", semicolon + 1)
                 : body.SequenceEqual("gt".AsSpan()) ? (">", semicolon + 1)
                 : body.SequenceEqual("quot".AsSpan()) ? ("\"", semicolon + 1)
                 : body.SequenceEqual("apos".AsSpan()) ? ("'", semicolon + 1)
                 : ((string, int)?)null;
        }

        /// <summary>
        /// The node index of every character in the copy's plain text, by matching the copied text
        /// against the nodes' decoded text. A tab matches up to eight non-breaking spaces, a space
        /// and a non-breaking space match each other, and the nodes may carry extra spaces. Null
        /// when the copy doesn't match.
        /// </summary>
        internal static int[] Owners(IReadOnlyList<TextNode> nodes, string plain) {
            var nodeText = new StringBuilder();
            var ownerByOffset = new List<int>();
            for (int i = 0; i < nodes.Count; i++)
                foreach (char c in nodes[i].Text) { nodeText.Append(c); ownerByOffset.Add(i); }
            var owners = new int[plain.Length];
            int cursor = 0;
            for (int i = 0; i < plain.Length; i++) {
                char wanted = plain[i];
                while (cursor < nodeText.Length && nodeText[cursor] == ' ' && wanted is not (' ' or NoBreakSpace or '\t')) cursor++;
                if (cursor >= nodeText.Length) return null;
                char actual = nodeText[cursor];
                if (wanted == '\t' && actual == NoBreakSpace) {
                    owners[i] = ownerByOffset[cursor];
                    // One tab takes up to eight non-breaking spaces; "\t" against four of them
                    // consumes all four and leaves the cursor on the next character.
                    for (int spaces = 0; spaces < TabSpaces && cursor < nodeText.Length && nodeText[cursor] == NoBreakSpace; cursor++, spaces++) ;
                    continue;
                }
                if (actual != wanted && !((wanted is ' ' or NoBreakSpace) && (actual is ' ' or NoBreakSpace))) return null;
                owners[i] = ownerByOffset[cursor++];
            }
            while (cursor < nodeText.Length) if (nodeText[cursor++] != ' ') return null;
            return owners;
        }

        /// <summary>
        /// The final text split per node: each kept character inherits the owner of its matching
        /// copied character, inserted characters inherit the nearest owner before them (else the
        /// one after), and changed words are then settled on a single owner.
        /// </summary>
        internal static string[] Rewritten(string plain, int[] owners, string finalText, int nodeCount) {
            var source = SwiftText.Characters(plain);
            var sourceOwner = new int[source.Length];
            for (int i = 0, sourceOffset = 0; i < source.Length; i++) {
                // Owners is indexed by UTF-16 offset, so each character takes the owner of its
                // first code unit, and the offset advances by the character's full length.
                sourceOwner[i] = owners[sourceOffset];
                sourceOffset += source[i].Length;
            }
            string[] target = SwiftText.Characters(finalText);
            var (inserted, deleted) = CharacterDifference(
                SwiftText.ComparableCharacters(plain), SwiftText.ComparableCharacters(finalText));
            var removed = new HashSet<int>(deleted);
            var introduced = new HashSet<int>(inserted);
            var shares = new int?[target.Length];
            for (int i = 0, sourceOffset = 0; i < target.Length; i++) {
                if (introduced.Contains(i)) continue;
                while (sourceOffset < sourceOwner.Length && removed.Contains(sourceOffset)) sourceOffset++;
                if (sourceOffset < sourceOwner.Length) shares[i] = sourceOwner[sourceOffset++];
            }
            int? nearestBefore = null;
            for (int i = 0; i < shares.Length; i++) {
                if (shares[i] is int share) nearestBefore = share;
                else shares[i] = nearestBefore;
            }
            int? nearestAfter = null;
            // The backward pass only fills a prefix of inserted characters that had no owner
            // before them.
            for (int i = shares.Length - 1; i >= 0; i--) {
                if (shares[i] is int share) nearestAfter = share;
                else shares[i] = nearestAfter;
            }
            SnapChangedWords(target, shares, introduced);
            var rebuilt = Enumerable.Range(0, nodeCount).Select(_ => new StringBuilder()).ToArray();
            // A share still null here means no character had an owner; GetValueOrDefault then puts
            // it in node 0.
            for (int i = 0; i < target.Length; i++) rebuilt[shares[i].GetValueOrDefault()].Append(target[i]);
            return rebuilt.Select(text => text.ToString()).ToArray();
        }

        /// <summary>
        /// The common-subsequence diff can place an inserted letter in either equivalent run. Treat
        /// each maximal changed word as one reviewed token instead of letting code points from
        /// adjacent nodes interleave; the owner most of its characters carry hosts the whole word.
        /// </summary>
        private static void SnapChangedWords(string[] characters, int?[] shares, HashSet<int> insertedOffsets) {
            int index = 0;
            while (index < characters.Length) {
                if (characters[index].IsWhitespace()) { index++; continue; }
                int end = index;
                while (end < characters.Length && !characters[end].IsWhitespace()) end++;
                // Words containing no inserted character keep their per-character owners.
                if (!Enumerable.Range(index, end - index).Any(insertedOffsets.Contains)) { index = end; continue; }
                var counts = new List<(int? Share, int Count)>();
                for (int offset = index; offset < end; offset++) {
                    int existing = counts.FindIndex(entry => entry.Share == shares[offset]);
                    if (existing >= 0) counts[existing] = (counts[existing].Share, counts[existing].Count + 1);
                    else counts.Add((shares[offset], 1));
                }
                int? best = null;
                int bestCount = -1;
                foreach (var (share, count) in counts)
                    if (count > bestCount) { best = share; bestCount = count; }
                for (int offset = index; offset < end; offset++) shares[offset] = best;
                index = end;
            }
        }

        /// <summary>
        /// The copied plain characters owned by <paramref name="node"/>.
        /// </summary>
        private static string Plain(string plain, int[] owners, int node) {
            var text = new StringBuilder();
            for (int i = 0; i < plain.Length; i++) if (owners[i] == node) text.Append(plain[i]);
            return text.ToString();
        }

        internal static string Escaped(string text) {
            var escaped = new StringBuilder(text.Length);
            foreach (char c in text) escaped.Append(c switch {
                '&' => "&amp;", '<' => "&lt;", '>' => "&gt;", ' ' => "&#32;", '\t' => "&#9;", _ => c.ToString() });
            return escaped.ToString();
        }
    }
}
