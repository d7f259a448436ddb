namespace QuareLia.Windows.Controller;

using System;
using System.Collections.Generic;
using QuareLia.Windows.LLM;

/// <summary>
/// The ghost outcome machine's whole world is <see cref="Shown"/>: the pending outcome the
/// writer currently sees.
/// </summary>
/// <remarks>
/// Pure model, no Windows dependency:
/// - <see cref="Reduce"/> folds ONE logical key — the controller side. A tap stamps a
///   <see cref="Path.Tap"/>; the fallback digest folds as a <see cref="Path.Fallback"/>.
/// - <see cref="Read"/> is called by the outcome renderer with the OLD and NEW
///   before-caret strings. The delta's direction names the key: OLD a prefix
///   of NEW is keys taken; NEW a prefix of OLD is a deletion; either way the delta's
///   characters GROUP and REPLAY through <see cref="Reduce"/>, a grapheme being the unit
///   (<see cref="LLM.SwiftText.First"/>, <see cref="LLM.SwiftText.Last"/>). Any other delta — moved caret,
///   edited text — can't be traced key by key and stands down as an external edit.
/// </remarks>
public static class GhostKeystrokeReducer
{
    public enum Key { Character, Backspace, ForwardDelete, PopupClose }
    public enum Path { Tap, Fallback }
    public enum Timer { None, Rearm, Cancel }
    public enum Change { None, Typed, Deleted, Elsewhere }

    public readonly record struct Shown(
        string Ghost, string Anchor, string Original, bool HasCorrections = false)
    {
        // A correction with no promised text is still a PENDING outcome.
        public bool Pending => Ghost.Length > 0 || HasCorrections;

        internal Shown Cleared => this with { Ghost = "", HasCorrections = false };
    }

    public readonly record struct Step(
        Shown Shown,
        bool Ignored, bool StreakReset, bool CorrectionStreakReset, bool WordBoundary,
        string? ParagraphResetCharacter, bool NewlineMovedCaret,
        Timer Completion, Timer Correction, bool FinalTextKept);

    public readonly record struct Reading(
        IReadOnlyList<Step> Steps, Shown Shown, int KeysTaken, bool ExternalEdit);

    public static Step Reduce(Shown shown, Path path, Key key, string characters = "")
    {
        return key switch
        {
            Key.Backspace => Backspace(shown),
            Key.ForwardDelete => Backspace(shown),
            Key.PopupClose => PopupClose(),
            _ => Character(shown, path, characters),
        };
    }

    private static Step PopupClose() => new(new("", "", "", false), true, false, false, false, null, false, Timer.Cancel, Timer.Cancel, false);

    private static Step Backspace(Shown shown)
    {
        Step step = Untouched(shown) with { StreakReset = true, Completion = Timer.Rearm };
        if (!shown.Pending) return step;
        // Backspace restores the last grapheme of Original to the front of Ghost. Example: Ghost
        // "lo", Original "hel" becomes Ghost "llo", Original "he". Anchor shrinks in step only
        // when it is non-empty.
        string last = SwiftText.Last(shown.Original);
        // Nothing left in Original to restore, so the shown outcome empties entirely, Anchor
        // included.
        if (last is null) return step with { Shown = new("", "", "", false) };

        return step with
        {
            Shown = shown with
            {
                Ghost = last + shown.Ghost,
                Anchor = shown.Anchor.Length == 0 ? shown.Anchor : SwiftText.DroppingLast(shown.Anchor, 1),
                Original = SwiftText.DroppingLast(shown.Original, 1),
            },
            Completion = Timer.Cancel,
        };
    }

    private static Step Character(Shown shown, Path path, string characters)
    {
        string first = SwiftText.First(characters);

        // The Fallback path must carry exactly one grapheme; a multi-grapheme digest, an empty
        // string or an untyped character cannot be matched against the ghost.
        if (first is null || !SwiftText.IsTyped(first) ||
            path == Path.Fallback && SwiftText.Count(characters) != 1)
        {
            Step butSave = Untouched(shown) with { Completion = Timer.None, Correction = Timer.Cancel };
            // A rejected fallback with a pending outcome clears it and reports Ignored; a rejected
            // tap leaves the shown outcome as it was.
            return path == Path.Fallback && shown.Pending
                ? butSave with { Shown = shown.Cleared, Ignored = true }
                : butSave;
        }

        bool whitespace = SwiftText.IsWhitespace(first);
        Shown ran = shown;
        bool advanced = false;
        bool extinguished = false;

        if (shown.Pending)
        {
            string promised = SwiftText.First(shown.Ghost);
            if (whitespace)
            {
                if (promised is not null && SwiftText.IsWhitespace(promised))
                {
                    // Slicing by the promised grapheme's own length keeps Ghost on grapheme
                    // boundaries, including multi-unit ones.
                    ran = shown with { Ghost = shown.Ghost[promised.Length..] };
                    advanced = true;
                }
                else
                {
                    ran = shown.Cleared;
                    extinguished = true;
                }
            }
            else if (promised is not null)
            {
                // Matching folds diacritics and case on both sides, so "É" typed against a
                // promised "e" still advances.
                if (SwiftText.CanonicallyEqual(SwiftText.FoldingDiacriticsAndCase(first), SwiftText.FoldingDiacriticsAndCase(promised)))
                {
                    ran = shown with { Ghost = shown.Ghost[promised.Length..] };
                    advanced = true;
                }
                else
                {
                    ran = shown.Cleared;
                    extinguished = true;
                }
            }
            else
            {
                // Pending with an empty Ghost means only corrections were pending; any typed
                // character drops them without counting as extinguished.
                ran = shown.Cleared;
            }
        }

        // Anchor and Original always grow by the typed characters, whether the ghost advanced,
        // cleared or was absent.
        ran = ran with { Anchor = ran.Anchor + characters, Original = ran.Original + characters };
        // Ghost fully consumed by a match: the outcome was taken in full, which is what the third
        // Step field (StreakReset) reports. Example: Ghost "a", typed "a" leaves Ghost "" and the flag true.
        bool cashs = advanced && ran.Ghost.Length == 0;

        return new(ran, extinguished, cashs, true,
            whitespace, first, SwiftText.IsNewline(first),
            advanced && ran.Ghost.Length > 0 ? Timer.Cancel : Timer.Rearm,
            Timer.Rearm, true);
    }

    private static Step Untouched(Shown shown) =>
        new(shown, false, false, true, false, null, false, Timer.None, Timer.Rearm, true);

    /// <summary>
    /// The renderer's read. A delta classifies by direction (OLD a prefix of NEW is keys taken;
    /// NEW a prefix of OLD is a deletion) and its characters GROUP and REPLAY key by key through
    /// <see cref="Reduce"/>; any other delta — moved caret, edited text — STANDS DOWN:
    /// <see cref="ExternalEdit"/> with the shown untouched.
    /// </summary>
    public static Reading Read(Shown shown, IReadOnlyList<Key> keys, string previousBeforeCaret, string liveBeforeCaret)
    {
        (Change change, string delta) = Classify(previousBeforeCaret, liveBeforeCaret);
        if (change == Change.None)
            return new(Array.Empty<Step>(), shown, 0, false);
        if (change == Change.Elsewhere)
            return new(Array.Empty<Step>(), shown, keys.Count, true);

        var steps = new List<Step>();
        var running = shown;
        var taken = 0;
        // The delta replays one grapheme per recorded key, in order; key N pairs with grapheme N.
        foreach (var character in SwiftText.Characters(delta))
        {
            // More graphemes than recorded keys means text arrived from somewhere other than these
            // keys, so replay stops and reports an external edit with the steps so far.
            if (taken >= keys.Count)
                return new(steps, running, taken, true);

            var key = keys[taken];
            var typed = change == Change.Typed;
            // A key's kind must agree with the side the delta moved.
            if (typed != (key == Key.Character))
                return new(steps, running, taken, true);

            // Deletions replay with no characters, so Backspace and ForwardDelete both restore
            // from Original rather than from the delta.
            var step = Reduce(running, Path.Tap, key, typed ? character : "");
            steps.Add(step);
            running = step.Shown;
            taken++;
        }

        return new(steps, running, taken, false);
    }

    /// <summary>
    /// The change from OLD to NEW, as <see cref="Change"/> and its characters.
    /// </summary>
    public static (Change Change, string Delta) Classify(string previousBeforeCaret, string liveBeforeCaret)
    {
        // Classification only, so an Ordinal identity.
        if (string.Equals(previousBeforeCaret, liveBeforeCaret, StringComparison.Ordinal)) return (Change.None, "");
        // An empty previous string is a prefix of anything, so any first read classifies as Typed.
        if (liveBeforeCaret.StartsWith(previousBeforeCaret, StringComparison.Ordinal))
            return (Change.Typed, liveBeforeCaret[previousBeforeCaret.Length..]);
        // Ordinal, matching the prefix test above — not grapheme aware.
        if (previousBeforeCaret.StartsWith(liveBeforeCaret, StringComparison.Ordinal))
            return (Change.Deleted, previousBeforeCaret[liveBeforeCaret.Length..]);
        // Neither string is a prefix of the other: the caret moved or text changed mid-line.
        return (Change.Elsewhere, "");
    }
}
