/*
 * Classifies a rephrase answer as unchanged, changed or failed by comparing the model's final text
 * with the field's current input, after line breaks and runs of space separators are normalized.
 * When the field reports its paragraph as separate text and image runs, VisibleInputFor rebuilds
 * the paragraph as it is displayed and judges the answer against that form. It substitutes mapped
 * image text and strips shortcodes repeated right after an image. VisibleInputOf and
 * VisibleInputParagraph give callers that start from a writing context, or that want only the
 * text, the same rebuilt paragraph.
 */
namespace QuareLia.Windows.Controller;

using System.Text.RegularExpressions;
using QuareLia.Windows.Context;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Monitoring;

/// Decides how a rephrase answer is presented against the field's current input: unchanged,
/// changed, or failed.
public static class RephrasePresentationPolicy
{
    /// A failed answer closes while the token cap's reset time still lies ahead.
    internal static bool ClosesForCap(RephrasePresentation presentation, DateTimeOffset? capResetsAt, DateTimeOffset now)
        => presentation == RephrasePresentation.Failed && RephraseTriggerPolicy.TokenCapInForce(capResetsAt, now);

    public static RephrasePresentation Resolve(CompletionResult result, string originalText, string currentInput)
        // Empty runs are ordinary non-image input and must behave like plain text.
        => Resolve(result, originalText, currentInput, []);

    internal static RephrasePresentation Resolve(
        CompletionResult result, string originalText, string currentInput,
        IReadOnlyList<InlineEmojiRepair.Run> currentInputRuns)
    {
        var current = Comparable(currentInput);
        // A field that is empty or only whitespace after normalizing fails any answer, even a
        // declared no-change.
        if (current.Length == 0) { return RephrasePresentation.Failed; }
        if (result.IsEmpty)
        {
            // An empty answer is unchanged only when it declared "no change needed" for the
            // paragraph that is still in the field.
            return result.RephraseUnchanged && Comparable(originalText) == current
                ? RephrasePresentation.Unchanged
                : RephrasePresentation.Failed;
        }

        // With no runs, or when the runs do not yield exactly one matching block with images, this
        // is null and the raw input is the comparison target.
        var accessible = VisibleInputFor(currentInput, currentInputRuns);
        if (Comparable(result.FinalText) != Comparable(accessible?.Text ?? currentInput))
        {
            return RephrasePresentation.Changed;
        }
        // Identical text still counts as changed when a repeated shortcode was dropped from the
        // visible form, because the field's own text then differs from what is displayed.
        return accessible?.RequiresHostRepair == true
            ? RephrasePresentation.Changed
            : RephrasePresentation.Unchanged;
    }

    /// <summary>
    /// Text is the paragraph as displayed, with each mapped image replaced by its text; ImageTexts
    /// holds those mapped texts in run order.
    /// </summary>
    internal sealed record VisibleInput(string Text, IReadOnlyList<string> ImageTexts, bool RequiresHostRepair);

    internal static string? VisibleInputParagraph(string input, IReadOnlyList<InlineEmojiRepair.Run> runs)
        => VisibleInputFor(input, runs)?.Text;

    internal static VisibleInput? VisibleInputOf(WritingContext context)
        => !context.Host.Caret.AxValueSplitsInlineEmoji ||
            context.Snapshot.InlineRuns is not { } runs ? null :
            VisibleInputFor(InlineEmojiRepair.InMacOsSpelling(context.Paragraph.ParagraphText), runs);

    /// <summary>
    /// Any run that is neither text nor image ends a block, and each block is tested against the
    /// input on its own. A block that matches but has no image, or has an image that could not be
    /// mapped, contributes null.
    /// </summary>
    internal static VisibleInput? VisibleInputFor(
        string input, IReadOnlyList<InlineEmojiRepair.Run> runs)
    {
        var comparableInput = ComparisonText(input);
        var plain = new System.Text.StringBuilder();
        var visible = new System.Text.StringBuilder();
        var imageTexts = new List<string>();
        var requiresHostRepair = false;
        string? precedingImageText = null;
        var complete = true;
        var hasImage = false;
        var matches = new List<VisibleInput?>();

        // A block matches when its text-only content equals the input, when its visible content
        // equals it and every image mapped, or when it has images and its text-only content equals
        // the input with inline images removed by RemovingInlineImagesAsOnMacOs.
        void FinishBlock()
        {
            var plainText = ComparisonText(plain.ToString());
            var visibleText = ComparisonText(visible.ToString());
            var direct = plainText.CanonicallyEqual(comparableInput)
                || (complete && visibleText.CanonicallyEqual(comparableInput));
            var macOsRemovesImages = complete && hasImage
                && plainText.CanonicallyEqual(ComparisonText(
                    InlineEmojiRepair.RemovingInlineImagesAsOnMacOs(input)));
            if (direct || macOsRemovesImages)
            {
                matches.Add(complete && hasImage
                    ? new VisibleInput(visible.ToString(), [.. imageTexts], requiresHostRepair)
                    : null);
            }
            // Every accumulator resets here, so no text, flag or pending image carries into the
            // next block.
            plain.Clear();
            visible.Clear();
            imageTexts.Clear();
            requiresHostRepair = false;
            precedingImageText = null;
            complete = true;
            hasImage = false;
        }

        foreach (var run in runs)
        {
            switch (run.Kind)
            {
                case InlineEmojiRepair.RunKind.Text:
                    plain.Append(run.Text);
                    // Text right after a mapped image may repeat that image's shortcode; the
                    // repeat is dropped from the visible text only, and the block is flagged for
                    // host repair.
                    if (precedingImageText is { } imageText &&
                        TextByRemovingDuplicatedImagePrefix(run.Text, imageText) is { } repaired)
                    {
                        visible.Append(repaired);
                        requiresHostRepair = true;
                    }
                    else
                    {
                        visible.Append(run.Text);
                    }
                    precedingImageText = null;
                    break;
                case InlineEmojiRepair.RunKind.Image:
                    hasImage = true;
                    if (InlineEmojiRepair.VisibleText(run.Text) is { } mapped)
                    {
                        visible.Append(mapped);
                        imageTexts.Add(mapped);
                        precedingImageText = mapped;
                    }
                    else
                    {
                        // An unmappable image leaves the visible text incomplete, so only the
                        // text-only comparison can still match this block.
                        complete = false;
                        precedingImageText = null;
                    }
                    break;
                default:
                    FinishBlock();
                    break;
            }
        }
        FinishBlock();
        // Zero matches, or two or more blocks that both match the input, leave the visible form
        // undecided.
        return matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Worked example: image text ":smile:" with following text ":smile: hi" gives " hi", and
    /// ":smile hi" also gives " hi". Image text that lacks a colon at either edge, or that is just
    /// "::", gives null.
    /// </summary>
    private static string? TextByRemovingDuplicatedImagePrefix(string text, string imageText)
    {
        if (!imageText.HasPrefix(":") || !imageText.HasSuffix(":") || imageText.Count() <= 2)
        {
            return null;
        }

        var bareColonText = imageText.DroppingLast(1);
        foreach (var visiblePrefix in new[] { imageText, bareColonText })
        {
            if (text.HasPrefix(visiblePrefix)) { return text.DroppingFirst(visiblePrefix.Count()); }
        }
        return null;
    }

    /// <summary>
    /// Unlike Comparable, this also drops an unrenderable list marker, so a marked and an unmarked
    /// paragraph with the same words compare equal.
    /// </summary>
    private static string ComparisonText(string text)
        => SpaceRuns.Replace(
            SlackRichText.WithoutUnrenderableListMarker(text)
                .ReplacingOccurrences("\r\n", "\n").ReplacingOccurrences("\r", "\n"), " ")
            .TrimmingWhitespacesAndNewlines();

    /// CRLF means one line break here, rendered spaces must not decide the
    /// visible model's newline case, and edge whitespace stays outside.
    private static string Comparable(string value)
        => SpaceRuns.Replace(value.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n'), " ").Trim();

    /// <summary>
    /// The pattern matches only space separators, so tabs and line breaks survive the collapse and
    /// still tell texts apart; "a" followed by two no-break spaces and "b" reduces to "a b".
    /// </summary>
    private static readonly Regex SpaceRuns = new(@"\p{Zs}+", RegexOptions.Compiled);
}
