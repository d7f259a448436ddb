using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.UI;

/// <summary>Draws emoji in full colour in the on-screen text surfaces.
///
/// <see cref="Segments"/> splits a text run into colour-emoji clusters and ordinary text, and
/// each emoji that <see cref="ColorEmojiRenderer"/> can draw becomes a
/// <see cref="ColorEmojiInline"/>. Every other character stays an ordinary run.</summary>
internal static class ColorEmoji
{
    /// <summary>A run of text and whether it is a colour-emoji cluster.</summary>
    internal readonly record struct Segment(string Text, bool IsEmoji);

    /// <summary>Splits text into colour-emoji clusters and the text around them, in order.
    /// Grapheme clusters come from <see cref="SwiftText.Characters"/>, so ZWJ sequences, flags
    /// and skin-tone / keycap sequences each stay whole. A cluster is an emoji when
    /// <see cref="IsEmoji"/> says so; every other cluster joins the surrounding text run.</summary>
    internal static List<Segment> Segments(string text)
    {
        // An empty string gives an empty list, never a single empty run.
        var segments = new List<Segment>();
        // No joiner and nothing at or above U+2030: the whole run is text.
        if (!text.Any(unit => unit == 0x200D || unit >= 0x2030))
        {
            // The quick check can only rule emoji out: every joiner and every scalar at or above
            // U+2030 takes the cluster path, and surrogate units count as above.
            if (text.Length > 0)
                segments.Add(new(text, false));
            return segments;
        }
        // Plain clusters pile up here so that consecutive text becomes one run instead of one per
        // cluster.
        var plain = new StringBuilder();
        foreach (var cluster in SwiftText.Characters(text))
        {
            if (!IsEmoji(cluster))
            {
                plain.Append(cluster);
                continue;
            }
            // Flush the pending text first so the segments keep their original order around each
            // emoji.
            if (plain.Length > 0)
                segments.Add(new(plain.ToString(), false));
            plain.Clear();
            segments.Add(new(cluster, true));
        }
        if (plain.Length > 0)
            segments.Add(new(plain.ToString(), false));
        return segments;
    }

    /// <summary>Whether a grapheme cluster is a colour emoji: its first scalar is an emoji and
    /// either has emoji presentation by default or is followed by a joiner, keycap, skin-tone
    /// modifier or VS16. Any VS15 forces text presentation.</summary>
    internal static bool IsEmoji(string character)
    {
        // Only the first scalar decides whether the cluster is an emoji at all; later scalars can
        // only switch colour on.
        var first = true;
        var isEmoji = false; // the first scalar carries the emoji property
        var colour = false; // emoji presentation default, or a joiner / keycap / skin tone / VS16
        foreach (var rune in character.EnumerateRunes())
        {
            var value = rune.Value;
            // VS15 anywhere in the cluster wins over emoji presentation and VS16, wherever it
            // sits.
            if (value == 0xFE0E)
                return false; // VS15 forces text presentation
            if (first)
            {
                first = false;
                if (SwiftText.IsEmojiPresentation(value))
                    colour = true;
                isEmoji = UnicodeProperties.IsEmoji(value);
                continue;
            }
            // U+1F3FB to U+1F3FF are the five skin-tone modifiers; a joiner, keycap or VS16 also
            // asks for colour.
            if (value is 0x200D or 0x20E3 or >= 0x1F3FB and <= 0x1F3FF or 0xFE0F)
                colour = true;
        }
        // A default-text symbol such as a plain heart needs a following VS16 or joiner to count,
        // and a colourful scalar without the emoji property never counts.
        return isEmoji && colour;
    }

    /// <summary>Adds a string to a host block as plain runs and colour-emoji inlines, and
    /// returns the inlines added in order. An emoji the renderer cannot draw stays a plain
    /// run.</summary>
    internal static List<Inline> Add(TextBlock host, string text, System.Windows.Media.Brush? brush, double pixelsPerDip)
    {
        var slots = new List<Inline>();
        // Colour the emoji are drawn with: the brush's colour when solid, otherwise white.
        var ink = (brush ?? host.Foreground) is SolidColorBrush solid ? solid.Color : Colors.White;
        foreach (var segment in Segments(text))
        {
            Inline slot;
            DrawnEmoji? drawn = segment.IsEmoji
                ? ColorEmojiRenderer.Draw(segment.Text, host.FontSize, pixelsPerDip, ink)
                : null;
            // A null from the renderer, or a text segment, keeps the text as a run so nothing in
            // the string is lost.
            if (drawn is null)
                slot = Plain(segment.Text, brush);
            else
                slot = new ColorEmojiInline(segment.Text, drawn);

            host.Inlines.Add(slot);
            slots.Add(slot);
        }
        // Name runs over every inline in the host, including earlier additions, so the automation
        // name covers the whole block.
        Name(host);
        return slots;
    }

    /// <summary>Clears a host block and its automation override.</summary>
    internal static void Clear(TextBlock host)
    {
        host.Inlines.Clear();
        host.ClearValue(AutomationProperties.NameProperty);
    }

    /// <summary>When the block holds emoji inlines, sets its automation name to the full text so
    /// screen readers still read the emoji; otherwise clears the override.</summary>
    private static void Name(TextBlock host)
    {
        // With no emoji image present the runs are read directly, so the override is removed.
        if (host.Inlines.OfType<ColorEmojiInline>().Any())
            AutomationProperties.SetName(host, string.Concat(host.Inlines.Select(TextOf)));
        else
            host.ClearValue(AutomationProperties.NameProperty);
    }

    private static Run Plain(string text, System.Windows.Media.Brush? brush)
    {
        var run = new Run(text);
        if (brush is not null)
            run.Foreground = brush;
        return run;
    }

    /// <summary>
    /// Any other inline type adds nothing to the automation name.
    /// </summary>
    internal static string TextOf(Inline inline) => inline is Run run ? run.Text
                                                   : inline is ColorEmojiInline emoji ? emoji.Text
                                                   : "";
}
