#nullable enable

using System;
using System.Threading;
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.Controller
{
    /// <summary>
    /// Holds the one current proactive analysis request whose clean result has
    /// not been shown yet, so a later wake can claim it. The slot holds one
    /// request, never a queue: a newer request replaces the waiting one.
    /// </summary>
    internal sealed class UnshownProactiveResult
    {
        /// <summary>
        /// The one waiting proactive request, or null. Exchanged atomically.
        /// </summary>
        private ProactiveAnalysisRequest? waiting;

        /// <summary>
        /// Whether a completed proactive analysis is worth holding — only a
        /// non-empty, automatic result that is not a website observation.
        /// </summary>
        internal static bool Covers(ProactiveAnalysisRequest request, CompletionResult result)
        {
            // The prefix check is ordinal and needs the trailing newline, so a context that is
            // exactly the marker with no newline is still covered.
            return !request.Manual
                && !result.IsEmpty
                && request.WebsiteSurface is null
                && !request.Origin.Context.StartsWith("WEBSITE_OBSERVATION\n", StringComparison.Ordinal);
        }

        /// <summary>
        /// Whether a cancellation reason leaves the conversation unanswered and
        /// is not the manual-proactive reason.
        /// </summary>
        internal static bool Forgets(string reason)
        {
            return SuggestionLifecyclePolicy.CancelLeavesConversationUnanswered(reason)
                && reason != "manual_proactive";
        }

        /// <summary>
        /// Holds the request of a cleanly completed proactive result, replacing
        /// any request already waiting.
        /// </summary>
        /// <returns>True when held, false when not worth holding.</returns>
        internal bool Post(ProactiveAnalysisRequest request, CompletionResult result)
        {
            if (!Covers(request, result))
            {
                return false;
            }

            // A plain write: any waiting request is dropped without notice, unlike GiveWay and
            // Cancel, which report it.
            Volatile.Write(ref waiting, request);
            return true;
        }

        /// <summary>
        /// Clears the slot if it holds this exact request; returns whether it did.
        /// </summary>
        internal bool Arrive(ProactiveAnalysisRequest request)
        {
            // Compare-and-swap: clears only when this exact instance is still waiting, so a newer
            // request posted meanwhile survives.
            return ReferenceEquals(Interlocked.CompareExchange(ref waiting, null, request), request);
        }

        /// <summary>
        /// Empties the slot; returns whether a request was waiting.
        /// </summary>
        internal bool GiveWay()
        {
            return Interlocked.Exchange(ref waiting, null) is not null;
        }

        /// <summary>
        /// Empties the slot and reports what became of the waiting request for
        /// the given cancellation reason.
        /// </summary>
        internal UnshownProactiveLoss Cancel(string reason, ProactiveDetector detector, TimeSpan now)
        {
            // Claiming by exchange means only one of several racing callers gets the request; the
            // rest see None.
            if (Interlocked.Exchange(ref waiting, null) is not { } claimed)
            {
                return UnshownProactiveLoss.None;
            }

            if (!Forgets(reason))
            {
                return UnshownProactiveLoss.GaveWay;
            }

            // False from the detector means the reply was not forgotten, reported as AskedAlready;
            // only true gives AskedAgain.
            if (!detector.ForgetLostReply(claimed.Origin.Context, now, claimed.SurfaceKey))
            {
                return UnshownProactiveLoss.AskedAlready;
            }

            return UnshownProactiveLoss.AskedAgain;
        }

        /// <summary>
        /// Called when the user leaves the app: empties the slot and forgets the
        /// waiting request's handled conversation. Returns whether a request was
        /// waiting.
        /// </summary>
        internal bool LeaveApp(ProactiveDetector detector)
        {
            if (Interlocked.Exchange(ref waiting, null) is not { } claimed)
            {
                return false;
            }

            // Only the claimed request's surface is forgotten, and nothing is touched when the
            // slot was empty.
            detector.ForgetHandledConversation(claimed.SurfaceKey);
            return true;
        }
    }
}
