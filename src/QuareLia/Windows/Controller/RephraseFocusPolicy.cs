namespace QuareLia.Windows.Controller;

/// <summary>
/// Disposition of one system foreground/focus notification while a stored rephrase selection is
/// being presented. This is event dispatch, not window ownership: clicking our own popup window
/// remains a popup interaction, while actual target-window focus dismissal also stops owning the
/// keyboard.
/// </summary>
internal enum RephraseFocusDisposition
{
    /// <summary>Leave the current popup state untouched.</summary>
    Continue,

    /// <summary>Retain the popup while returning keyboard ownership to the target field.</summary>
    IgnoreOwnPopup,

    /// <summary>Release both session and keyboard ownership without replacing anything.</summary>
    Dismiss,
}

/// <summary>
/// Policy for focus notifications that can refer to our rephrase popup. Windows reports a
/// non-child window being foregrounded separately from keyboard-focus movement; treating only the
/// latter as a dismissal leaves the visible menu live after another app takes the foreground.
/// Kept independent of Windows API handles so popup-versus-target focus ordering remains directly
/// testable.
/// </summary>
internal static class RephraseFocusPolicy
{
    /// <summary>
    /// Only these two event ids are acted on; every other id resolves to Continue.
    /// </summary>
    internal const uint ForegroundChanged = 0x0003;
    internal const uint FocusChanged = 0x8005;

    /// <summary>
    /// Foreground and focus events are both treated as possible dismissals. Any other event, or no
    /// session, or no keyboard ownership, leaves state untouched. A source process of 0 is unknown
    /// and cannot be our popup, so it dismisses like a foreign process does.
    /// </summary>
    internal static RephraseFocusDisposition Resolve(
        uint eventId,
        uint sourceProcessId,
        uint ownProcessId,
        bool hasSession,
        bool ownsKeyboard) =>
        !hasSession || !ownsKeyboard || eventId is not (ForegroundChanged or FocusChanged)
            ? RephraseFocusDisposition.Continue
            : sourceProcessId is 0 || sourceProcessId != ownProcessId
                ? RephraseFocusDisposition.Dismiss
                : RephraseFocusDisposition.IgnoreOwnPopup;
}
