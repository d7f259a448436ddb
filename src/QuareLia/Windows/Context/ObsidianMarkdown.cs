using System;
using System.Linq;
using QuareLia.Windows.LLM;
using static QuareLia.Windows.LLM.SwiftText;

namespace QuareLia.Windows.Context {
    /// <summary>
    /// Obsidian's live edit surface (CodeMirror) holds raw markdown — unlike Teams,
    /// where the rendering has already replaced the source.
    /// </summary>
    internal static class ObsidianMarkdown {
        /// <summary>
        /// Transplants a stripped-layer correction into the raw source. When the direct graft
        /// can't be placed, it is retried with the block prefixes stripped from both layers.
        /// Null when the change can't be located.
        /// </summary>
        internal static string Transplant(string source, string strippedOriginal, string strippedCorrected) {
            // Layers that already agree take the correction whole.
            if (strippedOriginal.CanonicallyEqual(source)) return strippedCorrected;
            // Leading indentation is dropped from both layers so the graft is not tied to the
            // indentation in the stripped text.
            string strippedOriginalLine = DroppingLeadingWhitespace(strippedOriginal);
            string strippedCorrectedLine = DroppingLeadingWhitespace(strippedCorrected);
            // The shared diff owns locating the change and its prefix/suffix grafting.
            string direct = MarkdownFormatting.Graft(source, strippedOriginalLine, strippedCorrectedLine);
            if (direct != null) return direct;
            // Retry with the block prefixes stripped from both layers.
            string cleanOriginal = StripBlockPrefix(strippedOriginalLine);
            string cleanCorrected = StripBlockPrefix(strippedCorrectedLine);
            // The retry runs only when stripping changed one of the layers; otherwise it would
            // repeat the graft that just failed.
            if (!cleanOriginal.CanonicallyEqual(strippedOriginalLine) || !cleanCorrected.CanonicallyEqual(strippedCorrectedLine))
                return MarkdownFormatting.Graft(source, cleanOriginal, cleanCorrected);
            return null;
        }

        /// <summary>
        /// The document with the paragraph line rebuilt around <paramref name="finalText"/> (document
        /// text + final caret). The line holding the analyzed text as a subsequence with the least
        /// length distance wins; ties go to the earlier line.
        /// </summary>
        internal static (string Document, bool Grafted, int Caret) RebuildDocument(string document, string analyzedParagraph, string finalText) {
            // Matching uses the paragraph without its block prefix, because the prefix text may
            // not appear in the same form in the source line.
            string needle = StripBlockPrefix(analyzedParagraph).TrimmingWhitespaces();
            if (needle.Length == 0) return (document, false, 0);
            string[] lines = document.ComponentsSeparatedByLineFeed();
            int analyzedLength = analyzedParagraph.Length;
            int best = -1;
            long bestDistance = long.MaxValue;
            for (int i = 0; i < lines.Length; i++) {
                // A line qualifies when the needle's characters appear in it in order, gaps
                // allowed, so markdown markers in the line between the words do not prevent a
                // match.
                if (!IsSubsequence(needle, lines[i])) continue;
                long distance = Math.Abs(lines[i].Length - analyzedLength);
                // The comparison is strict, so the earlier line keeps a tie; a line 3 chars longer
                // and one 3 chars shorter than the paragraph are equally close.
                if (distance < bestDistance) { bestDistance = distance; best = i; }
            }
            if (best < 0) return (document, false, 0);
            // When the graft cannot place the change, the whole line is replaced with the final
            // text and the line's markdown is lost.
            lines[best] = Transplant(lines[best], analyzedParagraph, finalText) ?? finalText;
            int caret = 0;
            // The +1 counts the "\n" removed by the split; with lines "ab" and "cde" and best = 1
            // the caret is 3 + 3 = 6, the end of the rebuilt line.
            for (int i = 0; i < best; i++) caret += lines[i].Length + 1;
            caret += lines[best].Length;
            return (String.Join("\n", lines), true, caret);
        }

        /// <summary>
        /// Letters and digits only, lowercased. Character-level so non-Latin prose tails still
        /// match, keeping the letters Swift keeps (CJK, accents) rather than CLR's is-letter
        /// set; whitespace, punctuation, markdown markers and math symbols are all dropped
        /// (e.g. `**Class A2 (>3,500 tCO2e):**` against its stripped `Class A2 (>3,500 tCO2e):`).
        /// </summary>
        private static string Alphanumerics(string value) {
            var builder = new System.Text.StringBuilder(value.Length);
            for (int i = 0; i < value.Length;) {
                (int scalar, int length) = IcuRegexSemantics.CodePointAt(value, i);
                // The whole code point is appended, so a surrogate pair stays together.
                if (IsAlphanumericScalar(scalar)) builder.Append(value, i, length);
                i += length;
            }
            return builder.ToString().Lowercased();
        }

        private static bool IsSubsequence(string needle, string haystack) {
            if (needle.Length == 0) return true;
            int index = 0;
            // Greedy in-order matching: "ac" is a subsequence of "abc", "ca" is not.
            for (int i = 0; i < haystack.Length && index < needle.Length; i++)
                if (haystack[i] == needle[index]) index++;
            return index == needle.Length;
        }

        /// <summary>
        /// Whether the letters and digits of <paramref name="analyzed"/> appear, in order, inside
        /// <paramref name="source"/>.
        /// </summary>
        internal static bool ParagraphsMatchIgnoringWhitespace(string source, string analyzed) {
            string analyzedSequence = Alphanumerics(analyzed);
            return analyzedSequence.Length > 0 && IsSubsequence(analyzedSequence, Alphanumerics(source));
        }

        /// <summary>
        /// Whether the letters and digits of <paramref name="source"/> are a strict tail of those
        /// of <paramref name="analyzed"/>.
        /// </summary>
        internal static bool SourceIsTailOfParagraph(string source, string analyzed) {
            string sourceSequence = Alphanumerics(source);
            string analyzedSequence = Alphanumerics(analyzed);
            // The length check makes the tail strict: identical sequences return false.
            return sourceSequence.Length > 0 && SwiftText.Count(sourceSequence) < SwiftText.Count(analyzedSequence)
                && SwiftText.HasSuffix(analyzedSequence, sourceSequence);
        }

        internal static string StripBlockPrefix(string value) => MarkdownFormatting.StripBlockPrefix(value);

        /// <summary>The paragraph at the pending-correction moment; falls back to the live one.</summary>
        internal static string AnalyzedParagraph(string pendingOriginalText, string liveParagraph) {
            // Item2 is the paragraph that ends at the close of the pending text; an empty result
            // falls back to the live paragraph.
            string pending = SuggestionEngine.CurrentParagraph(pendingOriginalText, pendingOriginalText.Length).Item2;
            return pending.Length == 0 ? liveParagraph : pending;
        }

        private static string DroppingLeadingWhitespace(string value) {
            // Whitespace is measured in whole characters and summed as UTF-16 lengths, so the
            // substring never splits a character.
            int drop = SwiftText.Characters(value).TakeWhile(SwiftText.IsWhitespace).Sum(character => character.Length);
            return value.Substring(drop);
        }
    }
}
