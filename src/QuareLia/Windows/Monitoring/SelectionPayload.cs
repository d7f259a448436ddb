using QuareLia.Windows.Context;
using System.Collections.Generic;
using System.Text;

namespace QuareLia.Windows.Monitoring
{
    /// <summary>
    /// One response to a selection read: the captured plain text, any richer clipboard forms it arrived as, and every
    /// clipboard flavour the capture carried, ranked by fidelity.
    /// </summary>
    internal sealed record SelectionPayload(string Plain)
    {
        /// <summary>The HTML form of that text, if the source app put one on the clipboard.</summary>
        internal string? Html { get; init; }

        /// <summary>The page's Web Custom Data payload, if the clipboard carried one; null otherwise.</summary>
        internal byte[]? CustomData { get; init; }

        /// <summary>Firefox's custom clipboard container, if the clipboard carried one; null otherwise.</summary>
        internal byte[]? GeckoContainer { get; init; }

        /// <summary>Every clipboard flavour the capture carried, ranked by fidelity.</summary>
        internal IReadOnlyList<ClipboardFlavour> Source { get; init; } = System.Array.Empty<ClipboardFlavour>();

        /// <summary>
        /// This list is not counted by IsRich or named by Flavours.
        /// </summary>
        internal IReadOnlyList<string>? LandsAsLines { get; init; }

        /// <summary>True when the clipboard carries more than plain text.</summary>
        internal bool IsRich => Html is not null || CustomData is not null || GeckoContainer is not null;

        /// <summary>A short human-readable name ("web custom data", "html", "plain", ...) for logs.</summary>
        internal string Flavours => (CustomData is not null ? "web custom data"
            : GeckoContainer is not null ? "firefox custom data"
            : Html is not null ? "html"
            : "plain") + (Source.Count > 0 ? " with the copy's markers" : "");

        /// <summary>
        /// Only Plain is written out, so the HTML and byte payloads stay out of any log that
        /// formats this record. For Plain "hi" the result is "SelectionPayload { Plain = hi }".
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new();
            builder.Append(nameof(SelectionPayload));
            builder.Append(" { ");
            // PrintMembers always returns true, so the space before the closing brace is always
            // written.
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            // Throws InsufficientExecutionStackException when the stack is nearly exhausted,
            // rather than letting a deep call chain end in an uncatchable stack overflow.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("Plain = ");
            // The selected text is appended verbatim, with no quoting or truncation, so a long
            // selection makes an equally long string.
            builder.Append(Plain);
            return true;
        }
    }
}
