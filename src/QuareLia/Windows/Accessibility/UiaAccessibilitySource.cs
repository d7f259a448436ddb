using System.Runtime.InteropServices;
using QuareLia.Windows.Context;
using QuareLia.Windows.Monitoring;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Accessibility;

namespace QuareLia.Windows.Accessibility;

internal sealed partial class UiaAccessibilitySource : IAccessibilitySource, IDisposable
{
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
        NativeSelectionPopoverGeometry? popover =
            rawCaret is null
                && textElement is not null
                && string.Equals(locatedApplication.BrowserHost, "docs.google.com",
                    StringComparison.OrdinalIgnoreCase)
                && GoogleDocsContextProvider.IsDocumentPage(locatedApplication.BrowserPath)
                && PInvoke.GetWindowRect(window, out RECT winRect)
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
