/*
 * Reads the text colors at the caret of the focused element in another window. Focused gets the
 * window's accessible object with WM_GETOBJECT, follows accFocus down to the focused object, and
 * asks it through IServiceProvider for the hypertext interface; Node wraps that as IIa2Text for
 * Ia2TextColors.Read. COMException and InvalidCastException end in null.
 */
using System.Runtime.InteropServices;

namespace QuareLia.Windows.Accessibility;

internal static class Ia2Accessible
{
    private static readonly Guid AccessibleId = new("618736E0-3C3D-11CF-810C-00AA00389B71");
    private static readonly Guid HypertextId = new("6B4F8BBF-F1F2-418A-B35E-A195BC4103B9");
    private const int TextEnd = -1;
    /// <summary>
    /// Text longer than this is not fetched; Node.Text returns empty instead.
    /// </summary>
    private const int MaximumCharacters = 24_000;
    /// <summary>
    /// Caps the accFocus walk so it cannot loop forever.
    /// </summary>
    private const int MaximumFocusDepth = 12;

    internal static HostTextColors? ReadColors(nint window, string textBeforeCaret)
    {
        try
        {
            var text = Focused(window);
            return text is null ? null : Ia2TextColors.Read(text, textBeforeCaret);
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException)
        {
            return null;
        }
    }

    private static unsafe IIa2Text? Focused(nint window)
    {
        if (window == 0) return null;
        // Waits at most 250 ms and gives up early if the target is hung or exits.
        var result = global::Windows.Win32.PInvoke.SendMessageTimeout(new global::Windows.Win32.Foundation.HWND(window),
            global::Windows.Win32.PInvoke.WM_GETOBJECT, 0, -4,
            global::Windows.Win32.UI.WindowsAndMessaging.SEND_MESSAGE_TIMEOUT_FLAGS.SMTO_ABORTIFHUNG |
            global::Windows.Win32.UI.WindowsAndMessaging.SEND_MESSAGE_TIMEOUT_FLAGS.SMTO_BLOCK |
            global::Windows.Win32.UI.WindowsAndMessaging.SEND_MESSAGE_TIMEOUT_FLAGS.SMTO_ERRORONEXIT, 250, out var value);
        // A zero result means the send failed or timed out; a zero value means the window returned
        // no object.
        if (result == 0 || (nint)value == 0) return null;
        var id = AccessibleId;
        void* pointer = null;
        // Asks for the object under the AccessibleId interface; a failed HRESULT or null pointer
        // ends the lookup.
        if (global::Windows.Win32.PInvoke.ObjectFromLresult((global::Windows.Win32.Foundation.LRESULT)(nint)value, &id, 0, &pointer).Failed ||
            (nuint)(nint)pointer == 0)
            return null;
        object accessible;
        // The runtime wrapper holds its own reference, so the pointer's reference is released here
        // even if wrapping throws.
        try { accessible = Marshal.GetObjectForIUnknown((nint)pointer); }
        finally { Marshal.Release((nint)pointer); }
        if (accessible is not global::Accessibility.IAccessible found) return null;
        for (var depth = 0; depth < MaximumFocusDepth; depth++)
        {
            // Stops when accFocus returns a child id, null, or the same wrapper, keeping the
            // deepest IAccessible found.
            if (found.accFocus is not global::Accessibility.IAccessible next || next == found) break;
            found = next;
        }
        var hypertext = Hypertext(found);
        return hypertext is null ? null : new Node(hypertext);
    }

    private static IAccessibleHypertext? Hypertext(object accessible)
    {
        if (accessible is not IServiceProvider services) return null;
        var service = AccessibleId;
        var hypertext = HypertextId;
        // QueryService uses AccessibleId as the service id and HypertextId as the interface; any
        // HRESULT other than 0, or a result not castable to IAccessibleHypertext, gives null.
        return services.QueryService(ref service, ref hypertext, out var value) == 0
            ? value as IAccessibleHypertext
            : null;
    }

    private sealed class Node(IAccessibleHypertext text) : IIa2Text
    {
        public int CaretOffset => text.get_caretOffset(out var offset) == 0 ? offset : -1;
        /// <summary>
        /// A failed count or one above MaximumCharacters skips get_text; any failure or null text
        /// gives an empty string, and TextEnd asks for text through the end.
        /// </summary>
        public string Text => text.get_nCharacters(out var count) != 0 || count > MaximumCharacters ||
            text.get_text(0, TextEnd, out var value) != 0 ? "" : value ?? "";
        /// <summary>
        /// The run's start and end offsets are dropped; null means the host call failed.
        /// </summary>
        public string? Attributes(int offset) =>
            text.get_attributes(offset, out _, out _, out var value) == 0 ? value : null;
        /// <summary>
        /// Maps a character offset to its hyperlink index, then fetches that hyperlink; only one
        /// that also implements IAccessibleHypertext becomes a child Node.
        /// </summary>
        public IIa2Text? Child(int offset) =>
            text.get_hyperlinkIndex(offset, out var link) == 0 && link >= 0 &&
            text.get_hyperlink(link, out var value) == 0 && value is IAccessibleHypertext child
            ? new Node(child) : null;
    }

    /// <summary>
    /// Methods must stay in this order with none removed, since a COM interface's slots follow
    /// declaration order; unused ones hold their place. PreserveSig returns raw HRESULTs, 0 for
    /// success.
    /// </summary>
    [ComImport]
    [Guid("6B4F8BBF-F1F2-418A-B35E-A195BC4103B9")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAccessibleHypertext
    {
        [PreserveSig] int addSelection(int startOffset, int endOffset);
        [PreserveSig] int get_attributes(int offset, out int startOffset, out int endOffset,
            [MarshalAs(UnmanagedType.BStr)] out string attributes);
        [PreserveSig] int get_caretOffset(out int offset);
        [PreserveSig] int get_characterExtents(int offset, int coordinateType, out int x, out int y, out int width, out int height);
        [PreserveSig] int get_nSelections(out int count);
        [PreserveSig] int get_offsetAtPoint(int x, int y, int coordinateType, out int offset);
        [PreserveSig] int get_selection(int index, out int startOffset, out int endOffset);
        [PreserveSig] int get_text(int startOffset, int endOffset,
            [MarshalAs(UnmanagedType.BStr)] out string text);
        [PreserveSig] int get_textBeforeOffset(int offset, int boundary, out int startOffset, out int endOffset,
            [MarshalAs(UnmanagedType.BStr)] out string text);
        [PreserveSig] int get_textAfterOffset(int offset, int boundary, out int startOffset, out int endOffset,
            [MarshalAs(UnmanagedType.BStr)] out string text);
        [PreserveSig] int get_textAtOffset(int offset, int boundary, out int startOffset, out int endOffset,
            [MarshalAs(UnmanagedType.BStr)] out string text);
        [PreserveSig] int removeSelection(int index);
        [PreserveSig] int setCaretOffset(int offset);
        [PreserveSig] int setSelection(int index, int startOffset, int endOffset);
        [PreserveSig] int get_nCharacters(out int count);
        [PreserveSig] int scrollSubstringTo(int startIndex, int endIndex, int scrollType);
        [PreserveSig] int scrollSubstringToPoint(int startIndex, int endIndex, int coordinateType, int x, int y);
        [PreserveSig] int get_newText(nint segment);
        [PreserveSig] int get_oldText(nint segment);
        [PreserveSig] int get_nHyperlinks(out int count);
        [PreserveSig] int get_hyperlink(int index,
            [MarshalAs(UnmanagedType.IUnknown)] out object hyperlink);
        [PreserveSig] int get_hyperlinkIndex(int characterIndex, out int hyperlinkIndex);
    }

    /// <summary>
    /// A private COM declaration, separate from System.IServiceProvider, used only for
    /// QueryService.
    /// </summary>
    [ComImport]
    [Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IServiceProvider
    {
        [PreserveSig]
        int QueryService(ref Guid service, ref Guid id,
            [MarshalAs(UnmanagedType.IUnknown)] out object found);
    }
}
