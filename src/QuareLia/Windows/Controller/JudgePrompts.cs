using System.Security.Cryptography;
using System.Text;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Controller;

/// <summary>
/// The judge prompts (noise, page surface, loop, sensitive and phrase) and their
/// decisions: the few-shot frames and the pure functions under them. Prompt text
/// and shot lists live in JudgePromptData.
/// </summary>
static class JudgePrompts
{
    /// <summary>
    /// The noise shots contain no blank lines, so JoinParts only trims them. Their " | " text reads
    /// like the separator the live suffix produces.
    /// </summary>
    internal static readonly string NoisePrefix =
        JudgePromptData.NoiseInstruction +
        string.Concat(JudgePromptData.NoiseShots.Select(shot =>
            $"New text: {JoinParts(shot.Text)}\nAnswer: {shot.Answer}\n\n"));
    /// <summary>
    /// Built once at type initialisation. Each surface call then reuses this exact prefix.
    /// </summary>
    internal static readonly string SurfacePrefix =
        JudgePromptData.SurfaceInstruction +
        string.Concat(JudgePromptData.SurfaceShots.Select(shot =>
            $"Page:\n{SurfacePage(shot.Role, shot.Page)}\nAnswer: {shot.Answer}\n\n"));

    /// Changes with the pinned model and the surface prompt.
    internal static readonly string SurfaceMemoryVersion = Convert.ToHexStringLower(
        SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{JudgeModelPin.Current.Sha256}\n{SurfacePrefix}\ngate=not-other")))[..16];

    internal static readonly string LoopPrefix = TagPrefix(
        JudgePromptData.LoopInstruction,
        JudgePromptData.LoopField,
        JudgePromptData.LoopShots);
    internal static readonly string SensitivePrefix = TagPrefix(
        JudgePromptData.SensitiveInstruction,
        JudgePromptData.SensitiveField,
        JudgePromptData.SensitiveShots);
    internal static readonly string PhrasePrefix = TagPrefix(
        JudgePromptData.PhraseInstruction,
        JudgePromptData.PhraseField,
        JudgePromptData.PhraseShots);

    /// <summary>
    /// Splits on blank lines, trims each part and drops empty ones. For example, "a\n\n \n\nb"
    /// becomes "a | b".
    /// </summary>
    internal static string JoinParts(string text) =>
        string.Join(JudgePromptData.NoisePartSeparator,
            SwiftText.ComponentsSeparatedBy(text, "\n\n")
                .Select(SwiftText.TrimmingWhitespacesAndNewlines)
                .Where(part => part.Length > 0));

    /// <summary>
    /// The new lines are joined with blank lines and then split again, so each line, and any
    /// paragraph inside a line, becomes its own part.
    /// </summary>
    internal static string NoiseSuffix(IReadOnlyList<string> newLines) =>
        $"New text: {JoinParts(string.Join("\n\n", newLines))}\nAnswer:";

    /// <summary>
    /// The focused box's role after "FOCUS|AXTextArea ", then the capped page text.
    /// The surface shots use this shape.
    /// </summary>
    internal static string SurfacePage(string focus, string text) =>
        $"FOCUS|AXTextArea {focus}\n\n{Capped(text)}";

    /// <summary>
    /// The captured page shaped for a look: markdown stripped of its meta line,
    /// capped to the first 1750 characters.
    /// </summary>
    internal static string SurfaceBody(string observationMarkdown)
    {
        // The meta line is stripped only when it matches exactly and is followed by a newline. Any
        // other first line is kept as page text.
        var rest = observationMarkdown.StartsWith(
            "WEBSITE_OBSERVATION\n",
            StringComparison.Ordinal)
                ? observationMarkdown.Substring(
                    "WEBSITE_OBSERVATION\n".Length)
                : observationMarkdown;
        // Trimmed before capping, so leading blank space does not use up the 1750-character cap.
        return Capped(SwiftText.TrimmingWhitespacesAndNewlines(rest));
    }

    /// <summary>The surface chats' final question after their page block.</summary>
    internal static string SurfaceSuffix(string body) =>
        $"Page:\n{body}\nAnswer:";

    /// <summary>
    /// The same page seen again: the last SurfaceSecondLookChars characters of the text
    /// under the first line, their first partial line dropped, behind that first line.
    /// Null when there is no first line or the text is not longer than that.
    /// </summary>
    internal static string? SurfaceSecondLookBody(string body)
    {
        // The first line is kept as the header. Text with no newline has nothing beneath it to
        // look at again.
        var line = body.IndexOf('\n');
        if (line < 0)
            return null;
        var text = SwiftText.TrimmingWhitespacesAndNewlines(body.Substring(line + 1));
        // Counts runes, matching Capped, so the 500 limit is in characters rather than UTF-16
        // units.
        var characters = text.EnumerateRunes().Count();
        if (characters <= JudgePromptData.SurfaceSecondLookChars)
            return null;
        // The length of the first (n-500) runes gives the UTF-16 index where the last 500 runes
        // begin. For example, 1200 runes skip 700 and keep 500.
        var rest = text.Substring(Capped(text, characters - JudgePromptData.SurfaceSecondLookChars).Length);
        var cut = rest.IndexOf('\n');
        // Drops the cut-off first line, unless the only newline is the final character, in which
        // case the tail is kept whole.
        if (cut >= 0 && cut < rest.Length - 1)
            rest = rest.Substring(cut + 1);
        // The header is rejoined with a blank line, matching the shape of SurfacePage.
        return body.Substring(0, line) + "\n\n" +
            SwiftText.TrimmingWhitespacesAndNewlines(rest);
    }

    internal static string Capped(string text) =>
        Capped(text, JudgePromptData.SurfaceMaxPageChars);

    /// <summary>
    /// Every line break becomes a space, so the text stays on its single field line before
    /// "Answer:". It is then capped at 600 characters.
    /// </summary>
    internal static string TagText(string text) =>
        Capped(text.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Replace('\n', ' ')
            .Trim(' ', '\t'),
            JudgePromptData.TagMaxChars);

    static string TagPrefix(
        string instruction,
        string field,
        (string[] Parts, string Answer)[] shots) =>
        instruction +
        string.Concat(shots.Select(shot =>
            $"{field}: " +
            $"{string.Join(JudgePromptData.TagPartSeparator, shot.Parts)}\n" +
            $"Answer: {shot.Answer}\n\n"));

    internal static string LoopSuffix(string text) =>
        JudgePromptData.LoopField + ": " + TagText(text) + "\nAnswer:";
    internal static string SensitiveSuffix(string text) =>
        JudgePromptData.SensitiveField + ": " + TagText(text) + "\nAnswer:";
    internal static string PhraseSuffix(string phrase) =>
        JudgePromptData.PhraseField + ": " + TagText(phrase) + "\nAnswer:";

    /// <summary>The score at index minus the best of the other scores.</summary>
    internal static float Gap(IReadOnlyList<float> scores, int index) =>
        scores[index] - Enumerable.Range(0, scores.Count)
            .Where(i => i != index).Max(i => scores[i]);

    /// <summary>
    /// The loop decision from its three candidate scores in
    /// JudgePromptData.LoopLabels order (PROMISE, QUESTION, NONE): QUESTION from
    /// inbound text needs Gap(QUESTION) >= LoopQuestionGap, PROMISE from outbound text needs
    /// Gap(PROMISE) >= LoopPromiseGap. Null when the scores are unusable or the label falls short.
    /// </summary>
    internal static string? DecideLoop(IReadOnlyList<float> scores, bool fromUser)
    {
        if (scores.Count != JudgePromptData.LoopLabels.Length || scores.Any(s => !float.IsFinite(s)))
            return null;
        // Inbound text can only yield question and the user's own text only promise. NONE is never
        // returned; it just competes in the gap.
        if (!fromUser)
            return Gap(scores, Array.IndexOf(JudgePromptData.LoopLabels, "QUESTION"))
                >= JudgePromptData.LoopQuestionGap ? "question" : null;
        return Gap(scores, Array.IndexOf(JudgePromptData.LoopLabels, "PROMISE")) >= JudgePromptData.LoopPromiseGap
            ? "promise" : null;
    }

    /// <summary>
    /// Sensitivity decision from the SENSITIVE/NORMAL pair in JudgePromptData.SensitiveLabels
    /// order: flagged when Gap(SENSITIVE) >= JudgePromptData.SensitiveGap. False when the
    /// two scores are absent or not finite, the call fails open.
    /// </summary>
    internal static bool DecideSensitive(IReadOnlyList<float> scores)
    {
        // Fails closed to not sensitive on a bad score count or non-finite values.
        if (scores.Count != JudgePromptData.SensitiveLabels.Length ||
                scores.Any(s => !float.IsFinite(s)))
            return false;
        return Gap(scores, Array.IndexOf(JudgePromptData.SensitiveLabels, "SENSITIVE"))
            >= JudgePromptData.SensitiveGap;
    }

    /// <summary>
    /// Phrase-memory decision from the HABIT/COMMON pair in
    /// JudgePromptData.PhraseLabels order: a habit worth keeping when
    /// Gap(HABIT) >= JudgePromptData.PhraseHabitGap. False when the two scores are absent or not
    /// finite, which keeps the memory shut by default.
    /// </summary>
    internal static bool DecidePhrase(IReadOnlyList<float> scores)
    {
        if (scores.Count != JudgePromptData.PhraseLabels.Length ||
                scores.Any(s => !float.IsFinite(s)))
            return false;
        return Gap(scores, Array.IndexOf(JudgePromptData.PhraseLabels, "HABIT"))
            >= JudgePromptData.PhraseHabitGap;
    }

    /// <summary>
    /// A UTF-16 length within the limit implies a rune count within it, so the loop runs only for
    /// longer strings.
    /// </summary>
    internal static string Capped(string text, int limit)
    {
        // Rune cap: take whole runes up to limit, so a cut never splits a surrogate pair.
        if (text.Length <= limit)
            return text;
        var chars = 0;
        var index = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            // The break is checked before counting, so exactly `limit` runes are taken.
            if (chars == limit)
                break;
            chars++;
            index += rune.Utf16SequenceLength;
        }
        // Fewer runes than the limit means the text already fits, so it is returned whole.
        return chars < limit ? text : text[..index];
    }
}
