/*
 * Decides which assist shortcut actions apply to a field, working from a snapshot of boolean
 * facts. AcceptAction picks the single accept action by a fixed priority. CanPerform reuses that
 * choice, so an accept action is allowed only when it is the chosen one. GenerationCandidates
 * narrows a candidate list to the actions that start a new suggestion. The methods are static and
 * keep no state of their own.
 */
namespace QuareLia.Windows.Controller;

/// <summary>
/// The assist shortcuts offered for the field around the controller's current
/// position. Pure decision logic, filtered by field eligibility upstream.
/// </summary>
internal static class ShortcutFieldEligibility
{
    /// <summary>
    /// Priority runs proactive, rephrase, completion, issues. For example, with Proactive and
    /// Completion both true, the result is AcceptProactive. A placeholder on its own maps to
    /// AcceptCompletion, and null means nothing can be accepted.
    /// </summary>
    internal static AssistShortcutAction? AcceptAction(Pending pending)
    {
        if (pending.Proactive)
        {
            return AssistShortcutAction.AcceptProactive;
        }

        if (pending.Rephrase)
        {
            return AssistShortcutAction.AcceptRephrase;
        }

        if (pending.Completion)
        {
            return AssistShortcutAction.AcceptCompletion;
        }

        if (pending.Issues)
        {
            return AssistShortcutAction.AcceptCorrection;
        }

        return pending.Placeholder
            ? AssistShortcutAction.AcceptCompletion
            : null;
    }

    internal static bool CanPerform(
        AssistShortcutAction action,
        Pending pending,
        bool dismissible)
    {
        // Any action for which Mode yields a value is allowed only while the rephrase popup is
        // shown. The switch below is never reached for those actions, and the mode value itself is
        // not used.
        if (AssistShortcutActions.Mode(action) is { } mode)
        {
            return pending.RephrasePopup;
        }

        // An accept action passes only if it equals AcceptAction's pick. With Proactive and
        // Completion both true, AcceptCompletion is refused. AcceptAlternate needs both proactive
        // and alternate, and every other action is refused.
        return action switch
        {
            AssistShortcutAction.Dismiss => dismissible,
            AssistShortcutAction.AcceptAlternate =>
                pending.Proactive && pending.Alternate,
            AssistShortcutAction.AcceptCompletion
                or AssistShortcutAction.AcceptCorrection
                or AssistShortcutAction.AcceptRephrase
                or AssistShortcutAction.AcceptProactive =>
                AcceptAction(pending) == action,
            _ => false,
        };
    }

    /// <summary>
    /// Returns a new array that keeps only ManualProactive and Rephrase from candidates, in their
    /// original order. The early exits below return an empty array.
    /// </summary>
    internal static IReadOnlyList<AssistShortcutAction> GenerationCandidates(
        IReadOnlyList<AssistShortcutAction> candidates,
        bool hasPendingSuggestion,
        bool hasAlternate,
        AssistShortcutAction? pendingAcceptance,
        bool pendingDraftIsEmpty,
        bool generationAllowed = true,
        bool manualProactiveOffered = true)
    {
        // Checking such a draft returns the same empty result; keep the draft.
        if (hasPendingSuggestion
            && pendingAcceptance == AssistShortcutAction.AcceptProactive
            && pendingDraftIsEmpty)
        {
            return Array.Empty<AssistShortcutAction>();
        }

        // generationAllowed matters only when no suggestion is pending; with one pending, this
        // check is skipped.
        if (!hasPendingSuggestion && !generationAllowed)
        {
            return Array.Empty<AssistShortcutAction>();
        }

        // ManualProactive needs an empty slot and the offer flag. Rephrase is dropped whenever an
        // alternate exists, whether or not a suggestion is pending.
        return candidates
            .Where(action => action switch
            {
                AssistShortcutAction.ManualProactive =>
                    !hasPendingSuggestion && manualProactiveOffered,
                AssistShortcutAction.Rephrase => !hasAlternate,
                _ => false,
            })
            .ToArray();
    }

    /// <summary>Field facts that decide which shortcuts apply.</summary>
    internal readonly record struct Pending(
        bool Proactive,
        bool Rephrase,
        bool Completion,
        bool Issues,
        bool Placeholder,
        bool Alternate,
        bool RephrasePopup);
}
