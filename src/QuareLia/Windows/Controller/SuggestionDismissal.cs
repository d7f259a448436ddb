namespace QuareLia.Windows.Controller;

/// <summary>
/// The Escape judgement: whether a press of the dismiss key has anything of ours to dismiss, and
/// what it may clear. Escape is taken from the host only while something of ours is on screen;
/// otherwise the key belongs to the app.
/// </summary>
internal static class SuggestionDismissal
{
    /// <summary>What stands when the key is pressed.</summary>
    /// <param name="Shown">A suggestion, rephrase card or loading balloon is on screen.</param>
    /// <param name="InFlight">A request is still out, with nothing shown for it yet.</param>
    /// <param name="Coachmark">The rephrase coachmark is on screen.</param>
    internal readonly record struct Pending(bool Shown, bool InFlight, bool Coachmark);

    /// <summary>The judgement of one press.</summary>
    /// <param name="Consumed">The key is ours and does not reach the app.</param>
    /// <param name="Cancels">The suggestions and requests are cancelled.</param>
    /// <param name="HidesCoachmark">The coachmark is hidden.</param>
    internal readonly record struct Judgement(bool Consumed, bool Cancels, bool HidesCoachmark);

    /// <summary>
    /// <paramref name="cancel"/> and <paramref name="hideCoachmark"/> allow the side effects; with
    /// both off only <see cref="Judgement.Consumed"/> is of use, as when the key is only being
    /// offered. A request still out is cancelled by the press but does not take the key.
    /// </summary>
    internal static Judgement Escape(Pending pending, bool cancel, bool hideCoachmark) =>
        new(pending.Shown || pending.Coachmark,
            cancel && (pending.Shown || pending.InFlight),
            hideCoachmark && pending.Coachmark);
}
