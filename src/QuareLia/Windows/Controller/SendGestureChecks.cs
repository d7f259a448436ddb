using QuareLia.Windows.Memory;

namespace QuareLia.Windows.Controller;

/// <summary>
/// Remembers the first check made after a send gesture, and whether that check held the send back.
/// </summary>
internal sealed class SendGestureChecks
{
    private (TimeSpan GestureAt, TimeSpan CheckedAt, bool HeldBack)? first;

    internal void Note((SendGesture Gesture, TimeSpan At)? gesture, TimeSpan now, bool heldBack)
    {
        // A missing gesture, or a check that comes earlier than the gesture, is ignored.
        if (gesture is not { } current || now < current.At) return;
        // Only the first check after each gesture counts; later checks for the same gesture time
        // leave it unchanged.
        if (first is { } recorded && recorded.GestureAt == current.At) return;
        first = (current.At, now, heldBack);
    }

    internal TimeSpan? HeldBackAt((SendGesture Gesture, TimeSpan At)? gesture) =>
        gesture is { } current && first is { } recorded && recorded.HeldBack && recorded.GestureAt == current.At
            ? recorded.CheckedAt
            : null;
}
