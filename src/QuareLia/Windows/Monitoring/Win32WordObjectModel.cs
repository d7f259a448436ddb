/*
 * Reaches Word's document model by sending the document window WM_GETOBJECT for its native object
 * model and wrapping the returned IDispatch object. All later calls go late-bound through
 * reflection's InvokeMember. An undo record can be opened that groups edits until its handle is
 * disposed, and the selection's range text can be replaced. Each intermediate COM object is
 * released in a finally block, while the window object is held until Dispose. Dispatch failures
 * are logged and become null or false rather than exceptions.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using QuareLia.Windows.Accessibility;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace QuareLia.Windows.Monitoring;

/// Word's own document model for the write, reached over the document
/// window's native object model. The calls the write needs stay confined to
/// the IDispatch path so the caller stays free of ComImport declarations.
internal sealed class Win32WordObjectModel : IWordObjectModel
{
    /// <summary>
    /// Null after Dispose; from then on both operations return null or false.
    /// </summary>
    private object? window;

    private Win32WordObjectModel(object window)
    {
        this.window = window;
    }

    /// The model behind the document window's native object, or null when the
    /// window cannot answer in time or Word's model is not reachable.
    internal static unsafe IWordObjectModel? Open(nint documentWindow)
    {
        if (documentWindow == 0)
            return null;
        const uint WM_GETOBJECT = 0x003D;
        const int OBJID_NATIVEOM = -16;
        // Waits at most 500 ms and gives up early on a hung window; a zero return means failure or
        // timeout, and a zero lresult means no object was offered.
        if (PInvoke.SendMessageTimeout(
            (HWND)documentWindow, WM_GETOBJECT, new WPARAM(0), new LPARAM(OBJID_NATIVEOM),
            SEND_MESSAGE_TIMEOUT_FLAGS.SMTO_ABORTIFHUNG | SEND_MESSAGE_TIMEOUT_FLAGS.SMTO_BLOCK |
                SEND_MESSAGE_TIMEOUT_FLAGS.SMTO_ERRORONEXIT, 500,
            out var lresult) == 0 || lresult == 0)
            return null;
        try
        {
            // IID_IDispatch, so the object comes back ready for late binding.
            var clsid = new Guid("00020400-0000-0000-C000-000000000046");
            void* raw = null;
            var hr = PInvoke.ObjectFromLresult(new LRESULT((nint)lresult), &clsid, new WPARAM(0), &raw);
            if (hr.Failed || (nint)raw == 0)
                return null;
            try
            {
                // The runtime wrapper takes its own reference, so the raw pointer from
                // ObjectFromLresult is released below whether or not wrapping succeeds.
                return new Win32WordObjectModel(Marshal.GetObjectForIUnknown((nint)raw));
            }
            finally
            {
                _ = Marshal.Release((nint)raw);
            }
        }
        catch (Exception exception) when (IsDispatchFailure(exception))
        {
            DevelopmentDiagnostics.NoticeLine(
                $"apply: Word's object model unavailable (0x{exception.HResult:X8})");
            return null;
        }
    }

    /// <summary>
    /// Starts a named custom record on Application.UndoRecord; edits made before the returned
    /// handle is disposed undo as one step.
    /// </summary>
    public IDisposable? BeginUndoRecord(string name)
    {
        if (window is not { } target)
            return null;
        object? application = null;
        object? record = null;
        try
        {
            application = Get(target, "Application");
            record = Get(application, "UndoRecord");
            Call(record, "StartCustomRecord", [name]);
            // Ownership moves to the handle; clearing record keeps the finally from releasing an
            // object the handle still needs, while application is released regardless.
            var owned = record;
            record = null;
            return new UndoRecord(owned);
        }
        catch (Exception exception) when (IsDispatchFailure(exception))
        {
            DevelopmentDiagnostics.NoticeLine(
                $"apply: Word's undo record unavailable (0x{exception.HResult:X8})");
            return null;
        }
        finally
        {
            Release(record);
            Release(application);
        }
    }

    /// <summary>
    /// Sets Selection.Range.Text; true only once that property set returned without a dispatch
    /// failure.
    /// </summary>
    public bool ReplaceSelection(string text)
    {
        if (window is not { } target)
            return false;
        object? selection = null;
        object? range = null;
        try
        {
            selection = Get(target, "Selection");
            range = Get(selection, "Range");
            _ = range.GetType().InvokeMember(
                "Text", BindingFlags.SetProperty, null, range, [text]);
            return true;
        }
        catch (Exception exception) when (IsDispatchFailure(exception))
        {
            DevelopmentDiagnostics.NoticeLine(
                $"apply: Word refused the write (0x{exception.HResult:X8})");
            return false;
        }
        finally
        {
            Release(range);
            Release(selection);
        }
    }

    /// <summary>
    /// Release(null) does nothing, so a second Dispose is harmless.
    /// </summary>
    public void Dispose()
    {
        Release(window);
        window = null;
    }

    /// <summary>
    /// A null property value is turned into MissingMemberException so callers handle it as a
    /// dispatch failure.
    /// </summary>
    private static object Get(object target, string name)
        => target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, null)
            ?? throw new MissingMemberException(name);

    private static void Call(object target, string name, params object[] arguments)
        => _ = target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, arguments);

    private static void Release(object? value)
    {
        // Only COM wrappers are released; other values are left alone.
        if (value is not null && Marshal.IsComObject(value))
            _ = Marshal.ReleaseComObject(value);
    }

    /// The exceptions the late-bound dispatch path raises when Word is gone,
    /// busy, or refuses the call.
    private static bool IsDispatchFailure(Exception exception)
        => exception is COMException or InvalidComObjectException or MissingMemberException or
            TargetInvocationException or InvalidCastException;

    private sealed class UndoRecord : IDisposable
    {
        private object? open;

        public UndoRecord(object @record)
        {
            open = @record;
        }

        public void Dispose()
        {
            // Clearing open before the call means the record is ended and released at most once,
            // even if EndCustomRecord fails.
            if (open is not { } current)
                return;
            open = null;
            try
            {
                // A failure here is logged but not thrown, so disposing the handle does not raise
                // dispatch errors.
                Call(current, "EndCustomRecord");
            }
            catch (Exception exception) when (IsDispatchFailure(exception))
            {
                DevelopmentDiagnostics.NoticeLine(
                    $"apply: Word's undo record did not close (0x{exception.HResult:X8})");
            }
            finally
            {
                Release(current);
            }
        }
    }
}
