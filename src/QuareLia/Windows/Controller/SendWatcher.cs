namespace QuareLia.Windows.Controller
{
    /// <summary>How the user last sent what was in a composer, as the keyboard and mouse hooks saw it.</summary>
    internal enum SendGesture
    {
        None,
        /// <summary>Return pressed in the composer.</summary>
        Return,
        /// <summary>A click outside the composer, as on a send button.</summary>
        Click,
    }

    /// <summary>
    /// Ties a draft that left its field to the send gesture just before it.
    /// </summary>
    internal static class SendWatcher
    {
        /// <summary>
        /// The last gesture counts when it came at or before <paramref name="at"/> and no more than
        /// <paramref name="span"/> seconds earlier; otherwise there was no send gesture.
        /// </summary>
        internal static SendGesture Gesture((SendGesture Kind, double At)? last, double at, double span) =>
            last is { } gesture && gesture.At <= at && at - gesture.At <= span ? gesture.Kind : SendGesture.None;
    }
}

namespace QuareLia.Windows.Monitoring
{
    /// <summary>What sent a draft, as the keyboard and mouse hooks see it.</summary>
    internal enum SentAction
    {
        Return,
        Click,
    }
}
