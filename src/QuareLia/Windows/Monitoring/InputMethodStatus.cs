using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// The input method state of another process's window, as IMM answers it from outside. A
/// composition in progress cannot be seen across processes, so an input method that is open
/// reads as Unknown and only a closed one, or a layout with none, as Inactive.
/// </summary>
internal static class InputMethodStatus
{
    /// <summary>How long the field's thread may take to answer before the state is Unknown.</summary>
    private const uint AnswerMilliseconds = 100;

    internal static CompositionState Composition(long fieldWindow)
    {
        // A zero handle names no thread, so nothing is confirmed.
        if (fieldWindow == 0) return CompositionState.Unknown;
        var window = (HWND)(nint)fieldWindow;
        var inputMethodWindow = PInvoke.ImmGetDefaultIMEWnd(window);
        if (inputMethodWindow.IsNull)
        {
            // Without a default input method window, only a layout that is no input method at
            // all is known to type directly.
            var thread = PInvoke.GetWindowThreadProcessId(window, out _);
            return thread != 0 && !PInvoke.ImmIsIME(PInvoke.GetKeyboardLayout(thread))
                ? CompositionState.Inactive : CompositionState.Unknown;
        }
        // The open status is asked of the field thread's own input method window; a hung or
        // closing window gives no answer.
        if (PInvoke.SendMessageTimeout(inputMethodWindow, PInvoke.WM_IME_CONTROL,
                new WPARAM(PInvoke.IMC_GETOPENSTATUS), new LPARAM(0),
                SEND_MESSAGE_TIMEOUT_FLAGS.SMTO_ABORTIFHUNG | SEND_MESSAGE_TIMEOUT_FLAGS.SMTO_BLOCK,
                AnswerMilliseconds, out var open) == 0)
            return CompositionState.Unknown;
        return open == 0 ? CompositionState.Inactive : CompositionState.Unknown;
    }
}
