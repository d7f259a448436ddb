namespace QuareLia.Windows.Monitoring;

internal sealed class TabGesture
{
internal enum Tap { Held, DoubleTap }
    /// <summary>
    /// The pairing window for a double tap, measured from the first press.
    /// </summary>
    internal static readonly TimeSpan Window = TimeSpan.FromMilliseconds(400);

    /// <summary>A held Tab's identity and deadline, minted together by the same Press.
    /// <see cref="Due"/> is when the held press stops being able to pair; it lies
    /// <see cref="Window"/> after the press.</summary>
    internal readonly record struct HeldTab(long Id, TimeSpan Due);

    private HeldTab? held;
    /// <summary>What the held Tab was pressed for. A second Tab pairs only with an equal pairing.</summary>
    private object? heldPairing;
    private long lastId;
    /// <summary>Counts every key-down (and every reset); a press is declined when the count
    /// moved on after it.</summary>
    private long keys;

    /// <summary>The outcome of a Tab press: the tap kind, the new hold if one was opened, the id
    /// of the hold it discarded (0 when none was held), and the key count at the press.</summary>
    internal readonly record struct TabAnswer(Tap Tap, HeldTab? Hold, long Discarded, long Keys);

    /// <summary>Hook thread. The controller thread still owns joins, Expire() equality and acceptance.</summary>
    /// <param name="pairing">What this Tab is a pairing <i>for</i>, or null for "the Tab
    /// is not pairing right now". Only an equal pairing completes a double tap; any other
    /// pairing supersedes the held Tab.</param>
    internal TabAnswer Press(TimeSpan now, object? pairing)
    {
        // The count moves for every press, so a Keys value taken earlier no longer matches and
        // Declined refuses it.
        keys++;
        // A double tap needs a live hold, a press strictly before Due, and an equal pairing. Two
        // null pairings count as equal.
        if (held is { } open && now < open.Due && Equals(heldPairing, pairing))
        {
            held = null; heldPairing = null;
            return new TabAnswer(Tap.DoubleTap, null, open.Id, keys);
        }
        // Anything else starts a fresh hold and discards the previous one, even when it is still
        // inside the window.
        var discarded = Release();
        heldPairing = pairing;
        return new TabAnswer(Tap.Held, Hold(now), discarded, keys);
    }

    internal long Keys => keys;

    /// <summary>How long the held Tab has waited since its press, or null when no Tab is held.</summary>
    internal TimeSpan? SinceHeld(TimeSpan now) => held is { } open ? now - (open.Due - Window) : null;

    internal object? HeldPairing => held is not null ? heldPairing : null;

    /// <summary>Any OTHER key-down while a Tab is held: releases it, so a Tab, another key,
    /// a Tab is two presses. Returns the discarded id (0 when none) for logging, not for ordering.</summary>
    internal long OtherKey()
    {
        keys++;
        return Release();
    }

    /// <summary>True, after a reset, only if no key-down arrived since the count
    /// <paramref name="keysAtTab"/> was taken.</summary>
    internal bool Declined(long keysAtTab)
    {
        // Any key-down or reset since the count was taken makes this refuse without changing
        // state.
        if (keysAtTab != keys) return false;
        Reset();
        return true;
    }

    /// <summary>Timer path: the hold is old enough to mean something else. Id-compared, not
    /// first-wins — a stale timer of a reclaimed id is a no-op against the live hold.</summary>
    internal bool Expire(long id)
    {
        if (held is not { } open || open.Id != id) return false;
        held = null; heldPairing = null;
        return true;
    }

    /// <summary>Whether a Tab is held and its pairing window is still open at <paramref name="now"/>.</summary>
    internal bool PairOpen(TimeSpan now) => held is { } h && now < h.Due;

    /// <summary>
    /// Reset also bumps keys, so an answer taken before the reset can no longer be declined.
    /// </summary>
    internal void Reset() { keys++; held = null; heldPairing = null; }

    private HeldTab Hold(TimeSpan at)
    {
        // Ids start at 1, so 0 can stand for "none discarded".
        var hold = new HeldTab(++lastId, at + Window);
        held = hold;
        return hold;
    }

    private long Release()
    {
        var id = held?.Id ?? 0L;
        held = null; heldPairing = null;
        return id;
    }
}
