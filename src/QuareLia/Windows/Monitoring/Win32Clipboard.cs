/*
 * Implements the clipboard transport over the Win32 clipboard and global-memory calls. Every
 * public operation follows the same pattern: open the clipboard through Open, then either read
 * formats through Read, which copies a locked global block into a managed array, or empty the
 * clipboard and write formats through Put, which hands a filled global block to SetClipboardData,
 * and always close it in a finally. The registered format IDs are resolved once, in static
 * initialisers. Capture and Restore are a pair: the list of flavours Capture returns can be
 * written back by Restore in the same order.
 */
using System.Runtime.InteropServices;
using System.Text;
using QuareLia.Windows.Context;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// The real clipboard. Each operation opens it, does its work and closes it again, so no lease is
/// held between calls.
/// </summary>
internal sealed class Win32Clipboard : IClipboardTransport
{
    /// <summary>
    /// CF_UNICODETEXT and GMEM_MOVEABLE; SetClipboardData takes memory from GlobalAlloc, and Put
    /// allocates it as moveable.
    /// </summary>
    private const uint UnicodeText = 13;
    private const uint GlobalMovable = 0x0002;

    /// <summary>
    /// RegisterClipboardFormatW returns the same ID for the same name in every process, so these
    /// IDs match the ones the browsers register under these names.
    /// </summary>
    private static readonly uint HtmlFormat = RegisterClipboardFormatW("HTML Format");
    private static readonly uint CustomDataFormat = RegisterClipboardFormatW("Chromium Web Custom MIME Data Format");
    /// <summary>
    /// Gecko's custom MIME blob, registered as "application/x-moz-custom-clipdata".
    /// </summary>
    private static readonly uint GeckoCustomDataFormat = RegisterClipboardFormatW("application/x-moz-custom-clipdata");

    /// <summary>
    /// The Chromium flavours that name a copy's source: its source token and its page URL.
    /// </summary>
    private static readonly uint[] CopySourceFormats =
    {
        RegisterClipboardFormatW("Chromium internal source RFH token"),
        RegisterClipboardFormatW("Chromium internal source URL"),
    };

    /// <summary>The custom-formats blob followed by the copy-source flavours.</summary>
    private static readonly uint[] SourceMarkerFormats = new[] { CustomDataFormat }.Concat(CopySourceFormats).ToArray();

    /// <summary>
    /// Standard predefined format IDs, kept here only so Capture can skip them.
    /// </summary>
    private const uint CF_BITMAP = 2, CF_METAFILEPICT = 3, CF_PALETTE = 9;
    private const uint CF_ENHMETAFILE = 14, CF_HDROP = 15, CF_DIBV5 = 17;

    private static readonly HashSet<uint> NotCopyable = new()
    {
        CF_BITMAP, CF_METAFILEPICT, CF_PALETTE,                  // handle-based formats, not readable
        CF_ENHMETAFILE, CF_HDROP, CF_DIBV5,                      //   as plain memory bytes
    };

    /// <summary>
    /// The cast keeps the bits, so two reads compare equal exactly when the raw counters do, even
    /// after the value passes int.MaxValue and turns negative.
    /// </summary>
    public int SequenceNumber => (int)GetClipboardSequenceNumber();

    public IReadOnlyList<ClipboardFlavour> Capture()
    {
        var flavours = new List<ClipboardFlavour>();
        // A clipboard that cannot be opened yields an empty capture, and restoring an empty
        // capture just empties the clipboard.
        if (!Open())
            return flavours;
        try
        {
            // Each call passes the previous format and gets the next one; a return of 0 ends the
            // walk. The list keeps enumeration order, and Restore writes the flavours back in that
            // order.
            for (uint format = 0; (format = EnumClipboardFormats(format)) != 0;)
            {
                // Enumerate, but never read, the handle-based formats.
                if (NotCopyable.Contains(format))
                    continue;
                // Formats whose block is empty or cannot be locked are dropped from the capture
                // rather than saved as empty.
                byte[]? data = Read(format);
                if (data != null)
                    flavours.Add(new ClipboardFlavour(format, data));
            }
        }
        finally { CloseClipboard(); }
        return flavours;
    }

    public void Clear()
    {
        if (!Open()) return;
        try { EmptyClipboard(); }
        finally { CloseClipboard(); }
    }

    public string? ReadHtml()
    {
        if (!Open()) return null;
        try
        {
            byte[]? data = Read(HtmlFormat);
            // The block can be larger than its text, so trailing NULs are trimmed after decoding.
            return data != null ? Encoding.UTF8.GetString(data).TrimEnd('\0') : null;
        }
        finally { CloseClipboard(); }
    }

    public string? ReadPlain()
    {
        if (!Open()) return null;
        try
        {
            byte[]? data = Read(UnicodeText);
            if (data == null) return null;
            // CF_UNICODETEXT holds UTF-16LE text. The cut at the first NUL drops the terminator
            // and any padding, so "hi\0\0" becomes "hi".
            string text = Encoding.Unicode.GetString(data);
            int nul = text.IndexOf('\0', StringComparison.Ordinal);
            return nul < 0 ? text : text[..nul];
        }
        finally { CloseClipboard(); }
    }

    public byte[]? ReadCustomData()
    {
        if (!Open()) return null;
        try { return Read(CustomDataFormat); }
        finally { CloseClipboard(); }
    }

    public void WriteCustomData(byte[]? blob, string plain)
    {
        if (!Open()) return;
        try
        {
            // Emptying first means no earlier format stays beside the new blob and text.
            EmptyClipboard();
            Put(CustomDataFormat, blob);
            // The text gets an explicit terminator, because the block is sized to the bytes
            // exactly.
            Put(UnicodeText, Encoding.Unicode.GetBytes(plain + "\0"));
            // Deliberately no CF_HTML beside the blob.
        }
        finally { CloseClipboard(); }
    }

    /// <summary>
    /// CF_HTML, the blob and plain text in one <see cref="EmptyClipboard"/>.
    /// </summary>
    public void WriteHtmlWithCustomData(byte[]? blob, string html, string plain)
    {
        if (!Open()) return;
        try
        {
            EmptyClipboard();
            // CF_HTML is always UTF-8.
            Put(HtmlFormat, Encoding.UTF8.GetBytes(html + "\0"));
            Put(CustomDataFormat, blob);
            Put(UnicodeText, Encoding.Unicode.GetBytes(plain + "\0"));
        }
        finally { CloseClipboard(); }
    }

    public byte[]? ReadGeckoCustomData()
    {
        if (!Open()) return null;
        try { return Read(GeckoCustomDataFormat); }
        finally { CloseClipboard(); }
    }

    public void WriteGeckoCustomData(byte[] container, string plain)
    {
        if (!Open()) return;
        try
        {
            EmptyClipboard();
            Put(GeckoCustomDataFormat, container);
            // Only the blob and plain text; never CF_HTML.
            Put(UnicodeText, Encoding.Unicode.GetBytes(plain + "\0"));
        }
        finally { CloseClipboard(); }
    }

    public IReadOnlyList<ClipboardFlavour> ReadCopySource() => ReadFlavours(CopySourceFormats);

    public IReadOnlyList<ClipboardFlavour> ReadSourceMarkers() => ReadFlavours(SourceMarkerFormats);

    /// <summary>
    /// Returns only the formats actually present, in the order of the given array, so with
    /// SourceMarkerFormats the custom blob comes before the source token and URL.
    /// </summary>
    private List<ClipboardFlavour> ReadFlavours(uint[] formats)
    {
        var flavours = new List<ClipboardFlavour>();
        if (!Open())
            return flavours;
        try
        {
            foreach (uint format in formats)
                if (Read(format) is { } bytes)
                    flavours.Add(new ClipboardFlavour(format, bytes));
        }
        finally { CloseClipboard(); }
        return flavours;
    }

    public void WriteCustomData(byte[]? blob, string plain, IReadOnlyList<ClipboardFlavour> source)
    {
        if (!Open()) return;
        try
        {
            EmptyClipboard();
            Put(CustomDataFormat, blob);
            // The captured source flavours are written back byte for byte, between the blob and
            // the text.
            foreach (ClipboardFlavour flavour in source)
                Put(flavour.Format, flavour.Data);
            Put(UnicodeText, Encoding.Unicode.GetBytes(plain + "\0"));
            // Deliberately no CF_HTML, as in the blob-only overload.
        }
        finally { CloseClipboard(); }
    }

    /// <summary>
    /// Delegates with no source flavours, so both overloads share one write path.
    /// </summary>
    public void Write(string? html, string plain) => Write(html, plain, Array.Empty<ClipboardFlavour>());

    public void Write(string? html, string plain, IReadOnlyList<ClipboardFlavour> source)
    {
        if (!Open())
            return;
        try
        {
            EmptyClipboard();
            // HTML only when there is any.
            if (!string.IsNullOrEmpty(html))
                Put(HtmlFormat, Encoding.UTF8.GetBytes(html + "\0"));
            // Source flavours ahead of the text.
            foreach (ClipboardFlavour flavour in source)
                Put(flavour.Format, flavour.Data);
            Put(UnicodeText, Encoding.Unicode.GetBytes(plain + "\0"));
        }
        finally { CloseClipboard(); }
    }

    public void Restore(IReadOnlyList<ClipboardFlavour> saved)
    {
        if (!Open()) return;
        try
        {
            EmptyClipboard();
            // Replays every saved flavour in its captured order after the empty. Formats skipped
            // by Capture are not restored.
            foreach (ClipboardFlavour flavour in saved)
                Put(flavour.Format, flavour.Data);
        }
        finally { CloseClipboard(); }
    }

    // Another process holds the clipboard for a few milliseconds at a time, so opening is retried.
    private static bool Open()
    {
        // Up to eight attempts, with 10 ms sleeps between them, so about 70 ms of waiting before
        // giving up. After a failure the caller silently does nothing, or returns null or an empty
        // list.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            // An owner of 0 opens the clipboard for the current task rather than for a window.
            if (OpenClipboard(0))
                return true;
            Thread.Sleep(10);
        }
        return false;
    }

    private static byte[]? Read(uint format)
    {
        // The handle stays owned by the clipboard, so it is only locked and unlocked here, never
        // freed.
        IntPtr handle = GetClipboardData(format);
        if (handle == IntPtr.Zero)
            return null;
        // GlobalSize reports the block's size, which can exceed the data placed in it; this is why
        // the text readers strip NULs.
        int size = (int)GlobalSize(handle);
        if (size <= 0)
            return null;
        IntPtr lck = GlobalLock(handle);
        if (lck == IntPtr.Zero)
            return null;
        try
        {
            var bytes = new byte[size];
            // The copy is taken while the block is locked, so the bytes remain valid after
            // CloseClipboard.
            Marshal.Copy(lck, bytes, 0, size);
            return bytes;
        }
        finally { GlobalUnlock(handle); }
    }

    private static void Put(uint format, byte[] bytes)
    {
        IntPtr handle = GlobalAlloc(GlobalMovable, (UIntPtr)bytes.Length);
        if (handle == IntPtr.Zero)
            return;
        // A block that fails to lock was never handed to the clipboard, so it is freed here.
        IntPtr lck = GlobalLock(handle);
        if (lck == IntPtr.Zero)
        {
            GlobalFree(handle);
            return;
        }
        Marshal.Copy(bytes, 0, lck, bytes.Length);
        // The block is unlocked before it is handed over; the clipboard expects an unlocked
        // handle.
        GlobalUnlock(handle);
        // Ownership passes to the clipboard on success only.
        if (SetClipboardData(format, handle) == IntPtr.Zero)
            GlobalFree(handle);
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool CloseClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern nint GetClipboardData(uint format);
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetClipboardData(uint format, nint data);
    [DllImport("user32.dll", SetLastError = true)] private static extern uint EnumClipboardFormats(uint format);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern uint RegisterClipboardFormatW(string name);
    /// <summary>
    /// The sequence number can be read without opening the clipboard, so SequenceNumber never
    /// contends with other processes.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();

    [DllImport("kernel32.dll")] private static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")] private static extern nint GlobalFree(nint handle);
    [DllImport("kernel32.dll")] private static extern nint GlobalLock(nint handle);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint handle);
    [DllImport("kernel32.dll")] private static extern nuint GlobalSize(nint handle);
}
