using QuareLia.Windows.Accessibility;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// Pure coordination policy for the native-canvas input barrier: the copy
/// acknowledgment deadline, clipboard settlement, and how long held input may be
/// withheld.
/// </summary>
internal static class NativeCanvasDeadline
{
    /// <summary>
    /// A copy acknowledged within 600 ms counts as on time; the bound is inclusive.
    /// </summary>
    internal const int CopyAcknowledgmentMs = 600;
    internal const int MaximumTransactionHoldMs = 1000;
    /// <summary>
    /// Caps each blocking slice inside the hook so the hook never stalls input for long.
    /// </summary>
    internal const int MaximumHookBlockMs = 150;
    internal const int LateSettlementWindowMs = 3000;

    internal enum CopyObservation { AcknowledgedBeforeDeadline, AcknowledgedAfterDeadline, None }
    internal enum InputState { Passing, Holding, LateSettlement, LateSettlementPasteHeld }
    internal enum ClipboardAtSettlement { OurCopy, Original, NewerExternalWriter }
    internal enum ClipboardAction { RestoreOriginal, ReleaseBackupWithoutWrite, PreserveNewerWriter }

    /// <summary>
    /// Late settlement and publishing are exact complements: an on-time copy publishes, everything
    /// else settles late.
    /// </summary>
    internal static bool EntersLateSettlement(CopyObservation copy) =>
        copy != CopyObservation.AcknowledgedBeforeDeadline;

    internal static bool SourceMayPublish(CopyObservation copy) =>
        copy == CopyObservation.AcknowledgedBeforeDeadline;

    /// <summary>
    /// Null means no acknowledgment was seen at all.
    /// </summary>
    internal static CopyObservation Observe(double? acknowledgedAfterPostMs) =>
        acknowledgedAfterPostMs is not { } elapsed ? CopyObservation.None
            : elapsed <= CopyAcknowledgmentMs ? CopyObservation.AcknowledgedBeforeDeadline
            : CopyObservation.AcknowledgedAfterDeadline;

    /// <summary>
    /// Our own copy still on the clipboard is replaced by the original, the original
    /// needs no write, and a newer writer is never overwritten.
    /// </summary>
    internal static ClipboardAction Settle(ClipboardAtSettlement clipboard) => clipboard switch
    {
        ClipboardAtSettlement.OurCopy => ClipboardAction.RestoreOriginal,
        ClipboardAtSettlement.Original => ClipboardAction.ReleaseBackupWithoutWrite,
        _ => ClipboardAction.PreserveNewerWriter,
    };

    /// <summary>
    /// Held input is delivered once cleanup is confirmed or the hold bound has elapsed.
    /// </summary>
    internal static bool DeliverHeldInput(bool cleanupConfirmed, double holdElapsedMs,
        double holdBoundMs = MaximumTransactionHoldMs) =>
        cleanupConfirmed || holdElapsedMs >= holdBoundMs;

    /// <summary>
    /// The hold bound gates delivery only, never the source snapshot.
    /// </summary>
    internal static bool SourceMayPublishAfterHold(bool cleanupConfirmed) => cleanupConfirmed;

    /// <summary>
    /// Example: after 850 ms held, 150 ms remain; past 1000 ms it stays 0 rather than going
    /// negative.
    /// </summary>
    internal static double RemainingHoldMs(double heldMs) =>
        Math.Max(0, MaximumTransactionHoldMs - heldMs);

    // The hook block slice is clamped to the remaining hold.
    internal static int HookBlockMs(double remainingHoldMs) =>
        (int)Math.Clamp(remainingHoldMs, 0, MaximumHookBlockMs);

    /// <summary>
    /// A held key event follows the input state, never the hold's timer; during late
    /// settlement only a paste chord is held.
    /// </summary>
    internal static bool HoldFromEvent(InputState state, bool pasteChord) => state switch
    {
        InputState.Holding or InputState.LateSettlementPasteHeld => true,
        InputState.LateSettlement => pasteChord,
        _ => false,
    };

    /// <summary>
    /// Matches Ctrl+V, or Shift+Insert without Control; Alt or Win makes it some other chord.
    /// </summary>
    internal static bool IsPasteChord(int virtualKey, bool control, bool shift, bool alt,
        bool windows) =>
        !alt && !windows && ((virtualKey == 0x56 && control) || (virtualKey == 0x2D && shift && !control));

    /// <summary>
    /// Any modifier, an Alt or menu key, F10, or Shift+Delete (cut) may let the application write
    /// the clipboard.
    /// </summary>
    internal static bool MayWriteClipboard(int virtualKey, bool control, bool shift, bool alt,
        bool windows) => control || alt || windows
        || virtualKey is 0x12 or 0x5D or 0x79 or 0xA4 or 0xA5 || (virtualKey == 0x2E && shift);
}
