using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// The RichEdit control's own selection and replace messages, sent to the verified field handle of
/// another process. Only messages the system carries across processes are used, so no pointer
/// into this process is ever handed to the control except the replacement string, which the system
/// copies.
/// </summary>
internal sealed class Win32RichEditTransport : IRichEditTransport
{
    /// <summary>How long the control may take to answer one message.</summary>
    private const uint AnswerMilliseconds = 500;

    private const SEND_MESSAGE_TIMEOUT_FLAGS Flags =
        SEND_MESSAGE_TIMEOUT_FLAGS.SMTO_ABORTIFHUNG | SEND_MESSAGE_TIMEOUT_FLAGS.SMTO_BLOCK
        | SEND_MESSAGE_TIMEOUT_FLAGS.SMTO_ERRORONEXIT;

    /// <summary>
    /// EM_GETSEL with no out pointers answers both ends in one value: the start in the low word and
    /// the end in the high word, or -1 when either is past 65,535.
    /// </summary>
    public bool TryReadSelection(nint field, out int start, out int end)
    {
        start = end = 0;
        if (!Send(field, PInvoke.EM_GETSEL, 0, 0, out var answer) || (uint)answer == uint.MaxValue)
            return false;
        start = (int)((uint)answer & 0xFFFF);
        end = (int)(((uint)answer >> 16) & 0xFFFF);
        return true;
    }

    public bool SetSelection(nint field, int start, int end) =>
        Send(field, PInvoke.EM_SETSEL, (nuint)start, end, out _);

    /// <summary>EM_REPLACESEL with undo allowed, so the user can take the replacement back.</summary>
    public unsafe bool ReplaceSelection(nint field, string text)
    {
        fixed (char* replacement = text)
            return Send(field, PInvoke.EM_REPLACESEL, 1, (nint)replacement, out _);
    }

    /// <summary>The control's undo collections are reached only in its own process, so none is offered.</summary>
    public IDisposable? BeginUndoGroup(nint field) => null;

    public bool StopGroupTyping(nint field) =>
        Send(field, PInvoke.EM_STOPGROUPTYPING, 0, 0, out _);

    private static bool Send(nint field, uint message, nuint wParam, nint lParam, out nuint answer)
    {
        answer = 0;
        if (field == 0) return false;
        return PInvoke.SendMessageTimeout((HWND)field, message, new WPARAM(wParam), new LPARAM(lParam),
            Flags, AnswerMilliseconds, out answer) != 0;
    }
}
