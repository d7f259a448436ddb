using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using QuareLia.Windows.Controller;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Ole;
using Windows.Win32.UI.Accessibility;
using Windows.Win32.UI.WindowsAndMessaging;

namespace QuareLia.Windows.Accessibility;

internal sealed partial class UiaAccessibilitySource : IAccessibilitySource, IDisposable
{
    /// <summary>Captures the foreground window through UIA; null when there is no attached field.</summary>
    /// <param name="observe">Called for every stored and allocated content element, under the bound.</param>
    internal (AccessibilityElement Root, AccessibilityElement Focus, double PixelsPerPoint, string? DocumentText)?
        CaptureForegroundTree(
            IReadOnlyList<UIA_PROPERTY_ID> extraProperties, Action<IUIAutomationElement, AccessibilityElement> observe,
            out int? caret, out WordListLabels? labels)
    {
        caret = null;
        labels = null;
        // Capture returns null below Windows 8.1 and when there is no foreground window, leaving
        // caret and labels null.
        if (!OperatingSystem.IsWindowsVersionAtLeast(8, 1)) return null;
        HWND foreground = PInvoke.GetForegroundWindow();
        if (foreground == HWND.Null) return null;
        using ComResources com = new();
        // The attached element alone: the attached editor raised the notification.  No window walk
        // below it — a page's control tree can be an arbitrary tree, which is how a walk became
        // unbounded.
        FocusedElement? focus = FindFocus(com, foreground);
        string focusIdentity = focus == null ? "" : RuntimeId(focus.Element);
        // GetDpiForWindow exists only from build 14393; earlier builds assume the 96 DPI baseline.
        uint windowDpi =
            OperatingSystem.IsWindowsVersionAtLeast(10, 0, 14393) ? PInvoke.GetDpiForWindow(foreground) : 96u;
        // A DPI of 0 means the call failed, so the ratio falls back to 1. For example, 144 DPI
        // gives 1.5 pixels per point.
        double pixelsPerPoint = windowDpi == 0 ? 1d : windowDpi / 96d;
        IUIAutomationElement? webDocument = focus?.WebDocument;
        PInvoke.GetWindowThreadProcessId(foreground, out uint windowProcess);
        using System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById((int)windowProcess);
        // Browsers whose focus carried no web document get one by searching the page above the
        // focused element.
        if (focus != null && AppAllowlist.IsBrowser(process.ProcessName.ToLowerInvariant()) && webDocument == null)
            webDocument = BrowserPage(com, focus.Element).Page;
        CapturedTree? captured = CaptureTree(com, foreground, webDocument, pixelsPerPoint, extraProperties, observe);
        if (captured == null) return null;
        string? documentText = focus == null ? null : DocumentText(com, focus.Element);
        // Word's list-label cache serves only the text it was last harvested for.  The editor that
        // raised the notification must own both the cached and fresh text.  Chrome keeps its accurate
        // pixel geometry but must not send those rows through Word's line-start boundary cache.
        if (documentText != null && focus != null)
        {
            try
            {
                (IUIAutomationTextPattern pattern, _, IUIAutomationTextRange selection, _) =
                    FieldTextOf(com, focus.Element) ?? throw new COMException();
                IUIAutomationTextRangeArray selectedRanges = com.Own(pattern.GetSelection());
                // The caret is the character count from the start of the field range to the start
                // of the first selected range. It stays null when the provider reports no
                // selection.
                if (selectedRanges.Length > 0)
                    caret = Prefix(com, selection, com.Own(selectedRanges.GetElement(0))).Length;
                string className = ComResources.TakeString(focus.Element.CurrentClassName);
                bool notesEditor = OneNoteStickyNote.IsWindowClass(WindowClass(foreground))
                    && OneNoteStickyNote.IsEditorElement(ControlName(focus.Element.CurrentControlType), className);
                AccessibilityFieldSignals fieldSignals = new(ControlName(focus.Element.CurrentControlType) == "Document"
                    ? "Document" : "Edit", className, null, null, null, null, false, false, false, null, null,
                    null, null, false, false, null, false, false);
                if (WordDocumentText.Spells(fieldSignals) || OneNotePage.IsPageText(fieldSignals))
                    labels = WordListLabels(com, selection, documentText, caret, null);
                else if (notesEditor)
                    labels = WordListLabels(
                        com, selection, documentText, caret, ListItemNames(com, focus.Element));
            }
            catch (COMException) { }
        }
        // When there is no focus the key is "", which RuntimeId never assigns. The same is true
        // for a focus missing from the captured map; either way the lookup yields the default.
        return (captured.RawRoot, captured.RawById.GetValueOrDefault(focusIdentity)!, pixelsPerPoint, documentText);
    }

    /// <summary>
    /// The document text — the editable editor that holds the caret, capped at 24 000 characters;
    /// null when the editor exposes no readable text range.  Routed through the obligation ledger:
    /// `TakeString` releases the BSTR it copies from.
    /// </summary>
    private string? DocumentText(ComResources com, IUIAutomationElement element)
    {
        try
        {
            FieldTextSource? field = FieldTextOf(com, element);
            return field == null ? null : ReadText(field.Document);
        }
        catch (COMException) { return null; }
    }

    /// <summary>
    /// The whole edited field for caret measurement and capture.  A site accessibility service owns
    /// its document; Mozilla's editor commonly forwards one element fragment.  The descriptor therefore
    /// owns the paired provider, fragment source, and resulting field range, so callers cannot use the
    /// parent for selection and the child for geometry.  Object reads only: `IsTextPattern2Available`,
    /// then `TextPattern`, 40 steps to the actual nearest text provider — fragment, document, or nested
    /// field — and `RangeFromChild(focus)`.
    /// </summary>
    private FieldTextSource? FieldTextOf(ComResources com, IUIAutomationElement element)
    {
        bool text2Available = element.GetCurrentPropertyValue(UIA_PROPERTY_ID.UIA_IsTextPattern2AvailablePropertyId)
            is true;
        bool textAvailable = element.GetCurrentPropertyValue(UIA_PROPERTY_ID.UIA_IsTextPatternAvailablePropertyId)
            is true;
        if (text2Available || textAvailable)
        {
            // TextPattern2 is preferred when available. Casting it to TextPattern works because
            // TextPattern2 extends it.
            var provider = com.Own(element.GetCurrentPattern(text2Available
                ? UIA_PATTERN_ID.UIA_TextPattern2Id : UIA_PATTERN_ID.UIA_TextPatternId));
            var pattern = (IUIAutomationTextPattern)provider;
            return new FieldTextSource(
                pattern, provider as IUIAutomationTextPattern2,
                com.Own(pattern.DocumentRange), false);
        }
        IUIAutomationElement? root = GeckoEditableRoot(com, element);
        if (root == null) return null;
        bool rootText2Available = root.GetCurrentPropertyValue(
            UIA_PROPERTY_ID.UIA_IsTextPattern2AvailablePropertyId) is true;
        var pattern2 = com.Own(root.GetCurrentPattern(rootText2Available
            ? UIA_PATTERN_ID.UIA_TextPattern2Id : UIA_PATTERN_ID.UIA_TextPatternId));
        var owner = (IUIAutomationTextPattern)pattern2;
        // The trailing true marks a field carved out of an ancestor's provider by RangeFromChild,
        // rather than the element's own document range.
        return new FieldTextSource(
            owner, pattern2 as IUIAutomationTextPattern2,
            com.Own(owner.RangeFromChild(element)), true);
    }

    /// <summary>
    /// The Mozilla wrapper over a text-bearing editor.  It must agree with UIA's corresponding editor:
    /// GTK owns one Edit carrying both text and IA2 editable flags; Windows wraps an Accessibility 12
    /// Document child whose fragment source is the Edit.  Newer Mozilla builds generically expose bare
    /// Document providers.  This runs only when the focused editor presents no usable provider of its
    /// own, eliminating one creator generation's bare providers.
    /// </summary>
    private IUIAutomationElement? GeckoEditableRoot(ComResources com, IUIAutomationElement element)
    {
        if (element.CurrentControlType != UIA_CONTROLTYPE_ID.UIA_EditControlTypeId
            || ComResources.TakeString(element.CurrentFrameworkId) != "Gecko") return null;
        try
        {
            IUIAutomationCacheRequest request = com.Own(automation.CreateCacheRequest());
            request.AddProperty(UIA_PROPERTY_ID.UIA_ControlTypePropertyId);
            request.AddProperty(UIA_PROPERTY_ID.UIA_IsTextPatternAvailablePropertyId);
            // The raw view filter lets the walk see parents that control and content views would
            // skip.
            request.TreeFilter = com.Own(automation.RawViewCondition);
            IUIAutomationTreeWalker walker = com.Own(automation.RawViewWalker);
            IUIAutomationElement current = element;
            // The climb is bounded by GeckoEditableRootDepth, so an unusual tree costs at most
            // that many parent fetches.
            for (int step = 0; step < GeckoEditableRootDepth; step++)
            {
                IUIAutomationElement? parent = walker.GetParentElementBuildCache(current, request);
                if (parent == null) return null;
                current = com.Own(parent);
                // A top-level window is the browser's document boundary, not an enclosing editor.  Never
                // cache its whole enclosing subtree while walking past it.
                if (current.CachedControlType == UIA_CONTROLTYPE_ID.UIA_WindowControlTypeId) return null;
                // The nearest ancestor offering TextPattern is the owner. Its range for the
                // focused child becomes the field.
                if (current.GetCachedPropertyValue(UIA_PROPERTY_ID.UIA_IsTextPatternAvailablePropertyId)
                    is true) return current;
            }
        }
        catch (COMException) { }
        return null;
    }

    /// <summary>
    /// Whether <paramref name="range" /> lies wholly inside <paramref name="outer" />.  A failed
    /// comparison counts as outside, which falls through to the next source prefix and ultimately to
    /// geometry rather than offering letters overlapping a block caret.
    /// </summary>
    private static bool Encloses(
        IUIAutomationTextRange outer,
        IUIAutomationTextRange range) =>
        range.CompareEndpoints(
            TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, outer,
            TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start) >= 0
        && range.CompareEndpoints(
            TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, outer,
            TextPatternRangeEndpoint.TextPatternRangeEndpoint_End) <= 0;

    /// <summary>
    /// The UIA Runtime Id — the element's stable in-process identity; "" when the provider exposes none,
    /// which keeps that element out of the map.  Its BSTR copies route through the ledger.
    /// </summary>
    private static unsafe string RuntimeId(IUIAutomationElement element)
    {
        int[] id = ComResources.TakeArray<int>(element.GetRuntimeId());
        // Runtime id parts are joined with dots, so [42, 7] becomes "42.7". An empty array gives
        // "".
        return id.Length == 0 ? "" : string.Join(".", id);
    }

    /// <summary>The mark that makes a text box multiline; null when the element carries none.</summary>
    private static string? MultilineAria(IUIAutomationElement element) =>
        element.GetCurrentPropertyValue(UIA_PROPERTY_ID.UIA_AriaPropertiesPropertyId) as string;

    /// <summary>An element's pixel bounds converted to work-area points.</summary>
    private static ElementFrame InPoints(ScreenRect bounds, double pixelsPerPoint) => new(
        bounds.X / pixelsPerPoint, bounds.Y / pixelsPerPoint,
        bounds.Width / pixelsPerPoint, bounds.Height / pixelsPerPoint);

    /// <summary>
    /// "Button" for "UIA_ButtonControlTypeId" and, for an id outside the table, whatever it is called.
    /// </summary>
    internal static string ControlName(UIA_CONTROLTYPE_ID value)
    {
        string raw = value.ToString();
        // The prefix and suffix are stripped only when both are present. For example,
        // "UIA_ButtonControlTypeId" slices to "Button", while an unnamed enum value keeps its
        // numeric text.
        return raw.StartsWith("UIA_", StringComparison.Ordinal)
            && raw.EndsWith("ControlTypeId", StringComparison.Ordinal)
            ? raw["UIA_".Length..^"ControlTypeId".Length] : raw;
    }

    /// <summary>Whether the element lies inside the foreground window — the foreground window is a frame, so containment is ancestry.</summary>
    private bool BelongsToForegroundWindow(
        ComResources com,
        IUIAutomationElement element,
        HWND foreground,
        out HWND own)
    {
        // Only elements that acquired a native window report their own, which the window test below
        // needs; the rest take ancestry.
        own = element.CurrentNativeWindowHandle;
        // An element with its own window belongs when that window's root ancestor is the
        // foreground window.
        if (own != HWND.Null)
            return PInvoke.GetAncestor(own, GET_ANCESTOR_FLAGS.GA_ROOT) == foreground;
        IUIAutomationTreeWalker walker = com.Own(automation.RawViewWalker);
        IUIAutomationElement current = element;
        // The walk is capped at 64 parents. A deeper or cyclic tree counts as not belonging.
        for (int step = 0; step < 64; step++)
        {
            HWND window = current.CurrentNativeWindowHandle;
            if (window == foreground) return true;
            // The first ancestor with a window decides the answer; the walk goes no higher.
            if (window != HWND.Null) return PInvoke.GetAncestor(window, GET_ANCESTOR_FLAGS.GA_ROOT) == foreground;
            IUIAutomationElement? parent = walker.GetParentElement(current);
            if (parent == null) return false;
            current = com.Own(parent);
        }
        return false;
    }

    /// <summary>
    /// The content around the caret, as the producer bounds it: at most 24 000 characters read from
    /// the enclosing paragraph, offsets stated in that window.  Returns false, with the reason, when
    /// the
    /// caret lies outside the accessible prefix — a producer that refuses is a failed read, while one
    /// that
    /// holds back a portion of an accessible document establishes an absent suffix.
    /// </summary>
    private static bool TryCaptureTextWindow(
        ComResources com,
        IUIAutomationTextRange caret,
        IUIAutomationTextRange selection,
        IUIAutomationTextRange document,
        HWND nativeField,
        bool boundByText,
        bool holdsSelection,
        out TextWindowCapture? capture,
        out IUIAutomationTextRange? windowRange,
        out string failure)
    {
        capture = null;
        windowRange = null;
        bool hasNativeSelection = TryNativeSelection(nativeField, out int nativeStart, out int nativeEnd);
        // A native selection already wider than the 24 000-character window can never fit in one
        // capture, so it fails before any UIA reads. For example, a selection spanning 10..24 020
        // is 24 010 characters.
        if (hasNativeSelection && nativeEnd - nativeStart > 24000)
        {
            failure = "UnsupportedSelection";
            return false;
        }
        // The word-list labels belong to the paragraph holding the caret.  A caret immediately
        // before a long list paragraph IS that paragraph (its start belongs to no other) —
        // otherwise the parent-list fallback bundles a whole multi-item list into one read.
        IUIAutomationTextRange window = com.Own(caret.Clone());
        // The paragraph is expanded before the character padding is added, so the padding extends
        // outward from whole paragraph edges.
        window.ExpandToEnclosingUnit(TextUnit.TextUnit_Paragraph);
        window.MoveEndpointByUnit(
            TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, TextUnit.TextUnit_Character,
            -BeforeParagraphUnits);
        window.MoveEndpointByUnit(
            TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, TextUnit.TextUnit_Character,
            AfterParagraphUnits);
        // The paragraph window is widened to cover the whole selection, then clamped to the
        // document in the next two steps. Clamping last keeps a selection endpoint reported
        // outside the document from widening the read.
        if (selection.CompareEndpoints(
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, window,
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start) < 0)
            window.MoveEndpointByRange(
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, selection,
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start);
        if (selection.CompareEndpoints(
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, window,
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_End) > 0)
            window.MoveEndpointByRange(
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, selection,
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_End);
        if (window.CompareEndpoints(
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, document,
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start) < 0)
            window.MoveEndpointByRange(
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, document,
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start);
        if (window.CompareEndpoints(
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, document,
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_End) > 0)
            window.MoveEndpointByRange(
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, document,
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_End);
        // The text-stream bound runs after the document clamp, because it probes against the same
        // document endpoints.
        if (boundByText) BoundByText(com, window, document);
        if (holdsSelection)
        {
            // Selection and caret are clamped to the window before any prefix is read. This way
            // their prefixes are measured inside the same text and cannot exceed its length.
            selection = HeldTo(com, selection, window);
            caret = HeldTo(com, caret, window);
        }
        string text = ReadText(window);
        string selectionPrefix = Prefix(com, window, selection);
        string selectedText = ReadText(selection);
        string caretPrefix = Prefix(com, window, caret);
        // ReadText asks for 24 001 characters, so a length above 24 000 means the window held more
        // than the cap and is refused instead of truncated. Prefixes longer than the text mean the
        // ranges did not nest.
        if (text.Length > 24000 || selectionPrefix.Length > text.Length
            || selectedText.Length > text.Length || caretPrefix.Length > text.Length)
        {
            failure = "DocumentWindowTooLarge";
            return false;
        }
        int? nativeTextOffset = null;
        if (hasNativeSelection)
        {
            // Worked example: a native selection of 100..105, a selection prefix of 40 and
            // selected text of 5 give a text start of 60 and an end of 105, which must equal the
            // native end. A caret prefix of 45 gives 105, so the caret has to land on one of the
            // two native selection ends.
            long nativeTextStart = nativeStart - (long)selectionPrefix.Length, nativeTextEnd = nativeTextStart
                + selectionPrefix.Length + selectedText.Length, nativeCaret = nativeTextStart + caretPrefix.Length;
            // The browser selection unit is UTF-16; both value strings must reconstruct it in the same
            // coordinates or a valid same-length UIA string must not authorize either native edit type.
            if (nativeTextStart is < 0 or > int.MaxValue || nativeTextEnd != nativeEnd
                || (nativeCaret != nativeStart && nativeCaret != nativeEnd))
            {
                failure = "InconsistentNativeOffsets";
                return false;
            }
            nativeTextOffset = (int)nativeTextStart;
        }
        capture = new(text, selectionPrefix, selectedText, caretPrefix, nativeTextOffset);
        windowRange = window;
        failure = "Captured";
        return true;
    }

    private static IUIAutomationTextRange HeldTo(
        ComResources com,
        IUIAutomationTextRange range,
        IUIAutomationTextRange bounds)
    {
        IUIAutomationTextRange held = com.Own(range.Clone());
        if (held.CompareEndpoints(TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, bounds,
            TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start) < 0)
            held.MoveEndpointByRange(TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, bounds,
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start);
        // The order matters. The start is first raised to the bounds start, then capped at the
        // bounds end. The end is capped at the bounds end, then raised to the bounds start. The
        // result always lies within the bounds, and it collapses to an edge when the range lay
        // wholly outside them.
        if (held.CompareEndpoints(TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, bounds,
            TextPatternRangeEndpoint.TextPatternRangeEndpoint_End) > 0)
            held.MoveEndpointByRange(TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, bounds,
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_End);
        if (held.CompareEndpoints(TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, bounds,
            TextPatternRangeEndpoint.TextPatternRangeEndpoint_End) > 0)
            held.MoveEndpointByRange(TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, bounds,
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_End);
        if (held.CompareEndpoints(TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, bounds,
            TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start) < 0)
            held.MoveEndpointByRange(TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, bounds,
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start);
        return held;
    }

    /// <summary>
    /// Whether the producer gets its character bound from the text stream rather than advertising one:
    /// always for the bridge, when the provider asks for it, and for Chrome.
    /// </summary>
    internal static bool BoundsWindowByText(bool bridge, bool providerAsks, string frameworkId) =>
        bridge || providerAsks || frameworkId == "Chrome";

    /// <summary>
    /// Narrows <paramref name="window" /> to the rendered characters after UIA reports `document-end`.
    /// Some producers report only a standards prefix and continue returning characters past it, so the
    /// prefix cannot be used as the clamp.  A second one-character probe keeps a buggy advertised bound
    /// from looking like end-of-stream.
    /// </summary>
    private static void BoundByText(
        ComResources com, IUIAutomationTextRange window, IUIAutomationTextRange document)
    {
        int length = ReadText(window).Length;
        IUIAutomationTextRange after = com.Own(window.Clone());
        after.MoveEndpointByRange(TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, document,
            TextPatternRangeEndpoint.TextPatternRangeEndpoint_End);
        // `after` runs from the window start to the reported document end. If it yields fewer
        // characters than the window already read, the advertised end lies inside the window, so
        // the window end is pulled back to it. Asking for length + 1 lets a stream that runs past
        // the bound read as longer than the window rather than equal to it.
        if (ComResources.TakeString(after.GetText(length + 1)).Length < length)
            window.MoveEndpointByRange(TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, document,
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_End);
        length = ReadText(window).Length;
        IUIAutomationTextRange before = com.Own(window.Clone());
        before.MoveEndpointByRange(TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, document,
            TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start);
        // This is the same probe mirrored for the start. It re-reads the length first because the
        // end may have just moved.
        if (ComResources.TakeString(before.GetText(length + 1)).Length < length)
            window.MoveEndpointByRange(TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, document,
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start);
    }

    /// <summary>
    /// The rendered text, capped by ``GetText`` at 24 000 characters — an over-length result is refused
    /// by the caller instead of sliced mid-surrogate-pair and matched.
    /// </summary>
    private static string ReadText(IUIAutomationTextRange range) =>
        ComResources.TakeString(range.GetText(24000 + 1));

    /// <summary>
    /// Whether the caret is in content the writer can type into: the enclosing paragraph must state
    /// that it is not read-only.
    /// </summary>
    private static bool IsEditableParagraph(ComResources com, IUIAutomationTextRange caret)
    {
        IUIAutomationTextRange paragraph = com.Own(caret.Clone());
        paragraph.ExpandToEnclosingUnit(TextUnit.TextUnit_Paragraph);
        // Only an explicit false counts as editable. A missing, mixed or unsupported attribute
        // value reads as not editable.
        return paragraph.GetAttributeValue(UIA_TEXTATTRIBUTE_ID.UIA_IsReadOnlyAttributeId) is false;
    }

    /// <summary>
    /// Whether the paragraph text before the caret is mutable; true when the caret starts its paragraph
    /// and nothing precedes it.
    /// </summary>
    private static bool IsEditableBeforeCaret(ComResources com, IUIAutomationTextRange caret)
    {
        IUIAutomationTextRange paragraph = com.Own(caret.Clone());
        paragraph.ExpandToEnclosingUnit(TextUnit.TextUnit_Paragraph);
        paragraph.MoveEndpointByRange(
            TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, caret,
            TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start);
        // An empty prefix, where the caret starts its paragraph, counts as editable without asking
        // for the attribute.
        if (paragraph.CompareEndpoints(
            TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, paragraph,
            TextPatternRangeEndpoint.TextPatternRangeEndpoint_End) >= 0) return true;
        return paragraph.GetAttributeValue(UIA_TEXTATTRIBUTE_ID.UIA_IsReadOnlyAttributeId) is false;
    }

    /// <summary>
    /// The host's actual text size at the caret, in points; 0 when the producer stated none.  UIA's
    /// FontSize attribute carries points.
    /// </summary>
    private static double HostFontPointSize(IUIAutomationTextRange? caret)
    {
        if (caret == null) return 0d;
        try
        {
            // Non-double, non-finite, zero or negative sizes all become 0, meaning no size stated.
            return caret.GetAttributeValue(UIA_TEXTATTRIBUTE_ID.UIA_FontSizeAttributeId) is double size
                && double.IsFinite(size) && size > 0d ? size : 0d;
        }
        catch (COMException) { return 0d; }
    }

    private HostTextColors? TextColors(ComResources com, IUIAutomationTextRange caret,
        IUIAutomationTextRange window, TextWindowCapture textWindow, string? field, nint geckoWindow)
    {
        TextColorsRead read = new(field, textWindow.Text, textWindow.SelectionPrefix.Length,
            textWindow.SelectedText.Length, textWindow.CaretPrefix.Length, lastTextColors?.Colors);
        // `read` carries the previous colours, so equality compares only field, text and offsets.
        // An unchanged read returns the cached colours without touching the host.
        if (read == lastTextColors) return read.Colors;
        // The colourless memo applies only to the field that produced it. Moving to another field
        // retries the UIA sample.
        if (field != colorlessField) colorlessField = null;
        long startedAt = Stopwatch.GetTimestamp();
        HostTextColors? colors = null;
        string source = "uia";
        try
        {
            bool colored = colorlessField == null;
            if (colored)
                // Stay in this function's independent window; consecutive computed-style attributes are
                // valid UIA interface calls and avoid Word's value-change notifications while reading.
                colors = HostTextColorSample.Read(new UiaTextRange(this, com, caret),
                    new UiaTextRange(this, com, window), textWindow.Text, textWindow.SelectionPrefix.Length,
                    textWindow.SelectedText.Length, textWindow.CaretPrefix.Length, out colored);
            if (!colored)  // only after both samples complete; a later COM failure chooses no painter
            {
                colorlessField = field;
                // Only a Gecko window has the IA2 fallback. Elsewhere no colours are reported, and
                // this field stays marked colourless until the field changes.
                source = geckoWindow == 0 ? "none" : "ia2";
                colors = geckoWindow == 0 ? null : Ia2Accessible.ReadColors(geckoWindow, textWindow.CaretPrefix);
            }
        }
        catch (Exception ex) when (AccessibilityReader.IsInvalidatedRead(ex)) { return null; }
        // The cache is stored only after a completed read. An invalidated read returns null above
        // and leaves the previous entry in place.
        lastTextColors = read with { Colors = colors };
        string key = $"{field}|{source}|{colors?.ToString() ?? "none"}";
        // Diagnostics print only when field, source or colours change, so repeated identical reads
        // stay quiet.
        if (key != lastTextColorsKey)
        {
            lastTextColorsKey = key;
            DevelopmentDiagnostics.DevNoticeLineFor("theme", () =>
                $"text colors: {colors?.ToString() ?? "none"} via={source} " +
                $"ms={Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds:0.0}");
        }
        return colors;
    }

    /// <summary>
    /// The caret position itself.  TextPattern2's caret is used when it is active, collapsed and not
    /// strictly inside the selection; otherwise the selection's end, collapsed, is the caret.
    /// </summary>
    private static IUIAutomationTextRange CaretRange(
        ComResources com,
        IUIAutomationTextPattern2? pattern,
        IUIAutomationTextRange selection,
        out string source)
    {
        if (pattern != null)
            try
            {
                IUIAutomationTextRange? active = pattern.GetCaretRange(out BOOL isActive);
                if (active != null)
                {
                    IUIAutomationTextRange position = com.Own(active);
                    int compared = position.CompareEndpoints(
                        TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, position,
                        TextPatternRangeEndpoint.TextPatternRangeEndpoint_End);
                    // A comparison of 0 means start equals end, so the caret range is collapsed. A
                    // caret strictly inside the selection defers to the selection end.
                    if (CanUseTextPattern2Caret(isActive, compared) && !InsideSelection(position, selection))
                    {
                        source = "TextPattern2";
                        return position;
                    }
                }
            }
            catch (COMException) { }
        IUIAutomationTextRange collapsed = com.Own(selection.Clone());
        // Moving the start onto the end collapses the clone to the selection end. A collapsed
        // selection stays where it was.
        collapsed.MoveEndpointByRange(
            TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, collapsed,
            TextPatternRangeEndpoint.TextPatternRangeEndpoint_End);
        source = "TextPatternSelection";
        return collapsed;
    }

    /// <summary>
    /// Whether a TextPattern2 caret is safe: only an active caret whose range is collapsed.  When
    /// GetCaretRange has no active caret, its returned range is whatever the last caret position was,
    /// so it must not be carried downstream.
    /// </summary>
    internal static bool CanUseTextPattern2Caret(bool active, int endpointComparison) =>
        active && endpointComparison == 0;

    /// <summary>
    /// "Inside" is strict: a caret on either selection edge is not inside, so TextPattern2's caret
    /// is kept there.
    /// </summary>
    private static bool InsideSelection(
        IUIAutomationTextRange caret,
        IUIAutomationTextRange selection) =>
        caret.CompareEndpoints(
            TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
            selection,
            TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start) > 0
        && caret.CompareEndpoints(
            TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
            selection,
            TextPatternRangeEndpoint.TextPatternRangeEndpoint_End) < 0;
}
