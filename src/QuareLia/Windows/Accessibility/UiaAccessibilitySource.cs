using System.Diagnostics;
using System.Runtime.InteropServices;
using QuareLia.Windows.Context;
using QuareLia.Windows.Controller;
using QuareLia.Windows.Monitoring;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Accessibility;
using Windows.Win32.UI.WindowsAndMessaging;

namespace QuareLia.Windows.Accessibility;

/// <summary>
/// The live source: the focused field of the foreground window, read through UI Automation. This
/// part holds the source's state, the capture that ties the other parts together and the field
/// the selection adapters work on; the canvas-target capture follows it.
/// </summary>
internal sealed partial class UiaAccessibilitySource : IAccessibilitySource, IDisposable
{
    /// <summary>
    /// Parents climbed from a Gecko edit to the nearest text provider.
    /// </summary>
    private const int GeckoEditableRootDepth = 40;

    /// <summary>
    /// Levels below its root that a window tree is captured to.
    /// </summary>
    private const int MaximumTreeDepth = 64;

    // EM_GETSEL: both ends of a Win32 edit's selection, packed into the result.
    private const uint EditGetSelection = 0x00B0;

    private readonly ComResources lifetime = new();
    private readonly IUIAutomation automation;
    private readonly DetachedWebViewWindows webViews = new();

    private CapturedTree? cachedTree;
    private long cachedTreeAt;
    private long cachedTreeWindow;
    private string cachedTreeScope = "";
    private string? cachedTreeTitle;
    private string? cachedTreeField;
    private bool focusLeftSinceTree;

    // The focused field of the last capture, and the field a selection adapter was handed; both
    // are held beyond the capture's own ComResources and released when replaced.
    private HeldField? capturedField;
    private HeldField? heldField;

    private string? colorlessField;
    private TextColorsRead? lastTextColors;
    private string? lastTextColorsKey;
    private string? lastExtractionStrategyKey;
    private string? lastFocusedApplicationName;

    /// <summary>
    /// Raised with the application and window class of every focused field, before shouldRead
    /// decides whether it is read.
    /// </summary>
    internal event Action<AppIdentity, string>? Identified;

    internal UiaAccessibilitySource()
    {
        automation = lifetime.Own((IUIAutomation)new CUIAutomation8());
    }

    private sealed record HeldField(FieldIdentity Field, IUIAutomationElement Element);

    /// <summary>
    /// The visit budget and the objects of one concealed-leaf scan.
    /// </summary>
    private struct ScanState
    {
        public ComResources com;
        public int visited;
        public IUIAutomationTreeWalker walker;
    }

    public AccessibilitySourceRead Capture(
        Func<AppIdentity, AccessibilityFieldSignals, bool> shouldRead,
        Func<AppIdentity, bool> readsWindowContext)
    {
        HWND foreground = PInvoke.GetForegroundWindow();
        if (foreground == HWND.Null) return Left("NoForegroundWindow", false);
        using ComResources com = new();
        try
        {
            FocusedElement? focus = FindFocus(com, foreground);
            if (focus is null) return Left("FocusChanged", true);
            return CaptureFocused(com, foreground, focus, shouldRead, readsWindowContext);
        }
        // UIA is refused access to a process running at a higher integrity level.
        catch (COMException error) when (error.HResult == unchecked((int)0x80070005))
        {
            return new AccessibilitySourceRead("ElevatedOrInaccessibleApplication");
        }
        catch (Exception error) when (AccessibilityReader.IsInvalidatedRead(error))
        {
            return new AccessibilitySourceRead("ObservationChanged");
        }
    }

    /// <summary>
    /// A read with no field, reporting the field of the last capture as left.
    /// </summary>
    private AccessibilitySourceRead Left(string category, bool windowRemains)
    {
        FieldLeft? left = capturedField is { } captured ? new FieldLeft(captured.Field, windowRemains) : null;
        if (capturedField is not null)
        {
            focusLeftSinceTree = true;
            Replace(ref capturedField, null);
        }
        return new AccessibilitySourceRead(category) { LeftField = left };
    }

    private unsafe AccessibilitySourceRead CaptureFocused(
        ComResources com, HWND foreground, FocusedElement focus,
        Func<AppIdentity, AccessibilityFieldSignals, bool> shouldRead,
        Func<AppIdentity, bool> readsWindowContext)
    {
        IUIAutomationElement element = focus.Element;
        IUIAutomationCacheRequest request = com.Own(automation.CreateCacheRequest());
        foreach (UIA_PROPERTY_ID property in FieldPropertyIds) request.AddProperty(property);
        IUIAutomationElement field = com.Own(element.BuildUpdatedCache(request));
        uint processId = (uint)field.CachedProcessId;
        UIA_CONTROLTYPE_ID controlType = field.CachedControlType;
        string className = ComResources.TakeString(field.CachedClassName);
        string frameworkId = ComResources.TakeString(field.CachedFrameworkId);
        AppIdentity application = Application(com, foreground, processId);
        LogFocusedApplication(application.Name);
        // A browser's page names the site the field is on.
        IUIAutomationElement? webDocument = focus.WebDocument;
        if (AppAllowlist.IsBrowser(application.Id))
        {
            var page = BrowserPage(com, element);
            application = application with { BrowserHost = page.HostName, BrowserPath = page.AddressPath };
            webDocument ??= page.Page;
        }
        if (CaptureCanvasTarget(com, element, controlType, className, foreground, processId, application,
                shouldRead, focus) is { } canvas)
            return Captured(canvas, element);

        // A field that hides a password entry inside it counts as a password field.
        var scan = new ScanState { com = com, walker = com.Own(automation.RawViewWalker) };
        bool isPassword = field.CachedIsPassword || ContainsConcealedLeaf(element, null, ref scan);
        string? ariaRole = field.GetCachedPropertyValue(UIA_PROPERTY_ID.UIA_AriaRolePropertyId) as string;
        string? ariaProperties = field.GetCachedPropertyValue(UIA_PROPERTY_ID.UIA_AriaPropertiesPropertyId) as string;
        string? helpText = field.GetCachedPropertyValue(UIA_PROPERTY_ID.UIA_HelpTextPropertyId) as string;
        string name = ComResources.TakeString(field.CachedName);
        ScreenRect fieldBounds = ToScreenRect(element.CurrentBoundingRectangle);
        string controlTypeName = ControlName(controlType);
        var (searchContainer, browserChrome) = WebsiteFieldStructure(com, element);
        string windowClass = WindowClass(foreground);
        var signals = new AccessibilityFieldSignals(
            controlTypeName,
            className,
            AccessibilityRoles.Subrole(new UiaElementFacts(controlTypeName, name, "", ariaRole, ariaProperties,
                false, frameworkId, null, fieldBounds, IsPassword: isPassword, HelpText: helpText)),
            null,
            name,
            ComResources.TakeString(field.CachedLocalizedControlType),
            isPassword,
            false,
            searchContainer,
            windowClass,
            frameworkId,
            AccessibilityRoles.StatedMultiline(ariaProperties),
            helpText,
            false,
            browserChrome,
            null,
            false,
            false);
        Identified?.Invoke(application, windowClass);
        // A password field is captured without its text, so the reader can tell what it refused.
        if (!isPassword && !shouldRead(application, signals))
            return new AccessibilitySourceRead("UnsupportedApplication");
        string runtimeId = RuntimeId(element);
        if (runtimeId.Length == 0) return new AccessibilitySourceRead("FieldIdentityUnavailable");
        HWND nativeField = field.CachedNativeWindowHandle;
        var identity = new FieldIdentity((int)processId, runtimeId,
            DetachedWebView.HostWindow((long)foreground.Value, (long)nativeField.Value, focus.ContentWindow));
        uint windowDpi = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 14393)
            ? PInvoke.GetDpiForWindow(foreground) : 96u;
        double pixelsPerPoint = windowDpi == 0 ? 1d : windowDpi / 96d;
        if (isPassword)
        {
            return Captured(new AccessibilitySourceRead("Captured", new AccessibilityCapture(identity, application, signals,
                new ProviderCapture("", "", "", "", fieldBounds, new ScreenRect(fieldBounds.X, fieldBounds.Y, 0, fieldBounds.Height),
                    "Secure", PixelsPerPoint: pixelsPerPoint), (nint)nativeField.Value)), element);
        }

        FieldTextSource? source = FieldTextOf(com, element);
        if (source is not { Pattern: { } pattern, Document: { } document })
            return new AccessibilitySourceRead("TextPatternUnavailable");
        if (field.GetCachedPropertyValue(UIA_PROPERTY_ID.UIA_ValueIsReadOnlyPropertyId) is true)
            return new AccessibilitySourceRead("ReadOnlyOrUnknown");
        IUIAutomationTextRangeArray selections = com.Own(pattern.GetSelection());
        // Only one selection maps onto one prefix and one caret.
        if (selections.Length != 1) return new AccessibilitySourceRead("UnsupportedSelection");
        IUIAutomationTextRange selection = com.Own(selections.GetElement(0));
        IUIAutomationTextRange caret = CaretRange(com, source.Pattern2, selection, out string caretSource);
        // A document states per paragraph whether it can be typed into.
        if (controlType == UIA_CONTROLTYPE_ID.UIA_DocumentControlTypeId && !IsEditableParagraph(com, caret))
            return new AccessibilitySourceRead("ReadOnlyOrUnknown");
        if (!TryCaptureTextWindow(com, caret, selection, document, nativeField,
                BoundsWindowByText(focus.Bridge is not null, false, frameworkId), source.Nested,
                out TextWindowCapture? textWindow, out IUIAutomationTextRange? windowRange, out string failure)
            || textWindow is null || windowRange is null)
            return new AccessibilitySourceRead(failure);
        // A window that starts where the document starts is at offset 0 in it.
        int? documentOffset = textWindow.DocumentOffset
            ?? (windowRange.CompareEndpoints(TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, document,
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start) == 0 ? 0 : null);
        ScreenRect caretBounds = CaretBounds(com, foreground, nativeField, caret, fieldBounds, frameworkId);
        ScreenRect? selectionBounds = textWindow.SelectedText.Length > 0 ? Bounds(selection) : null;
        HostTextColors? colors = TextColors(com, caret, windowRange, textWindow, runtimeId,
            frameworkId == "Gecko" ? (nint)(nativeField == HWND.Null ? foreground : nativeField).Value : 0);

        // Word-like documents carry list labels in their text, and their trailing text anchors a
        // document read.
        bool includeContext = readsWindowContext(application);
        bool notesEditor = OneNoteStickyNote.IsWindowClass(windowClass)
            && OneNoteStickyNote.IsEditorElement(controlTypeName, className);
        bool labelled = WordDocumentText.Spells(signals) || OneNotePage.IsPageText(signals);
        int caretOffset = textWindow.CaretPrefix.Length;
        WordListLabels? textLabels = labelled ? WordListLabels(com, windowRange, textWindow.Text, caretOffset)
            : notesEditor ? WordListLabels(com, windowRange, textWindow.Text, caretOffset, ListItemNames(com, element))
            : null;
        string? documentTail = null;
        WordListLabels? tailLabels = null;
        // The tail is read for a field that may take the document branch: one owning most of its
        // window, or one whose backend formats the document body; the reader then decides.
        if (includeContext && (WindowText.IsDocumentMode(fieldBounds, WindowBounds(com, foreground))
            || AppContextRegistry.ForcesDocumentMode(application, signals)))
        {
            documentTail = ReadDocumentTail(com, document, ContextBudget(application), (tail, text) =>
            {
                if (labelled) tailLabels = WordListLabels(com, tail, text, null);
            });
        }
        // The field's own elements are captured only for hosts whose value loses inline images or
        // block breaks, which are rebuilt from them.
        WindowsHostProfile profile = AppContextRegistry.HostProfile(application, signals);
        AccessibilityElement? fieldElement = profile.Caret.AxValueOmitsInlineEmoji || profile.Caret.AxValueDropsBlockNewlines
            ? CaptureSubtree(com, element, pixelsPerPoint)?.Root
            : null;
        AccessibilityTree? tree = includeContext
            ? TreeFor(com, foreground, webDocument, runtimeId, application.WindowTitle, pixelsPerPoint)
            : null;
        CompositionState composition = Composition(com, element);
        if (!StillFocused(com, focus)) return new AccessibilitySourceRead("ObservationChanged");

        string strategyKey = $"{identity.ProcessId}|{identity.RuntimeId}|text|{caretSource}";
        if (strategyKey != lastExtractionStrategyKey && !NativeCanvasMutationScope.IsActive)
        {
            lastExtractionStrategyKey = strategyKey;
            DevelopmentDiagnostics.DevNoticeLineFor("ax", () =>
                "strategy=TextPattern caret=" + caretSource + " role=" + signals.ControlType);
        }
        return Captured(new AccessibilitySourceRead("Captured", new AccessibilityCapture(
            identity,
            application,
            signals,
            new ProviderCapture(textWindow.Text, textWindow.SelectionPrefix, textWindow.SelectedText,
                textWindow.CaretPrefix, fieldBounds, caretBounds, caretSource, HostFontPointSize(caret),
                documentOffset, documentTail, pixelsPerPoint, fieldElement, textLabels, tailLabels, colors)
            {
                SelectionBounds = selectionBounds,
                ContentWindowHandle = focus.ContentWindow,
            },
            (nint)nativeField.Value,
            composition,
            tree)), element);
    }

    /// <summary>
    /// Keeps the captured field's element for the selection adapters and passes the read on.
    /// </summary>
    private AccessibilitySourceRead Captured(AccessibilitySourceRead read, IUIAutomationElement element)
    {
        if (read.Capture is { } capture && capturedField?.Field != capture.Field)
            Replace(ref capturedField, new HeldField(capture.Field, Retained(element)));
        return read;
    }

    /// <summary>
    /// Each slot owns one reference of its element, so each releases its own.
    /// </summary>
    private static void Replace(ref HeldField? slot, HeldField? value)
    {
        if (slot is { } old) Release(old.Element);
        slot = value;
    }

    /// <summary>
    /// One more reference of the element's wrapper, beyond those a ComResources releases.
    /// </summary>
    private static IUIAutomationElement Retained(IUIAutomationElement element)
    {
        nint unknown = Marshal.GetIUnknownForObject(element);
        try
        {
            return (IUIAutomationElement)Marshal.GetObjectForIUnknown(unknown);
        }
        finally
        {
            Marshal.Release(unknown);
        }
    }

    private static void Release(IUIAutomationElement element)
    {
        if (Marshal.IsComObject(element)) Marshal.ReleaseComObject(element);
    }

    /// <summary>
    /// The element with keyboard focus, when it lies in the foreground window or in a page window
    /// the foreground's WebView2 bridge shows; null otherwise.
    /// </summary>
    private unsafe FocusedElement? FindFocus(ComResources com, HWND foreground)
    {
        IUIAutomationElement? focused = automation.GetFocusedElement();
        if (focused is null) return null;
        com.Own(focused);
        IUIAutomationElement? webDocument = AccessibilityRoles.IsWebContent(ComResources.TakeString(focused.CurrentFrameworkId))
            ? BrowserPage(com, focused).Page
            : null;
        if (BelongsToForegroundWindow(com, focused, foreground, out HWND own))
            return new FocusedElement(focused, null, webDocument);
        if (own == HWND.Null) return null;
        // A detached page: its window is a top-level window of a WebView2 process the foreground
        // started, drawn over the foreground's bridge.
        var thread = new GUITHREADINFO { cbSize = (uint)sizeof(GUITHREADINFO) };
        uint foregroundThread = PInvoke.GetWindowThreadProcessId(foreground, out uint foregroundProcess);
        if (!PInvoke.GetGUIThreadInfo(foregroundThread, ref thread) || thread.hwndFocus == HWND.Null) return null;
        var (chain, bridge) = DetachedWebViewWindows.Chain((nint)thread.hwndFocus.Value);
        if (bridge == 0 || !DetachedWebView.UnderBridge(chain)) return null;
        nint pageWindow = (nint)PInvoke.GetAncestor(own, GET_ANCESTOR_FLAGS.GA_ROOT).Value;
        nint? content = DetachedWebView.ContentWindow(foregroundProcess, DetachedWebViewWindows.Bounds(bridge),
            webViews.ChromiumTopLevel(DetachedWebViewWindows.Instance(foregroundProcess)), window => window == pageWindow);
        return content is { } contentWindow
            ? new FocusedElement(focused, com.Own(automation.ElementFromHandle(new HWND((void*)bridge))), webDocument,
                false, contentWindow)
            : null;
    }

    /// <summary>
    /// Whether the element focused now is still the one a read started from.
    /// </summary>
    private bool StillFocused(ComResources com, FocusedElement focus)
    {
        IUIAutomationElement? now = automation.GetFocusedElement();
        return now is not null && automation.CompareElements(com.Own(now), focus.Element);
    }

    /// <summary>
    /// The application of the focused element's process. A Store application is named after its
    /// package inside ApplicationFrameHost's frame.
    /// </summary>
    private unsafe AppIdentity Application(ComResources com, HWND foreground, uint processId)
    {
        string title = ComResources.TakeString(com.Own(automation.ElementFromHandle(foreground)).CurrentName);
        string hosted = ProcessName(processId);
        PInvoke.GetWindowThreadProcessId(foreground, out uint frameProcessId);
        string frame = frameProcessId == processId ? hosted : ProcessName(frameProcessId);
        return FrameHostedApplication.Resolve(new AppIdentity(hosted.ToLowerInvariant(), hosted, title), frame, title,
            PackageFamilyName(processId), hosted);
    }

    private static string ProcessName(uint processId)
    {
        try
        {
            using Process process = Process.GetProcessById((int)processId);
            return process.ProcessName;
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException)
        {
            return "";
        }
    }

    [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int GetPackageFamilyName(nint process, ref uint length, char[]? name);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern nint OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern bool CloseHandle(nint handle);

    /// <summary>
    /// The package family of a packaged process, or null for an unpackaged one.
    /// </summary>
    private static string? PackageFamilyName(uint processId)
    {
        // PROCESS_QUERY_LIMITED_INFORMATION is all the call needs.
        nint process = OpenProcess(0x1000, false, processId);
        if (process == 0) return null;
        try
        {
            uint length = 0;
            // ERROR_INSUFFICIENT_BUFFER (122) answers the length; anything else means no package.
            if (GetPackageFamilyName(process, ref length, null) != 122 || length == 0) return null;
            char[] name = new char[length];
            return GetPackageFamilyName(process, ref length, name) == 0 ? new string(name, 0, (int)length - 1) : null;
        }
        finally
        {
            CloseHandle(process);
        }
    }

    /// <summary>
    /// The web page above an element: the nearest document whose value is an http(s) address,
    /// with that address's host and path. All null when the element is in no page.
    /// </summary>
    private (string? HostName, string? AddressPath, IUIAutomationElement? TextElement, IUIAutomationElement? Page)
        BrowserPage(ComResources com, IUIAutomationElement element)
    {
        try
        {
            IUIAutomationCacheRequest request = com.Own(automation.CreateCacheRequest());
            request.AddProperty(UIA_PROPERTY_ID.UIA_ControlTypePropertyId);
            request.AddProperty(UIA_PROPERTY_ID.UIA_ValueValuePropertyId);
            request.AddProperty(UIA_PROPERTY_ID.UIA_BoundingRectanglePropertyId);
            request.TreeFilter = com.Own(automation.RawViewCondition);
            IUIAutomationTreeWalker walker = com.Own(automation.RawViewWalker);
            IUIAutomationElement current = com.Own(element.BuildUpdatedCache(request));
            for (int step = 0; step < 64; step++)
            {
                if (current.CachedControlType == UIA_CONTROLTYPE_ID.UIA_DocumentControlTypeId
                    && current.GetCachedPropertyValue(UIA_PROPERTY_ID.UIA_ValueValuePropertyId) is string address
                    && Uri.TryCreate(address, UriKind.Absolute, out Uri? uri)
                    && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
                    return (uri.Host, uri.AbsolutePath, current, current);
                IUIAutomationElement? parent = walker.GetParentElementBuildCache(current, request);
                if (parent is null) break;
                current = com.Own(parent);
            }
        }
        catch (COMException) { }
        return (null, null, null, null);
    }

    /// <summary>
    /// Whether a child of current other than rooted (the ancestor the walk came up through) is a
    /// web document, counting each child looked at against the shared budget.
    /// </summary>
    private bool InspectRoot(ComResources com, IUIAutomationTreeWalker walker, IUIAutomationElement current,
        IUIAutomationElement? rooted, ref int visited)
    {
        IUIAutomationElement? child = walker.GetFirstChildElement(current);
        while (child is not null && visited <= 64)
        {
            com.Own(child);
            visited++;
            if ((rooted is null || !automation.CompareElements(child, rooted))
                && child.CurrentControlType == UIA_CONTROLTYPE_ID.UIA_DocumentControlTypeId
                && AccessibilityRoles.IsWebContent(ComResources.TakeString(child.CurrentFrameworkId)))
                return true;
            child = walker.GetNextSiblingElement(child);
        }
        return false;
    }

    private static unsafe string WindowClass(HWND window) => DetachedWebViewWindows.ClassName((nint)window.Value);

    /// <summary>
    /// The selection of a Win32 edit control, in UTF-16 units, when the field is one; its 16-bit
    /// answer is trusted only below 65 535.
    /// </summary>
    private static bool TryNativeSelection(HWND nativeField, out int start, out int end)
    {
        start = 0;
        end = 0;
        if (nativeField == HWND.Null || !string.Equals(WindowClass(nativeField), "Edit", StringComparison.OrdinalIgnoreCase))
            return false;
        if (PInvoke.SendMessageTimeout(nativeField, EditGetSelection, default, default,
                SEND_MESSAGE_TIMEOUT_FLAGS.SMTO_ABORTIFHUNG | SEND_MESSAGE_TIMEOUT_FLAGS.SMTO_BLOCK, 100,
                out nuint result) == 0)
            return false;
        start = (int)(result & 0xFFFF);
        end = (int)((result >> 16) & 0xFFFF);
        return end < 0xFFFF && start <= end;
    }

    /// <summary>
    /// The text of the document before the range's start.
    /// </summary>
    private static string Prefix(ComResources com, IUIAutomationTextRange document, IUIAutomationTextRange range)
    {
        IUIAutomationTextRange before = com.Own(document.Clone());
        before.MoveEndpointByRange(TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, range,
            TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start);
        return ReadText(before);
    }

    /// <summary>
    /// The union of a range's rectangles, or null when it has none.
    /// </summary>
    private static unsafe ScreenRect? Bounds(IUIAutomationTextRange range)
    {
        double[] rects = ComResources.TakeArray<double>(range.GetBoundingRectangles());
        if (rects.Length < 4) return null;
        double left = rects[0], top = rects[1], right = rects[0] + rects[2], bottom = rects[1] + rects[3];
        for (int index = 4; index + 3 < rects.Length; index += 4)
        {
            left = Math.Min(left, rects[index]);
            top = Math.Min(top, rects[index + 1]);
            right = Math.Max(right, rects[index] + rects[index + 2]);
            bottom = Math.Max(bottom, rects[index + 1] + rects[index + 3]);
        }
        return new ScreenRect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// The caret's rectangle: the system caret when it is the field's, else the caret range's own
    /// rectangle, else placed beside the characters around it (always so in Gecko).
    /// </summary>
    private static ScreenRect CaretBounds(ComResources com, HWND foreground, HWND nativeField,
        IUIAutomationTextRange caret, ScreenRect field, string frameworkId)
    {
        if (TryNativeCaret(foreground, nativeField, out ScreenRect native)) return native;
        ScreenRect? own = Bounds(caret);
        if (own is { IsValid: true } rect && frameworkId != "Gecko") return rect;
        return GeckoCaret.Current(own is { IsValid: true } valid ? valid : new ScreenRect(field.X, field.Y, 1, field.Height),
            Neighbour(com, caret, -1), Neighbour(com, caret, 1), field);
    }

    private static ScreenRect? Neighbour(ComResources com, IUIAutomationTextRange caret, int direction)
    {
        IUIAutomationTextRange character = com.Own(caret.Clone());
        int moved = direction < 0
            ? character.MoveEndpointByUnit(TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, TextUnit.TextUnit_Character, -1)
            : character.MoveEndpointByUnit(TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, TextUnit.TextUnit_Character, 1);
        return moved == 0 ? null : Bounds(character);
    }

    /// <summary>
    /// Whether an input method is composing in the element, where it offers TextEditPattern.
    /// </summary>
    private static CompositionState Composition(ComResources com, IUIAutomationElement element)
    {
        if (element.GetCurrentPropertyValue(UIA_PROPERTY_ID.UIA_IsTextEditPatternAvailablePropertyId) is not true)
            return CompositionState.Unknown;
        try
        {
            var textEdit = (IUIAutomationTextEditPattern)com.Own(element.GetCurrentPattern(UIA_PATTERN_ID.UIA_TextEditPatternId));
            IUIAutomationTextRange? active = textEdit.GetActiveComposition();
            if (active is null) return CompositionState.Inactive;
            com.Own(active);
            return CompositionState.Active;
        }
        catch (COMException) { return CompositionState.Unknown; }
    }

    public bool IsFocusedField(FieldIdentity field, nint nativeFieldHandle) =>
        FocusedAs(field, nativeFieldHandle, false);

    public bool IsField(FieldIdentity field, nint nativeFieldHandle) =>
        FocusedAs(field, nativeFieldHandle, true);

    /// <summary>
    /// Whether the focused element is the field: by runtime id, or, where the element has none,
    /// by the carried handle of a field already captured under that identity. withHandle also
    /// asks the element's own window to be the handle.
    /// </summary>
    private unsafe bool FocusedAs(FieldIdentity field, nint nativeFieldHandle, bool withHandle)
    {
        HWND foreground = PInvoke.GetForegroundWindow();
        if (foreground == HWND.Null) return false;
        using ComResources com = new();
        try
        {
            if (FindFocus(com, foreground) is not { } focus) return false;
            nint own = (nint)focus.Element.CurrentNativeWindowHandle.Value;
            if (withHandle && nativeFieldHandle != 0 && own != nativeFieldHandle) return false;
            string runtimeId = RuntimeId(focus.Element);
            if (runtimeId.Length > 0)
                return runtimeId == field.RuntimeId && focus.Element.CurrentProcessId == field.ProcessId;
            return nativeFieldHandle != 0 && own == nativeFieldHandle && capturedField?.Field == field;
        }
        catch (Exception error) when (AccessibilityReader.IsInvalidatedRead(error))
        {
            return false;
        }
    }

    public AccessibilitySourceRead CaptureWindow(Func<AppIdentity, bool> readsWindowContext)
    {
        HWND foreground = PInvoke.GetForegroundWindow();
        if (foreground == HWND.Null) return new AccessibilitySourceRead("NoForegroundWindow");
        using ComResources com = new();
        try
        {
            unsafe
            {
                PInvoke.GetWindowThreadProcessId(foreground, out uint processId);
                AppIdentity application = Application(com, foreground, processId);
                FocusedElement? focus = FindFocus(com, foreground);
                IUIAutomationElement? webDocument = focus?.WebDocument;
                if (focus is not null && AppAllowlist.IsBrowser(application.Id))
                {
                    var page = BrowserPage(com, focus.Element);
                    application = application with { BrowserHost = page.HostName, BrowserPath = page.AddressPath };
                    webDocument ??= page.Page;
                }
                if (!readsWindowContext(application)) return new AccessibilitySourceRead("UnsupportedApplication");
                uint windowDpi = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 14393)
                    ? PInvoke.GetDpiForWindow(foreground) : 96u;
                double pixelsPerPoint = windowDpi == 0 ? 1d : windowDpi / 96d;
                AccessibilityTree? tree = TreeFor(com, foreground, webDocument, null, application.WindowTitle, pixelsPerPoint);
                if (tree is null) return new AccessibilitySourceRead("WindowReadUnavailable");
                ScreenRect window = WindowBounds(com, foreground);
                // The window stands in for the field; its caret is a line at its top left.
                return new AccessibilitySourceRead("Captured", new AccessibilityCapture(
                    new FieldIdentity((int)processId, "", (long)foreground.Value),
                    application,
                    new AccessibilityFieldSignals("Window", WindowClassName: WindowClass(foreground)),
                    new ProviderCapture("", "", "", "", window, new ScreenRect(window.X, window.Y, 0, window.Height),
                        "Window", PixelsPerPoint: pixelsPerPoint),
                    0,
                    CompositionState.Inactive,
                    tree));
            }
        }
        catch (Exception error) when (AccessibilityReader.IsInvalidatedRead(error))
        {
            return new AccessibilitySourceRead("ObservationChanged");
        }
    }

    public ITextSelection? TextSelection(FieldIdentity field) =>
        Hold(field) ? new FieldSelection(this, field) : null;

    public IParagraphSelection? ParagraphSelection(FieldIdentity field) =>
        Hold(field) ? new FieldParagraphSelection(this, field) : null;

    public IParagraphFormatting? ParagraphFormatting(FieldIdentity field) =>
        Hold(field) ? new FieldParagraphFormatting(this, field) : null;

    /// <summary>
    /// Holds the captured field's element for an adapter, so a later capture of another field
    /// does not release it under the adapter.
    /// </summary>
    private bool Hold(FieldIdentity field)
    {
        if (heldField?.Field == field) return true;
        if (capturedField is not { } captured || captured.Field != field) return false;
        Replace(ref heldField, new HeldField(field, Retained(captured.Element)));
        return true;
    }

    private IUIAutomationElement? Element(FieldIdentity field) =>
        heldField?.Field == field ? heldField.Element : capturedField?.Field == field ? capturedField.Element : null;

    /// <summary>
    /// The field's whole text, or null when it cannot be read.
    /// </summary>
    private string? FieldText(FieldIdentity field)
    {
        if (Element(field) is not { } element) return null;
        using ComResources com = new();
        try
        {
            return FieldTextOf(com, element) is { Document: { } document } ? ReadText(document) : null;
        }
        catch (Exception error) when (AccessibilityReader.IsInvalidatedRead(error)) { return null; }
    }

    /// <summary>
    /// The text of the field's first selection; "" when nothing is selected, null when it cannot
    /// be read.
    /// </summary>
    private string? SelectedText(FieldIdentity field)
    {
        if (Element(field) is not { } element) return null;
        using ComResources com = new();
        try
        {
            if (FieldTextOf(com, element) is not { Pattern: { } pattern }) return null;
            IUIAutomationTextRangeArray selections = com.Own(pattern.GetSelection());
            return selections.Length == 0 ? "" : ReadText(com.Own(selections.GetElement(0)));
        }
        catch (Exception error) when (AccessibilityReader.IsInvalidatedRead(error)) { return null; }
    }

    /// <summary>
    /// Selects start..start+length of the field, counted in fieldText; false when the field no
    /// longer holds exactly that text or the span cannot be reached.
    /// </summary>
    private bool SelectText(FieldIdentity field, string fieldText, int start, int length)
    {
        if (start < 0 || length < 0 || start + length > fieldText.Length || Element(field) is not { } element) return false;
        using ComResources com = new();
        try
        {
            if (FieldTextOf(com, element) is not { Document: { } document } || ReadText(document) != fieldText) return false;
            if (Span(com, document, start, length) is not { } span) return false;
            span.Select();
            return true;
        }
        catch (Exception error) when (AccessibilityReader.IsInvalidatedRead(error)) { return false; }
    }

    /// <summary>
    /// Selects a span of the paragraph with paragraphText, located by its first occurrence in
    /// the field.
    /// </summary>
    private bool SelectInParagraph(FieldIdentity field, string paragraphText, int start, int length)
    {
        if (FieldText(field) is not { } text) return false;
        int paragraph = text.IndexOf(paragraphText, StringComparison.Ordinal);
        return paragraph >= 0 && start >= 0 && start + length <= paragraphText.Length
            && SelectText(field, text, paragraph + start, length);
    }

    /// <summary>
    /// Whether none of the formatting attributes is mixed over the span of the paragraph.
    /// </summary>
    private bool IsUniformInParagraph(FieldIdentity field, string paragraphText, int start, int length)
    {
        if (Element(field) is not { } element || FieldText(field) is not { } text) return false;
        int paragraph = text.IndexOf(paragraphText, StringComparison.Ordinal);
        if (paragraph < 0 || start < 0 || start + length > paragraphText.Length) return false;
        using ComResources com = new();
        try
        {
            if (FieldTextOf(com, element) is not { Document: { } document }
                || Span(com, document, paragraph + start, length) is not { } span)
                return false;
            object mixed = automation.ReservedMixedAttributeValue;
            foreach (UIA_TEXTATTRIBUTE_ID attribute in FormattingAttributes)
                if (ReferenceEquals(span.GetAttributeValue(attribute), mixed)) return false;
            return true;
        }
        catch (Exception error) when (AccessibilityReader.IsInvalidatedRead(error)) { return false; }
    }

    /// <summary>
    /// The range over start..start+length of the document's text, its ends checked against the
    /// text before them, since a provider's character unit need not be one UTF-16 unit.
    /// </summary>
    private static IUIAutomationTextRange? Span(ComResources com, IUIAutomationTextRange document, int start, int length)
    {
        IUIAutomationTextRange span = com.Own(document.Clone());
        span.MoveEndpointByRange(TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, span,
            TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start);
        return MoveTo(com, document, span, TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, start + length)
            && MoveTo(com, document, span, TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, start)
            ? span
            : null;
    }

    private static bool MoveTo(ComResources com, IUIAutomationTextRange document, IUIAutomationTextRange span,
        TextPatternRangeEndpoint endpoint, int offset)
    {
        for (int attempt = 0; attempt < 4; attempt++)
        {
            IUIAutomationTextRange before = com.Own(document.Clone());
            before.MoveEndpointByRange(TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, span, endpoint);
            int delta = offset - ReadText(before).Length;
            if (delta == 0) return true;
            if (span.MoveEndpointByUnit(endpoint, TextUnit.TextUnit_Character, delta) == 0) return false;
        }
        return false;
    }

    private unsafe AccessibilitySourceRead? CaptureCanvasTarget(
        ComResources com, IUIAutomationElement element, UIA_CONTROLTYPE_ID controlType,
        string className, HWND window, uint processId, AppIdentity application,
        Func<AppIdentity, AccessibilityFieldSignals, bool> shouldRead, FocusedElement? focus)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(8, 1, 0, 0)) return null;
        // Native coordinates alone cannot distinguish two editor sessions at
        // one rect; a click or keyboard change cancels the armed read.
        long beforePointer = NativeCanvasInputEpoch.Current;
        long beforeFocus = NativeCanvasInputEpoch.Focus;
        long beforeViewport = NativeCanvasInputEpoch.Viewport;
        var classNames = AppContextRegistry.CanvasTextTargetClasses;
        string controlTypeName = controlType switch
        {
            UIA_CONTROLTYPE_ID.UIA_EditControlTypeId => "Edit",
            UIA_CONTROLTYPE_ID.UIA_DocumentControlTypeId => "Document",
            UIA_CONTROLTYPE_ID.UIA_GroupControlTypeId => "Group",
            _ => ""
        };
        string groupIdentifier = controlTypeName == "Group"
            ? ComResources.TakeString(element.CurrentAutomationId) : "";
        bool knownProxyGroup = CanvasDefaultProxyGroup.HasIdentity(
            controlTypeName, groupIdentifier);
        if (!CanvasTextTarget.IsCandidate(controlTypeName, className, classNames)
            && !knownProxyGroup) return null;
        var classes = ClassNamesUpward(com, element, 3);
        string? target = CanvasTextTarget.TargetClass(classes, classNames);
        if (target is null) return null;
        var page = BrowserPage(com, element);
        AppIdentity locatedApplication = application with
        {
            BrowserHost = page.HostName,
            BrowserPath = page.AddressPath
        };
        CanvasEditor? editor = AppContextRegistry.CanvasEditorFor(locatedApplication);
        if (editor is null || editor.TextTargetClass != target) return null;
        bool proxyDocument = false;
        if (knownProxyGroup)
        {
            // A known proxy group is only read while it holds keyboard focus, and must then pass
            // the full proxy check below or the read is abandoned.
            if (!element.CurrentHasKeyboardFocus) return null;
            // The first child is taken only for whether it exists; it is owned so its COM
            // reference is released with the rest.
            var firstChild = com.Own(automation.RawViewWalker).GetFirstChildElement(element);
            if (firstChild is not null) com.Own(firstChild);
            bool textAvailable = element.GetCurrentPropertyValue(
                    UIA_PROPERTY_ID.UIA_IsTextPatternAvailablePropertyId) is true
                || element.GetCurrentPropertyValue(
                    UIA_PROPERTY_ID.UIA_IsTextPattern2AvailablePropertyId) is true
                || element.GetCurrentPropertyValue(
                    UIA_PROPERTY_ID.UIA_IsTextEditPatternAvailablePropertyId) is true;
            proxyDocument = CanvasDefaultProxyGroup.IsKnown(
                controlTypeName, groupIdentifier,
                firstChild is null,
                textAvailable,
                element.GetCurrentPropertyValue(
                    UIA_PROPERTY_ID.UIA_IsValuePatternAvailablePropertyId) is true,
                CanvasTextTarget.IsTarget(classes, editor.TextTargetClass),
                string.Equals(locatedApplication.BrowserHost, "docs.google.com",
                    StringComparison.OrdinalIgnoreCase)
                && GoogleDocsContextProvider.IsDocumentPage(locatedApplication.BrowserPath));
            if (!proxyDocument) return null;
        }
        var signals = new AccessibilityFieldSignals(
            controlTypeName,
            className,
            null, null,
            ComResources.TakeString(element.CurrentName),
            ComResources.TakeString(element.CurrentLocalizedControlType),
            false, false, false,
            WindowClass(window),
            ComResources.TakeString(element.CurrentFrameworkId),
            AccessibilityRoles.StatedMultiline(MultilineAria(element)),
            null, true, false, null, false, false);
        // Identification is raised before the shouldRead gate, so listeners learn of the
        // application even when reading it is declined.
        Identified?.Invoke(locatedApplication, signals.WindowClassName ?? "");
        if (!shouldRead(locatedApplication, signals))
            return new AccessibilitySourceRead("UnsupportedApplication", null);
        int[] runtimeId = ComResources.TakeArray<int>(element.GetRuntimeId());
        // Without a runtime id the field cannot be identified across reads, so no capture is
        // returned.
        if (runtimeId.Length == 0)
            return new AccessibilitySourceRead("FieldIdentityUnavailable", null);

        // GetDpiForWindow exists only from Windows 10 build 14393; earlier systems assume 96 DPI.
        uint windowDpi = OperatingSystem.IsWindowsVersionAtLeast(
            10, 0, 14393, 0) ? PInvoke.GetDpiForWindow(window) : 96;
        // A zero DPI from GetDpiForWindow falls back to scale 1.0 instead of dividing into a zero
        // scale.
        double windowScale = windowDpi == 0 ? 1.0 : windowDpi / 96.0;
        var textElement = page.TextElement;
        ScreenRect? rawCaret = textElement is null ? null
            : CanvasCaret(com, textElement, editor.CaretDomIdentifier);
        // Caret heights are checked in 96-DPI units, so at 144 DPI (scale 1.5) a 30-pixel caret is
        // tested as 20; a caret of implausible height is treated as absent.
        if (rawCaret is ScreenRect rawCaretBounds
            && !CanvasTextTarget.IsCaretHeight(rawCaretBounds.Height / windowScale))
            rawCaret = null;
        ScreenRect window_ = textElement?.CurrentBoundingRectangle is { } tr
            ? ToScreenRect(tr) : WindowBounds(com, window);
        // A text element narrower than 100 pixels or with an invalid rect is not trusted as the
        // viewport, so the window bounds are used.
        if (!window_.IsValid || window_.Width < 100)
            window_ = WindowBounds(com, window);
        string? pageIdentity = null;
        ScreenRect? rawRange = editor.PageClass is { } pageClass
            && textElement is not null
            ? CanvasPage(com, textElement, pageClass, out pageIdentity)
            : null;
        // A page identity is kept only when the caret lies wholly inside the first page found; a
        // caret outside it, or a missing caret or page, drops the identity so the page under the
        // caret is searched for instead.
        if (rawRange is not ScreenRect pageRange || rawCaret is not ScreenRect pageCaret
            || pageCaret.Y < pageRange.Y || pageCaret.Bottom > pageRange.Bottom
            || pageCaret.X < pageRange.X || pageCaret.Right > pageRange.Right)
            pageIdentity = null;
        ScreenRect? pageBounds = rawRange;
        if (pageIdentity is null && rawCaret is ScreenRect localCaret
            && editor.PageClass is { } localPageClass
            && textElement is not null)
            pageBounds = CanvasPageAtCaret(com, textElement, localPageClass,
                localCaret, out pageIdentity);
        ScreenRect? rawVisible = CanvasTextTarget.VisibleColumn(rawRange,
            ToScreenRect(element.CurrentBoundingRectangle), window_);
        (ScreenRect caretBounds, ScreenRect snapshotWindow) =
            CanvasTextTarget.Geometry(rawCaret, rawVisible);
        bool proxy = proxyDocument;
        // Document text is read only when a caret was found and the element is not already a known
        // proxy; the out flag may then mark it as a proxy after all.
        TextWindowCapture? textWindow = !proxy && rawCaret is not null
            ? ReadCanvasDocumentText(com, element, locatedApplication, signals, out proxy) : null;
        signals = signals with { CanvasAccessibilityRequired = proxy };
        // The text is read twice and must match both times, and focus must still be on the
        // captured field; any difference between the two reads means the document changed
        // mid-capture, so the whole read is reported as ObservationChanged rather than returning a
        // mix of old and new state.
        if (textWindow is not null && (focus is not null && !StillFocused(com, focus)
            || ReadCanvasDocumentText(com, element, locatedApplication, signals, out _)
                != textWindow))
            return new AccessibilitySourceRead("ObservationChanged", null);
        if (textWindow is not null) signals = signals with { ReadableCanvasDocument = true };
        var composition = CompositionState.Unknown;
        if (element.GetCurrentPropertyValue(
                UIA_PROPERTY_ID.UIA_IsTextEditPatternAvailablePropertyId) is true)
        {
            try
            {
                var textEdit = (IUIAutomationTextEditPattern)com.Own(element
                    .GetCurrentPattern(UIA_PATTERN_ID.UIA_TextEditPatternId));
                var activeComposition = textEdit.GetActiveComposition();
                composition = activeComposition is null
                    ? CompositionState.Inactive
                    : CompositionState.Active;
                // An active composition range is owned only so its COM reference is released; its
                // contents are not read.
                if (activeComposition is not null) com.Own(activeComposition);
            }
            catch (COMException) { }
        }
        var identity = new FieldIdentity((int)processId,
            string.Join(".", runtimeId), (long)window.Value);
        NativeCanvasReadOrigin? origin = null;
        // The cached value of the text element is used as a native read origin only when no
        // pointer, focus or viewport input arrived since the epochs were sampled at entry;
        // otherwise the rect could belong to a different editor session at the same coordinates.
        string? rect = textElement is not null && beforePointer
                == NativeCanvasInputEpoch.Current
            && beforeFocus == NativeCanvasInputEpoch.Focus
            && beforeViewport == NativeCanvasInputEpoch.Viewport
            && rawCaret is not null
            ? textElement.GetCachedPropertyValue(
                UIA_PROPERTY_ID.UIA_ValueValuePropertyId) as string : null;
        // The origin is built only when the cached value parses as an absolute URI and the text
        // element has a non-empty runtime id, so every origin carries both a page address and a
        // concrete source element.
        if (rect is not null && Uri.TryCreate(rect, UriKind.Absolute, out _)
            && ComResources.TakeArray<int>(textElement!.GetRuntimeId()) is { Length: > 0 } source)
            origin = new(
                new NativeCanvasSourceIdentity(
                    (int)processId,
                    (long)window.Value,
                    identity.RuntimeId,
                    rect,
                    string.Join(".", source)),
                rawCaret!.Value,
                rawVisible ?? window_,
                beforePointer,
                beforeFocus,
                beforeViewport);
        string caretSource = rawCaret is null ? "CanvasCaretAbsent"
            : textWindow is not null ? "CanvasBraille" : "CanvasCaret";
        // The selection popover is looked for only on a Google Docs document page when no caret
        // was found, since then a selection rather than a caret may be showing.
        RECT winRect = default;
        NativeSelectionPopoverGeometry? popover =
            rawCaret is null
                && textElement is not null
                && string.Equals(locatedApplication.BrowserHost, "docs.google.com",
                    StringComparison.OrdinalIgnoreCase)
                && GoogleDocsContextProvider.IsDocumentPage(locatedApplication.BrowserPath)
                && PInvoke.GetWindowRect(window, out winRect)
            ? CanvasSelectionPopoverOf(com, textElement, editor.PageClass,
                (int)processId, new(winRect.left, winRect.top,
                    winRect.right - winRect.left, winRect.bottom - winRect.top))
            : null;
        // Focus is checked again after the slower popover and composition reads, so a focus change
        // during them is not captured as this field.
        if (focus is not null && !StillFocused(com, focus)) return new AccessibilitySourceRead("ObservationChanged", null);
        string strategyKey = $"{identity.ProcessId}|{identity.RuntimeId}|canvas|{caretSource}";
        // The strategy line is logged only when the strategy key changes and no native canvas
        // mutation is in progress, keeping the log to one line per change.
        if (focus is not null && strategyKey != lastExtractionStrategyKey
            && !NativeCanvasMutationScope.IsActive)
        {
            lastExtractionStrategyKey = strategyKey;
            DevelopmentDiagnostics.DevNoticeLineFor("ax", () =>
                "strategy=CanvasTextTarget caret=" + caretSource + " role=" + signals.ControlType);
        }
        return new AccessibilitySourceRead("Captured", new AccessibilityCapture(
            identity,
            locatedApplication,
            signals,
            new ProviderCapture(textWindow?.Text ?? "", textWindow?.SelectionPrefix ?? "",
                textWindow?.SelectedText ?? "", textWindow?.CaretPrefix ?? "", caretBounds, snapshotWindow,
                caretSource,
                0,
                null, null, windowScale, null, null, null, null)
            {
                CanvasPageBounds = pageIdentity is null ? null : pageBounds,
                CanvasPageIdentity = pageIdentity,
                CanvasViewportBounds = rawVisible ?? window_,
                SelectionPopover = popover,
                NativeCanvasOrigin = origin,
                CanonicalCollapsedCanvasProxy = textWindow is null && !proxyDocument
                    && rawCaret is not null && CanvasProxyCollapsed(com, element),
            },
            0,
            composition,
            null));
    }

    /// <summary>
    /// Reports a proxy whose value is empty or two zero-width spaces and whose single selection is
    /// collapsed; any COM failure counts as not collapsed.
    /// </summary>
    static bool CanvasProxyCollapsed(ComResources com, IUIAutomationElement element)
    {
        try
        {
            string? value = element.GetCurrentPropertyValue(
                UIA_PROPERTY_ID.UIA_ValueValuePropertyId) as string;
            if (value is not ("" or "\u200B\u200B")) return false;
            var pattern = (IUIAutomationTextPattern)com.Own(element
                .GetCurrentPattern(UIA_PATTERN_ID.UIA_TextPatternId));
            var selections = com.Own(pattern.GetSelection());
            if (selections.Length != 1) return false;
            var selection = com.Own(selections.GetElement(0));
            return selection.CompareEndpoints(
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, selection,
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_End) == 0;
        }
        catch (COMException) { return false; }
    }

    private TextWindowCapture? ReadCanvasDocumentText(ComResources com,
        IUIAutomationElement element, AppIdentity application,
        AccessibilityFieldSignals signals, out bool knownProxy)
    {
        knownProxy = false;
        if (!GoogleDocsContextProvider.IsDocumentPage(application.BrowserPath)) return null;
        try
        {
            var source = FieldTextOf(com, element);
            if (source is null || source.Nested) return null;
            string text = ReadText(source.Document);
            // When the document text equals the field title but differs from the value, the text
            // is the proxy's label rather than document content, so the field is marked as a proxy
            // and no text is returned.
            if (text == signals.Title && element.GetCurrentPropertyValue(
                    UIA_PROPERTY_ID.UIA_ValueValuePropertyId) as string != text)
            {
                knownProxy = true;
                return null;
            }
            knownProxy = CanvasDocumentText.IsDefaultProxy(text, null);
            var selections = com.Own(source.Pattern.GetSelection());
            // Only a single selection can be mapped to one prefix and caret; zero or several
            // selections give no text.
            if (selections.Length != 1) return null;
            var selection = com.Own(selections.GetElement(0));
            string selectionPrefix = Prefix(com, source.Document, selection);
            string selectedText = ReadText(selection);
            var caret = CaretRange(com, source.Pattern2, selection, out _);
            if (caret is null) return null;
            string caretPrefix = Prefix(com, source.Document, caret);
            bool boundsByText = BoundsWindowByText(false, false, signals.FrameworkId ?? "");
            // When bounds are not taken from the text, the selection and caret must both lie
            // within the document range for the text to count as readable.
            return CanvasDocumentText.IsReadableRanges(signals.CanvasTextTarget,
                    application.BrowserPath, text, selectionPrefix, selectedText, caretPrefix,
                    boundsByText,
                    boundsByText || Encloses(source.Document, selection)
                        && Encloses(source.Document, caret))
                ? new TextWindowCapture(text, selectionPrefix, selectedText, caretPrefix, null)
                : null;
        }
        catch (COMException) { return null; }
    }

    /// <summary>
    /// Collects the element's class name followed by those of up to reach ancestors in the raw
    /// view, so the list holds at most reach + 1 entries; a COM failure returns whatever was
    /// gathered so far.
    /// </summary>
    private System.Collections.Generic.List<string> ClassNamesUpward(
        ComResources com, IUIAutomationElement element, int reach)
    {
        var result = new System.Collections.Generic.List<string>(reach + 1);
        try
        {
            var request = com.Own(automation.CreateCacheRequest());
            request.AddProperty(UIA_PROPERTY_ID.UIA_ClassNamePropertyId);
            request.TreeFilter = com.Own(automation.RawViewCondition);
            var walker = com.Own(automation.RawViewWalker);
            var cached = com.Own(element.BuildUpdatedCache(request));
            result.Add(ComResources.TakeString(cached.CachedClassName));
            for (int level = 0; level < reach; level++)
            {
                var parent = walker.GetParentElementBuildCache(cached, request);
                if (parent is null) break;
                cached = com.Own(parent);
                result.Add(ComResources.TakeString(cached.CachedClassName));
            }
        }
        catch (COMException) { }
        return result;
    }

    /// <summary>
    /// Returns the first descendant of the given page class with its runtime id as identity; an
    /// invalid rect returns null even when the identity has already been set.
    /// </summary>
    private unsafe ScreenRect? CanvasPage(ComResources com, IUIAutomationElement document,
        string pageClass, out string? identity)
    {
        identity = null;
        try
        {
            var request = com.Own(automation.CreateCacheRequest());
            request.AddProperty(UIA_PROPERTY_ID.UIA_BoundingRectanglePropertyId);
            request.TreeFilter = com.Own(automation.RawViewCondition);
            var condition = com.Own(automation.CreatePropertyCondition(
                UIA_PROPERTY_ID.UIA_ClassNamePropertyId, pageClass));
            var page = document.FindFirstBuildCache(
                TreeScope.TreeScope_Descendants, condition, request);
            if (page is null) return null;
            var cached = com.Own(page);
            var rect = ToScreenRect(cached.CachedBoundingRectangle);
            int[] source = ComResources.TakeArray<int>(page.GetRuntimeId());
            if (source.Length > 0) identity = string.Join(".", source);
            return rect.IsValid ? rect : null;
        }
        catch (COMException) { return null; }
    }

    private unsafe ScreenRect? CanvasPageAtCaret(ComResources com,
        IUIAutomationElement document, string pageClass, ScreenRect caret,
        out string? identity)
    {
        identity = null;
        try
        {
            var request = com.Own(automation.CreateCacheRequest());
            request.AddProperty(UIA_PROPERTY_ID.UIA_BoundingRectanglePropertyId);
            request.TreeFilter = com.Own(automation.RawViewCondition);
            var condition = com.Own(automation.CreatePropertyCondition(
                UIA_PROPERTY_ID.UIA_ClassNamePropertyId, pageClass));
            var pages = com.Own(document.FindAllBuildCache(
                TreeScope.TreeScope_Descendants, condition, request));
            // At most 32 pages are examined, and the first one wholly containing the caret with a
            // non-empty runtime id wins.
            for (int index = 0; index < Math.Min(pages.Length, 32); index++)
            {
                var page = com.Own(pages.GetElement(index));
                var rect = ToScreenRect(page.CachedBoundingRectangle);
                if (rect.IsValid && caret.X >= rect.X && caret.Right <= rect.Right
                    && caret.Y >= rect.Y && caret.Bottom <= rect.Bottom)
                {
                    int[] source = ComResources.TakeArray<int>(page.GetRuntimeId());
                    if (source.Length > 0)
                    {
                        identity = string.Join(".", source);
                        return rect;
                    }
                }
            }
        }
        catch (COMException) { }
        return null;
    }

    private unsafe NativeSelectionPopoverGeometry? CanvasSelectionPopoverOf(
        ComResources com, IUIAutomationElement document, string? pageClass,
        int processId, ScreenRect windowBounds)
    {
        try
        {
            var request = com.Own(automation.CreateCacheRequest());
            request.TreeFilter = com.Own(automation.RawViewCondition);
            request.AddProperty(UIA_PROPERTY_ID.UIA_ClassNamePropertyId);
            request.AddProperty(UIA_PROPERTY_ID.UIA_BoundingRectanglePropertyId);
            request.AddProperty(UIA_PROPERTY_ID.UIA_IsOffscreenPropertyId);
            request.AddProperty(UIA_PROPERTY_ID.UIA_ProcessIdPropertyId);
            var condition = com.Own(automation.CreatePropertyCondition(
                UIA_PROPERTY_ID.UIA_ClassNamePropertyId, "kix-appview-editor"));
            var editors = com.Own(document.FindAllBuildCache(
                TreeScope.TreeScope_Descendants, condition, request));
            // Exactly one editor element is required; none or several make the popover location
            // ambiguous.
            if (editors.Length != 1) return null;
            var editor = com.Own(editors.GetElement(0));
            string editorIdentifier = RuntimeId(editor);
            if (editor.CachedProcessId != processId || editor.CachedIsOffscreen
                || editorIdentifier.Length == 0) return null;
            var isList = com.Own(automation.CreatePropertyCondition(
                UIA_PROPERTY_ID.UIA_ControlTypePropertyId,
                (int)UIA_CONTROLTYPE_ID.UIA_ListControlTypeId));
            var lists = com.Own(document.FindAllBuildCache(
                TreeScope.TreeScope_Descendants, isList, request));
            // More than 32 lists is treated as too many to match reliably, and no popover is
            // reported.
            if (lists.Length > 32) return null;
            var walker = com.Own(automation.RawViewWalker);
            NativeSelectionPopoverGeometry? found = null;
            for (int listIndex = 0; listIndex < lists.Length; listIndex++)
            {
                var list = com.Own(lists.GetElement(listIndex));
                if (list.CachedProcessId != processId || list.CachedIsOffscreen)
                    continue;
                var parent = walker.GetParentElementBuildCache(list, request);
                if (parent is null) continue;
                com.Own(parent);
                if (!CanvasSelectionPopover.IsSameEditor(lists.Length,
                        editorIdentifier, RuntimeId(parent))) continue;
                var listBounds = ToScreenRect(list.CachedBoundingRectangle);
                var ancestorBounds = ToScreenRect(parent.CachedBoundingRectangle);
                if (!CanvasSelectionPopover.HasStructure(true,
                        ComResources.TakeString(list.CachedClassName) ?? "",
                        ComResources.TakeString(parent.CachedClassName) ?? "",
                        1, true, listBounds, ancestorBounds)
                    || parent.CachedProcessId != processId
                    || parent.CachedIsOffscreen) continue;
                int[] source = ComResources.TakeArray<int>(list.GetRuntimeId());
                // A second matching list makes the result ambiguous, so null is returned rather
                // than picking one.
                if (source.Length == 0 || found is not null) return null;
                ScreenRect pageBounds = ancestorBounds;
                if (pageClass is not null
                    && CanvasPageAtCaret(com, document, pageClass, listBounds,
                        out _) is ScreenRect exactPage)
                {
                    // The page bounds are the intersection of the exact page under the list and
                    // the list's parent bounds.
                    double left = Math.Max(exactPage.X, ancestorBounds.X);
                    double top = Math.Max(exactPage.Y, ancestorBounds.Y);
                    pageBounds = new(left, top,
                        Math.Min(exactPage.Right, ancestorBounds.Right) - left,
                        Math.Min(exactPage.Bottom, ancestorBounds.Bottom) - top);
                }
                found = new(listBounds, string.Join(".", source),
                    ancestorBounds, pageBounds, windowBounds);
            }
            return found;
        }
        catch (COMException) { return null; }
    }
}
