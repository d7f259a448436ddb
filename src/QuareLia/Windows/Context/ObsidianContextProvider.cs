/*
 * Turns the Obsidian editor's raw document value into context text for the app whose id matches
 * case-insensitively. FormatContext removes invisible characters, rejoins bullet markers left
 * alone on a line with their item, strips trailing spaces and tabs before line feeds, collapses
 * blank-line runs to one blank line and trims the ends. The only shared state is the last logged
 * summary, so a diagnostic line is written only when the before/after character counts change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;
using static QuareLia.Windows.LLM.SwiftText;

namespace QuareLia.Windows.Context {
    /// <summary>
    /// Obsidian is an Electron app whose editor is CodeMirror 6 —
    /// <see cref="ObsidianMarkdown"/> owns the markdown side of that support.
    /// </summary>
    internal sealed class ObsidianContextProvider : IAppContextProvider {
        internal const string ApplicationId = "obsidian";

        private string lastLogged;

        public bool Supports(AppIdentity application, AccessibilityFieldSignals signals) =>
            string.Equals(application.Id, ApplicationId, StringComparison.OrdinalIgnoreCase);

        public AppBehaviorOverrides BehaviorOverrides => AppBehaviorOverrides.None;

        /// <summary>
        /// CodeMirror's document body IS the markdown source, so the raw body is fed in.
        /// </summary>
        public bool FormatsDocumentBody => true;

        /// <summary>ExtractContext ignores its argument, so reuse the AXValue the foreground refresh already read.</summary>
        public bool ReadsDocumentFromValue => true;

        public string ExtractContext(ProviderRead read) => "";

        public string FormatContext(string raw) {
            string cleaned = raw;
            foreach (string mark in ZeroWidth) cleaned = cleaned.ReplacingOccurrences(mark, "");
            string[] lines = cleaned.ComponentsSeparatedByLineFeed();
            var joined = new List<string>(lines.Length);
            for (int i = 0; i < lines.Length; i++) {
                string trimmed = lines[i].TrimmingWhitespaces();
                // A marker line such as "-" followed by "" and "Buy milk" becomes "- Buy milk"; if
                // the next non-blank line is another marker, or there is none, the marker line is
                // kept as is.
                if (IsBulletMarker(trimmed)) {
                    int next = i + 1;
                    while (next < lines.Length && lines[next].TrimmingWhitespaces().Length == 0) next++;
                    if (next < lines.Length) {
                        string item = lines[next].TrimmingWhitespaces();
                        // Setting i to next also drops the blank lines that were skipped.
                        if (!IsBulletMarker(item)) { joined.Add(trimmed + " " + item); i = next; continue; }
                    }
                }
                joined.Add(lines[i]);
            }
            // Trailing-whitespace removal runs first, so lines of only spaces become empty and
            // count toward the collapse of three or more line feeds.
            string hiddenDashes = IcuRegex.Replace(IcuRegex.Replace(
                string.Join("\n", joined), "[ \\t]+\\n", "\n"), "\\n{3,}", "\n\n")
                .TrimmingWhitespacesAndNewlines();
            string evidence = $"Obsidian cleaned document body ({SwiftText.Count(raw)} → {SwiftText.Count(hiddenDashes)} chars)";
            // Exchange stores the new summary and returns the old one, so repeated calls with
            // identical counts log nothing.
            if (Interlocked.Exchange(ref lastLogged, evidence) != evidence)
                DevelopmentDiagnostics.DevNoticeLineFor("obsidian-ctx", () => evidence);
            return hiddenDashes;
        }

        private static bool IsBulletMarker(string line) => BulletMarkers.Any(line.CanonicallyEqual);

        private static readonly string[] ZeroWidth = { '\u200B'.ToString(), '\u200C'.ToString(), '\u2060'.ToString(), '\uFEFF'.ToString(), '\uFFFC'.ToString() };
        private static readonly string[] BulletMarkers = { "-", "*", "+" };
    }
}
