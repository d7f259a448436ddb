/*
 * Finds a top-level content window that is detached from the foreground application but belongs to
 * a helper process the foreground process started, and that covers a bridge window in the focused
 * element's ancestry. DetachedWebViewWindows reads the native facts: it walks a window's ancestors
 * for class names and the nearest bridge, enumerates top-level windows of the content class, and
 * describes each owning process through a per-instance ProcessRecords cache. DetachedWebView holds
 * the decisions made on those facts, with no native calls. Each process is identified by its
 * identifier together with its creation time, so cached facts from a process whose identifier was
 * reused are dropped before use.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace QuareLia.Windows.Accessibility;

internal static class DetachedWebView
{
    /// <summary>
    /// Class names are compared ordinally, so case must match exactly; the process name is compared
    /// ignoring case.
    /// </summary>
    internal const string BridgeClass = "Microsoft.UI.Content.DesktopChildSiteBridge";
    internal const string ContentWindowClass = "Chrome_WidgetWin_1";
    internal const string RenderWindowClass = "Chrome_RenderWidgetHostHWND";
    internal const string WebViewProcess = "msedgewebview2";

    // A top-level window, the process that owns it and the process that started that process.
    internal readonly record struct TopLevelWindow(
        nint Handle,
        string ClassName,
        bool Visible,
        bool HasOwner,
        uint ProcessId,
        string ProcessName,
        uint StartedByProcessId,
        ScreenRect Bounds);

    // A process is its identifier together with the time it was created. Identifiers are reused, and the
    // start time is what tells a reused identifier from the process that held it before.
    internal readonly record struct ProcessInstance(uint Id, long Started)
    {
        /// <summary>
        /// Started is 0 when the process could not be opened, has exited or gave no times, so such
        /// an instance never counts as running.
        /// </summary>
        internal bool Running => Id != 0 && Started > 0;
    }

    /// <summary>
    /// Name is the image file name without extension; StartedById is the parent identifier recorded
    /// at creation, which may since have been reused.
    /// </summary>
    internal readonly record struct ProcessFacts(string Name, uint StartedById);

    /// <summary>
    /// Every access takes the lock on the dictionary, including reading Count.
    /// </summary>
    internal sealed class ProcessRecords
    {
        /// <summary>
        /// When full, the whole cache is cleared rather than one entry evicted: the 257th distinct
        /// process empties it and is then its only entry.
        /// </summary>
        internal const int Capacity = 256;
        private readonly Dictionary<uint, (long Started, ProcessFacts Facts)> kept = [];

        internal int Count
        {
            get
            {
                lock (kept)
                {
                    return kept.Count;
                }
            }
        }

        /// <summary>
        /// Reads facts through read only when no entry exists for the identifier or the entry's
        /// start time differs; on failure it returns an empty name and 0.
        /// </summary>
        internal (string ProcessName, uint StartedByProcessId) Describe(
            ProcessInstance process,
            ProcessInstance foreground,
            Func<ProcessFacts?> read)
        {
            lock (kept)
            {
                // Dropping the entry for a process that is not running means a later process with
                // the same identifier reads fresh facts.
                if (!process.Running)
                {
                    kept.Remove(process.Id);
                    return ("", 0);
                }

                // An entry with another start time belongs to an earlier holder of the identifier.
                // If read then fails, nothing is stored and the next call reads again.
                if (!kept.TryGetValue(process.Id, out (long Started, ProcessFacts Facts) facts) ||
                    facts.Started != process.Started)
                {
                    kept.Remove(process.Id);
                    ProcessFacts? fresh = read();
                    if (fresh is not { } current)
                    {
                        return ("", 0);
                    }

                    if (kept.Count >= Capacity)
                    {
                        kept.Clear();
                    }
                    facts = (process.Started, current);
                    kept[process.Id] = facts;
                }

                // The parent check runs on every call, including cache hits, because the
                // foreground instance may differ between calls.
                return (facts.Facts.Name, StartedBy(process, facts.Facts, foreground));
            }
        }
    }

    // A process counts as started by the foreground process only when its recorded parent is the
    // foreground's identifier and the foreground was running before it, so a reused identifier is not
    // taken for the parent.
    internal static uint StartedBy(ProcessInstance process, ProcessFacts facts, ProcessInstance foreground)
    {
        // Example: process (500, Started 2000) with StartedById 300 and foreground (300, 1000)
        // gives 300; a foreground (300, 3000) started after the process, so it gives 0.
        if (!process.Running || !foreground.Running ||
            facts.StartedById != foreground.Id || foreground.Started >= process.Started)
        {
            return 0;
        }
        return foreground.Id;
    }

    /// <summary>
    /// An empty sequence gives false.
    /// </summary>
    internal static bool UnderBridge(IEnumerable<string> windowClasses)
    {
        foreach (string windowClass in windowClasses)
        {
            if (string.Equals(windowClass, BridgeClass, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True only when the answer is under a bridge and its own subtree does not hold focus.
    /// </summary>
    internal static bool LooksIn(bool answerUnderBridge, bool subtreeHoldsFocus) =>
        answerUnderBridge && !subtreeHoldsFocus;

    /// <summary>
    /// Returns a handle only when exactly one window passes IsOwnPage and holdsFocus; none or two
    /// or more give null. holdsFocus is called only for windows that pass IsOwnPage.
    /// </summary>
    internal static nint? ContentWindow(
        uint foregroundProcessId,
        ScreenRect bridge,
        IReadOnlyList<TopLevelWindow> windows,
        Func<nint, bool> holdsFocus)
    {
        nint? found = null;
        foreach (TopLevelWindow window in windows)
        {
            if (IsOwnPage(foregroundProcessId, bridge, window) && holdsFocus(window.Handle))
            {
                if (found is not null)
                {
                    return null;
                }
                found = window.Handle;
            }
        }
        return found;
    }

    /// <summary>
    /// A foreground identifier of 0 rejects every window. StartedByProcessId is nonzero only when
    /// StartedBy accepted the foreground as the true parent.
    /// </summary>
    private static bool IsOwnPage(uint foregroundProcessId, ScreenRect bridge, TopLevelWindow window) =>
        foregroundProcessId != 0 &&
        window.Handle != 0 &&
        window.Visible &&
        !window.HasOwner &&
        string.Equals(window.ClassName, ContentWindowClass, StringComparison.Ordinal) &&
        string.Equals(window.ProcessName, WebViewProcess, StringComparison.OrdinalIgnoreCase) &&
        window.ProcessId != foregroundProcessId &&
        window.StartedByProcessId == foregroundProcessId &&
        Overlaps(window.Bounds, bridge);

    /// <summary>
    /// Strict comparisons mean rectangles that only touch do not overlap: a ending at Right 100 and
    /// b starting at X 100 fail the test 100 &lt; 100. A rectangle with no width or height never
    /// overlaps.
    /// </summary>
    private static bool Overlaps(ScreenRect a, ScreenRect b) =>
        a.Width > 0 && a.Height > 0 && b.Width > 0 && b.Height > 0 &&
        a.X < b.Right && b.X < a.Right && a.Y < b.Bottom && b.Y < a.Bottom;

    /// <summary>
    /// Example: topLevel 42, contentWindow 42, fieldWindow 7 gives 7; contentWindow 0 or 43 gives
    /// 42.
    /// </summary>
    internal static long HostWindow(long topLevel, long fieldWindow, long contentWindow) =>
        topLevel == 0 || contentWindow == 0 || topLevel != contentWindow ? topLevel : fieldWindow;
}

/// <summary>
/// Native side of the detection; an instance owns the process cache, so repeated calls on it reuse
/// process facts.
/// </summary>
internal sealed class DetachedWebViewWindows
{
    private delegate bool EnumWindowsCallback(nint window, nint parameter);

    /// <summary>
    /// Field order matches the Win32 RECT and must stay this way for marshalling.
    /// </summary>
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Sequential layout matching the structure NtQueryInformationProcess fills for information
    /// class 0; fields are marshalled by position.
    /// </summary>
    private struct ProcessBasicInformation
    {
        public nint ExitStatus;
        public nint PebBaseAddress;
        public nint AffinityMask;
        public nint BasePriority;
        public nint UniqueProcessId;
        public nint InheritedFromUniqueProcessId;
    }

    [DllImport("user32.dll", EntryPoint = "EnumWindows")]
    private static extern bool EnumWindows(EnumWindowsCallback callback, nint parameter);

    [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, StringBuilder name, int capacity);

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll", EntryPoint = "GetWindow")]
    private static extern nint GetWindow(nint window, uint command);

    [DllImport("user32.dll", EntryPoint = "GetAncestor")]
    private static extern nint GetAncestor(nint window, uint flags);

    [DllImport("user32.dll", EntryPoint = "GetDesktopWindow")]
    private static extern nint GetDesktopWindow();

    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    private static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
    private static extern bool GetWindowRect(nint window, out NativeRect rect);

    [DllImport("user32.dll", EntryPoint = "FindWindowEx", CharSet = CharSet.Unicode)]
    private static extern nint FindWindowEx(nint parent, nint after, string className, string title);

    [DllImport("kernel32.dll", EntryPoint = "OpenProcess")]
    private static extern nint OpenProcess(uint rights, bool inherit, uint process);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", EntryPoint = "GetExitCodeProcess")]
    private static extern bool GetExitCodeProcess(nint process, out uint exitCode);

    [DllImport("kernel32.dll", EntryPoint = "GetProcessTimes")]
    private static extern bool GetProcessTimes(nint process, out long created, out long exited, out long kernel, out long user);

    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageName", CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, [Out] char[] name, ref int size);

    [DllImport("ntdll.dll", EntryPoint = "NtQueryInformationProcess")]
    private static extern int NtQueryInformationProcess(
        nint process,
        int informationClass,
        ref ProcessBasicInformation information,
        int length,
        out int returned);

    /// <summary>
    /// PROCESS_QUERY_LIMITED_INFORMATION and the STILL_ACTIVE exit code.
    /// </summary>
    private const uint QueryLimitedInformation = 0x1000;
    private const uint StillActive = 259;
    private readonly DetachedWebView.ProcessRecords processes = new();

    /// <summary>
    /// Records the window's own class first, then each parent's, stopping at a zero handle, the
    /// desktop or 16 steps; Bridge is the nearest bridge, the window itself included.
    /// </summary>
    internal static (IReadOnlyList<string> Chain, nint Bridge) Chain(nint window)
    {
        List<string> chain = [];
        nint bridge = 0;
        for (int i = 0; window != 0 && i < 16; i++)
        {
            string className = ClassName(window);
            chain.Add(className);
            if (bridge == 0 && string.Equals(className, DetachedWebView.BridgeClass, StringComparison.Ordinal))
            {
                bridge = window;
            }

            // Flag 1 is GA_PARENT. The desktop is checked after the step, so its class is never
            // added.
            window = GetAncestor(window, 1);
            if (window == GetDesktopWindow())
            {
                break;
            }
        }
        return (chain, bridge);
    }

    internal static ScreenRect Bounds(nint window) =>
        GetWindowRect(window, out NativeRect rect)
            ? new ScreenRect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top)
            : default;

    // The content window holds the renderer's own child window.
    internal static nint RenderWindow(nint contentWindow) =>
        FindWindowEx(contentWindow, 0, DetachedWebView.RenderWindowClass, null);

    internal IReadOnlyList<DetachedWebView.TopLevelWindow> ChromiumTopLevel(DetachedWebView.ProcessInstance foreground)
    {
        List<nint> handles = [];
        // Handles are gathered during enumeration, and processes are opened only after EnumWindows
        // has returned.
        EnumWindows((window, _) =>
        {
            if (string.Equals(ClassName(window), DetachedWebView.ContentWindowClass, StringComparison.Ordinal))
            {
                handles.Add(window);
            }
            return true;
        }, 0);

        List<DetachedWebView.TopLevelWindow> results = new(handles.Count);
        foreach (nint window in handles)
        {
            GetWindowThreadProcessId(window, out uint processId);
            (string processName, uint startedByProcessId) = Describe(processId, foreground);
            // GetWindow command 4 is GW_OWNER, so a nonzero result marks an owned window.
            results.Add(new DetachedWebView.TopLevelWindow(
                window,
                DetachedWebView.ContentWindowClass,
                IsWindowVisible(window),
                GetWindow(window, 4) != 0,
                processId,
                processName,
                startedByProcessId,
                Bounds(window)));
        }
        return results;
    }

    internal static DetachedWebView.ProcessInstance Instance(uint processId)
    {
        // A process that cannot be opened yields Started 0; an opened handle is closed in finally.
        nint process = OpenProcess(QueryLimitedInformation, false, processId);
        if (process == 0)
        {
            return new DetachedWebView.ProcessInstance(processId, 0);
        }
        try
        {
            return Instance(process, processId);
        }
        finally
        {
            CloseHandle(process);
        }
    }

    /// <summary>
    /// Started is the creation time from GetProcessTimes in 100-nanosecond ticks; an exited process
    /// or a failed call gives 0.
    /// </summary>
    private static DetachedWebView.ProcessInstance Instance(nint process, uint processId) =>
        GetExitCodeProcess(process, out uint exitCode) &&
            exitCode == StillActive &&
            GetProcessTimes(process, out long created, out _, out _, out _)
            ? new DetachedWebView.ProcessInstance(processId, created)
            : new DetachedWebView.ProcessInstance(processId, 0);

    /// <summary>
    /// One handle serves both the start time and the lazy read. The lambda captures that handle,
    /// and processes.Describe invokes it before returning, so it runs before CloseHandle.
    /// </summary>
    private (string ProcessName, uint StartedByProcessId) Describe(uint processId, DetachedWebView.ProcessInstance foreground)
    {
        nint handle = OpenProcess(QueryLimitedInformation, false, processId);
        if (handle == 0)
        {
            // An instance with Started 0 is not running, so the cache entry is dropped and an
            // empty result returned.
            return processes.Describe(new(processId, 0), foreground, () => null);
        }

        try
        {
            return processes.Describe(Instance(handle, processId), foreground, () =>
            {
                ProcessBasicInformation information = new();
                // Any nonzero status returns null, so nothing is cached.
                if (NtQueryInformationProcess(
                        handle,
                        0,
                        ref information,
                        Marshal.SizeOf<ProcessBasicInformation>(),
                        out _) != 0)
                {
                    return null;
                }

                long parent = information.InheritedFromUniqueProcessId;
                // The parent must fit a uint identifier; 0, negative or larger values return null.
                return parent is <= 0 or > uint.MaxValue
                    ? null
                    : new DetachedWebView.ProcessFacts(ImageName(handle), (uint)parent);
            });
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// The size argument comes back as the count of characters written; for example, a path ending
    /// in app.exe gives app. On failure, such as a path longer than the buffer, the result is "".
    /// </summary>
    private static string ImageName(nint process)
    {
        char[] buffer = new char[1024];
        int size = buffer.Length;
        return QueryFullProcessImageName(process, 0, buffer, ref size) && size > 0
            ? Path.GetFileNameWithoutExtension(new string(buffer, 0, size))
            : "";
    }

    /// <summary>
    /// A failed call gives "", which matches none of the class constants.
    /// </summary>
    internal static string ClassName(nint window)
    {
        StringBuilder name = new(256);
        return GetClassName(window, name, name.Capacity) > 0 ? name.ToString() : "";
    }
}
