/*
 * Computes word-boundary offsets in UTF-16 code units by walking the string one code point at a
 * time and applying UAX #29 pair rules to each adjacent pair. Of tracks the previous category,
 * scalar and base category, meaning the last category not absorbed by Extend, ZWJ or Format.
 * Decide returns three flags: open a deferred candidate at this index, flush the pending
 * candidate, or break here. Rules that need one code point of lookahead (WB6/WB7, WB7b/WB7c,
 * WB11/WB12) keep their progress in State. The break before a middle mark is held as a candidate
 * and is added only if the expected letter or digit does not follow.
 */
using System.Collections.Generic;

namespace QuareLia.Windows.LLM;

/// <summary>UAX #29 word boundaries with Swift StringProtocol.index(after:) state.</summary>
internal static class SwiftWordBoundaries
{
    /// <summary>
    /// Which deferred rule is in progress. AfterWB6, AfterWB7b and AfterWB12 hold a pending
    /// candidate. AfterMidFlag means the last two regional indicators just formed a complete pair.
    /// AfterWB7a means a Hebrew letter and an apostrophe were just joined.
    /// </summary>
    private enum State
    {
        Ordinary,
        AfterWB6,
        AfterWB7b,
        AfterWB12,
        AfterMidFlag,
        AfterWB7a,
    }

    private static bool HasPendingCandidate(State state)
        => state is State.AfterWB6 or State.AfterWB7b or State.AfterWB12;

    internal static SortedSet<int> Of(string text)
    {
        // The set always holds 0 and text.Length, so an empty string yields just {0}.
        SortedSet<int> boundaries = new() { 0, text.Length };
        State state = State.Ordinary;

        // Starting as if after a line feed puts the first code point under the newline rule, whose
        // break at 0 is already in the set.
        WordBreak previous = WordBreak.LF;
        int previousScalar = '\n';
        WordBreak previousBase = WordBreak.LF;
        int candidate = -1;

        for (int index = 0; index < text.Length;)
        {
            (int scalar, int length) = IcuRegexSemantics.CodePointAt(text, index);
            WordBreak next = UnicodeWordBreak.Of(scalar);
            WordBreak candidateBase = next;

            (bool transition, bool candidateBreak, bool breakHere) = Decide(
                ref state, previous, previousScalar, ref previousBase, next, scalar, ref candidateBase);

            if (candidateBreak && candidate >= 0)
                boundaries.Add(candidate);
            // Records the index of the middle mark; whether a break falls there is settled by the
            // next code point.
            if (transition)
                candidate = index;
            if (breakHere)
                boundaries.Add(index);

            previous = next;
            previousScalar = scalar;
            // candidateBase equals next unless Decide saw Extend, ZWJ or Format, in which case it
            // keeps the earlier base, so later pairs see through those marks.
            previousBase = candidateBase;
            index += length;
        }

        // A rule still waiting at the end never saw its letter or digit, so its candidate becomes
        // a break; "ab'" gives {0, 2, 3}.
        if (HasPendingCandidate(state) && candidate >= 0)
            boundaries.Add(candidate);
        return boundaries;
    }

    private static bool IsNewline(WordBreak category)
        => category is WordBreak.CR or WordBreak.LF or WordBreak.Newline;

    private static bool IsLetter(WordBreak category)
        => category is WordBreak.ALetter or WordBreak.HebrewLetter;

    private static (bool Transition, bool CandidateBreak, bool Break) Decide(
        ref State state,
        WordBreak previous,
        int previousScalar,
        ref WordBreak previousBase,
        WordBreak next,
        int nextScalar,
        ref WordBreak nextBase)
    {
        if (previous == WordBreak.Other && next == WordBreak.Other)
            return Accept(ref state);

        // WB3a/WB3b. Keep CR/LF as one atomic replaceable fragment, exactly as
        // NSString.CharacterView.index(after:) reports that next index.
        if (IsNewline(previous) || IsNewline(next))
        {
            // Only CR followed by LF stays together; every other pair involving a newline breaks.
            if (previousScalar == '\r' && nextScalar == '\n')
                return Reject(ref state);
            return Accept(ref state);
        }

        if (previous == WordBreak.WSegSpace && next == WordBreak.WSegSpace)
            return Reject(ref state);
        // WB3c, tested on the raw previous category before any base inheritance.
        if (previous == WordBreak.ZWJ && UnicodeWordBreak.IsExtendedPictographic(nextScalar))
            return Reject(ref state);
        if (next is WordBreak.Extend or WordBreak.ZWJ or WordBreak.Format)
        {
            // WB4: no flag is raised and state is left as it is, so a pending candidate or an open
            // flag pair survives across these marks.
            nextBase = previousBase;
            return (false, false, false);
        }

        WordBreak currentBase = previousBase;
        if (IsLetter(currentBase) && IsLetter(next))
            return Reject(ref state);

        // WB6: a letter before MidLetter or MidNumLet, or an ALetter before an apostrophe, opens a
        // candidate before the mark.
        if ((IsLetter(currentBase) && next is WordBreak.MidLetter or WordBreak.MidNumLet)
            || (currentBase == WordBreak.ALetter && next == WordBreak.SingleQuote))
        {
            return Transition(ref state, State.AfterWB6);
        }

        if ((currentBase is WordBreak.MidLetter or WordBreak.MidNumLet or WordBreak.SingleQuote)
            && IsLetter(next))
        {
            // After WB7a joined a Hebrew letter and an apostrophe, a following letter also joins
            // instead of testing WB7.
            if (state == State.AfterWB7a)
                return Reject(ref state);
            // WB7 joins only when WB6 opened the candidate; "can't" yields just {0, 5}.
            return Expect(ref state, State.AfterWB6);
        }

        // WB7a-WB7c. Hebrew before an apostrophe must join;
        // Hebrew before a quotation mark may split only followed by Hebrew.
        if (currentBase == WordBreak.HebrewLetter && next == WordBreak.SingleQuote)
        {
            var joined = Reject(ref state);
            state = State.AfterWB7a;
            return joined;
        }
        if (currentBase == WordBreak.HebrewLetter && next == WordBreak.DoubleQuote)
            return Transition(ref state, State.AfterWB7b);
        if (currentBase == WordBreak.DoubleQuote && next == WordBreak.HebrewLetter)
            return Expect(ref state, State.AfterWB7b);

        if ((currentBase == WordBreak.Numeric && next == WordBreak.Numeric) ||
            (IsLetter(currentBase) && next == WordBreak.Numeric) ||
            (currentBase == WordBreak.Numeric && IsLetter(next)))
        {
            return Reject(ref state);
        }

        if ((currentBase is WordBreak.MidNum or WordBreak.MidNumLet or WordBreak.SingleQuote)
            && next == WordBreak.Numeric)
        {
            // WB11 joins only after WB12. In "a.1", WB6 opened the candidate instead, so the
            // mismatch breaks before the digit and flushes the candidate before the period, giving
            // {0, 1, 2, 3}.
            return Expect(ref state, State.AfterWB12);
        }
        if (currentBase == WordBreak.Numeric && next is WordBreak.MidNum or WordBreak.MidNumLet or WordBreak.SingleQuote)
            return Transition(ref state, State.AfterWB12);

        if ((currentBase == WordBreak.Katakana && next == WordBreak.Katakana)
            || (currentBase is WordBreak.ALetter or WordBreak.HebrewLetter or WordBreak.Numeric or WordBreak.Katakana or WordBreak.ExtendNumLet && next == WordBreak.ExtendNumLet)
            || (currentBase == WordBreak.ExtendNumLet && (next is WordBreak.ALetter or WordBreak.HebrewLetter or WordBreak.Numeric or WordBreak.Katakana)))
        {
            return Reject(ref state);
        }

        // WB15/WB16. Regional indicators pair into flags; a break falls before
        // the indicator that starts the next pair.
        if (currentBase == WordBreak.RegionalIndicator && next == WordBreak.RegionalIndicator)
        {
            bool breaks;
            // After a complete pair, this indicator starts a new one, so four indicators split
            // into two flags.
            if (state == State.AfterMidFlag)
            {
                state = State.Ordinary;
                breaks = true;
            }
            else
            {
                state = State.AfterMidFlag;
                breaks = false;
            }
            return (false, false, breaks);
        }

        // WB999.
        return Accept(ref state);
    }

    /// <summary>
    /// No break here. Any pending candidate is flushed because the awaited letter or digit did not
    /// arrive.
    /// </summary>
    private static (bool Transition, bool CandidateBreak, bool Break) Reject(ref State state)
    {
        bool pending = HasPendingCandidate(state);
        state = State.Ordinary;
        return (false, pending, false);
    }

    /// <summary>
    /// Break here, and flush any pending candidate for the same reason.
    /// </summary>
    private static (bool Transition, bool CandidateBreak, bool Break) Accept(ref State state)
    {
        bool pending = HasPendingCandidate(state);
        state = State.Ordinary;
        return (false, pending, true);
    }

    private static (bool Transition, bool CandidateBreak, bool Break) Transition(ref State state, State into)
    {
        state = into;
        return (true, false, false);
    }

    /// <summary>
    /// A matching state completes the two-step rule: no break, and the candidate is dropped.
    /// Otherwise break here and flush any candidate another rule left pending.
    /// </summary>
    private static (bool Transition, bool CandidateBreak, bool Break) Expect(ref State state, State expected)
    {
        bool breaks = state != expected;
        bool candidateBreak = breaks && HasPendingCandidate(state);
        state = State.Ordinary;
        return (false, candidateBreak, breaks);
    }
}
