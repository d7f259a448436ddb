namespace QuareLia.Windows.Monitoring;
/// <summary>
/// A zero source window never owns a notification, and geometry notifications never invalidate.
/// </summary>
internal static class NativeCanvasSourceLifetime
{
    internal static bool OwnsNotification(long sourceWindow, long eventRoot)
        => sourceWindow != 0 && sourceWindow == eventRoot;
    internal static bool InvalidatesOnNotification(bool geometry, long sourceWindow, long eventRoot)
        => !geometry && OwnsNotification(sourceWindow, eventRoot);
}
