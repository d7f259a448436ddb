/*
 * Captures a window's or web document's UI Automation subtree in one cached request and turns it
 * into AccessibilityNode records plus an AccessibilityElement tree, then passes that tree through
 * AccessibilityRoles.Unignored. TreeFor reuses the last capture for up to a second, as long as the
 * window, the document's runtime id, the title and the focused field are unchanged and focus has
 * not left. Capture recurses through cached children. Each child receives its parent's runtime id,
 * control type, inherited automation id, clip rect and editable-root flag. Narrower probes sit
 * alongside: an element's rect found by automation id, window bounds, list-item names, a web
 * field's ancestors, a document's trailing text read in growing steps, and paragraph list labels.
 * COM objects obtained here are handed to com.Own, and several probes turn a COMException into
 * null, an empty result or a default rect.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using QuareLia.Windows.Context;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;
using Windows.Win32.UI.Accessibility;
using WPoint = System.Windows.Point;
using WRect = System.Windows.Rect;
using WSize = System.Windows.Size;
using WMatrix = System.Windows.Media.Matrix;
using SDPixelFormat = System.Drawing.Imaging.PixelFormat;
using SDColor = System.Drawing.Color;
using SDRectangle = System.Drawing.Rectangle;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;
using Windows.Win32.Graphics.Dwm;
using Windows.Win32.Graphics.Gdi;

namespace QuareLia.Windows.Accessibility;

internal sealed partial class UiaAccessibilitySource : IAccessibilitySource, IDisposable
{
    /// The screen rect of the element below the page that carries the given automation id, or
    /// null when there is none, its rect is not valid, or UIA fails.
    private ScreenRect? CanvasCaret(ComResources com, IUIAutomationElement page, string domIdentifier)
    {
        try
        {
            // The cache request holds only the bounding rectangle, so the found element's rect is
            // read from its cache without a second cross-process call.
            IUIAutomationCacheRequest download = com.Own(
                automation.CreateCacheRequest());
            download.AddProperty(UIA_PROPERTY_ID.UIA_BoundingRectanglePropertyId);
            // The raw view filter lets the search reach elements that the control and content
            // views would leave out.
            download.TreeFilter = com.Own(automation.RawViewCondition);
            IUIAutomationCondition condition = com.Own(automation.CreatePropertyCondition(
                UIA_PROPERTY_ID.UIA_AutomationIdPropertyId, domIdentifier));
            // The scope is descendants, so the page itself is never matched; only the first
            // element carrying the automation id is used.
            IUIAutomationElement? overlay = page.FindFirstBuildCache(TreeScope.TreeScope_Descendants,
                condition, download);
            if (overlay is null) return null;
            ScreenRect rect = ToScreenRect(com.Own(overlay).CachedBoundingRectangle);
            // A rect that is not valid is reported the same way as a missing element: as null.
            return rect.IsValid ? rect : null;
        }
        catch (COMException)
        {
            // A UIA failure anywhere above, including while building the request or condition,
            // gives null instead of an exception.
            return null;
        }
    }

    /// The window's screen bounds, or an invalid rect when unavailable.
    private ScreenRect WindowBounds(ComResources com, HWND window)
    {
        try
        {
            // Reads the current bounding rectangle live from the element for the window handle,
            // not from a cache.
            return ToScreenRect(com.Own(automation.ElementFromHandle(window)).CurrentBoundingRectangle);
        }
        catch (COMException)
        {
            return default;
        }
    }

    /// The budget to read around the edit point in THIS app: the larger of the default context
    /// length and the app profile's.
    private static int ContextBudget(AppIdentity application) =>
        Math.Max(AppBehaviorProfile.Default.Llm.MaximumContextLength,
            AppContextRegistry.Profile(application).Llm.MaximumContextLength);

    /// The document's trailing text. Asks for ever larger tails until one reaches the document's
    /// start, moves less than asked, or holds more than the kept characters. Calls back with the
    /// range the text was taken from, so a caller that needs its placement does not repeat the ask.
    private static string ReadDocumentTail(ComResources com, IUIAutomationTextRange document,
        int keptCharacters, Action<IUIAutomationTextRange, string>? scanned = null)
    {
        // Stays empty when DocumentTailUnits yields no sizes, and in that case the callback is not
        // invoked.
        string text = "";
        IUIAutomationTextRange? taken = null;
        foreach (int size in DocumentTailUnits)
        {
            // Each attempt starts from a fresh clone of the whole document, so moves from an
            // earlier, smaller attempt do not pile up.
            IUIAutomationTextRange tail = com.Own(document.Clone());
            // This collapses the clone onto the document's end; the next call then pulls its start
            // back by size characters and reports a negative count of at most size.
            tail.MoveEndpointByRange(TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
                tail, TextPatternRangeEndpoint.TextPatternRangeEndpoint_End);
            int moved = tail.MoveEndpointByUnit(TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
                TextUnit.TextUnit_Character, -size);
            // A start at or before the document's start means this tail already covers the whole
            // document.
            bool reachedTheStart = tail.CompareEndpoints(
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, document,
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start) <= 0;
            if (reachedTheStart)
            {
                // Snaps the start exactly onto the document's start, so the tail matches the
                // document range at that end.
                tail.MoveEndpointByRange(TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start,
                    document, TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start);
            }
            // A length of -1 asks for the range's whole text with no cap.
            text = ComResources.TakeString(tail.GetText(-1));
            taken = tail;
            // Example: asking for 4096 characters but moving only 1000 (-1000 > -4096) means the
            // start could go no further, so the loop stops. It also stops once the whole document
            // or more than keptCharacters of cleaned text is in hand; otherwise the next, larger
            // size is tried.
            if (reachedTheStart || moved > -size ||
                SwiftText.Count(WindowText.Cleanup(text)) > keptCharacters)
            {
                break;
            }
        }
        // The callback receives the last range tried, which is exactly the range the returned text
        // came from.
        if (taken is not null) scanned?.Invoke(taken, text);
        return text;
    }

    /// Where the list labels of the text's paragraphs sit, and whether the range starts at the
    /// front of a paragraph. Only paragraphs that look labelled (or open with one of the named
    /// labels) and the caret's paragraph are visited; each visited paragraph's first character
    /// unit is read off the app to measure its label.
    private static WordListLabels WordListLabels(ComResources com, IUIAutomationTextRange range,
        string text, int? caretOffset, IReadOnlyCollection<string>? namedLabels = null)
    {
        // The clone, collapsed onto the range's start and widened to its paragraph, is the
        // paragraph the walk moves forward from.
        IUIAutomationTextRange moving = com.Own(range.Clone());
        moving.MoveEndpointByRange(TextPatternRangeEndpoint.TextPatternRangeEndpoint_End,
            moving, TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start);
        moving.ExpandToEnclosingUnit(TextUnit.TextUnit_Paragraph);
        // Equality means the text begins at a paragraph front; otherwise the range opens partway
        // into that first paragraph.
        bool documentStartsHere = moving.CompareEndpoints(
            TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, range,
            TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start) == 0;
        IReadOnlyList<int> starts = WordDocumentText.ParagraphStarts(text, documentStartsHere);
        // The paragraph holding the caret, not the caret exactly: a caret pressed mid-paragraph
        // must still see the marker at the paragraph's front.
        int caretParagraph = caretOffset is int caret
            ? starts.LastOrDefault(start => start <= caret, -1)
            : -1;

        var labels = new List<TextRange>();
        // position is the entry of starts that the moving range sits on. At -1 the range starts
        // inside a partial paragraph, so reaching starts[0] takes one paragraph move forward.
        int position = documentStartsHere ? 0 : -1;
        for (int rank = 0; rank < starts.Count; rank++)
        {
            int target = starts[rank];
            // Skipped paragraphs cost no UIA calls, but the caret's paragraph is never skipped.
            // When namedLabels is given, a paragraph qualifies by opening with one of those names
            // instead of by the general labelled look.
            if (target != caretParagraph &&
                (namedLabels is null
                    ? !WordDocumentText.LooksLabelled(text, target)
                    : !OneNoteStickyNote.OpensWithListLabel(text, target, namedLabels)))
            {
                continue;
            }
            // The move covers the gap from the last visited paragraph; for example, going from
            // rank 1 to rank 4 is a move of 3.
            if (moving.Move(TextUnit.TextUnit_Paragraph, rank - position) != rank - position)
            {
                break; // edited mid-read: stop rather than label the wrong paragraph
            }
            position = rank;
            // A copy collapsed to the paragraph's start and widened to one character unit gives
            // the app's own first unit, read with at most 32 characters, to measure the label
            // against the text.
            IUIAutomationTextRange paragraph = com.Own(moving.Clone());
            paragraph.MoveEndpointByRange(TextPatternRangeEndpoint.TextPatternRangeEndpoint_End,
                paragraph, TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start);
            paragraph.ExpandToEnclosingUnit(TextUnit.TextUnit_Character);
            int length = WordDocumentText.LabelLength(text, target,
                ComResources.TakeString(paragraph.GetText(32)));
            // A measured length of zero means the paragraph carries no label and adds nothing.
            if (length > 0)
            {
                labels.Add(new TextRange(target, length));
            }
        }
        return new WordListLabels(labels, documentStartsHere);
    }

    /// The distinct, non-empty names of the list items inside an editing surface. Empty when
    /// UIA refuses the request.
    private IReadOnlyCollection<string> ListItemNames(ComResources com, IUIAutomationElement editor)
    {
        try
        {
            // Only names are cached, so reading each match's name below needs no further round
            // trip.
            IUIAutomationCacheRequest download = com.Own(automation.CreateCacheRequest());
            download.AddProperty(UIA_PROPERTY_ID.UIA_NamePropertyId);
            download.TreeFilter = com.Own(automation.RawViewCondition);
            // Matches list-item elements at any depth below the editor, over the raw view.
            IUIAutomationCondition condition = com.Own(automation.CreatePropertyCondition(
                UIA_PROPERTY_ID.UIA_ControlTypePropertyId,
                (int)UIA_CONTROLTYPE_ID.UIA_ListItemControlTypeId));
            IUIAutomationElementArray found = com.Own(editor.FindAllBuildCache(
                TreeScope.TreeScope_Descendants, condition, download));
            // The ordinal set drops exact duplicates; names that differ only in case are both
            // kept.
            var names = new HashSet<string>(StringComparer.Ordinal);
            for (int position = 0; position < found.Length; position++)
            {
                string? name = ComResources.TakeString(com.Own(found.GetElement(position)).CachedName);
                if (name is { Length: > 0 }) names.Add(name);
            }
            return names;
        }
        catch (COMException)
        {
            // Any COMException, including one raised partway through the loop, discards names
            // collected so far and returns an empty collection.
            return Array.Empty<string>();
        }
    }

    /// Logs a switch of the focused application, once per change: monitor started on first
    /// observation, a "focus changed" line afterwards. Also forgets the last strategy probe.
    private void LogFocusedApplication(string? applicationName)
    {
        // Repeating the same name, null after null included, logs nothing and leaves the strategy
        // key untouched.
        if (lastFocusedApplicationName == applicationName) return;
        // The start wording is chosen whenever the stored name is null, which is also the case
        // after a switch to a null application name.
        DevelopmentDiagnostics.NoticeLineFor("monitor", lastFocusedApplicationName is null
            ? "monitor started — focused app: " + applicationName
            : "focus changed: " + lastFocusedApplicationName + " → " + applicationName);
        lastFocusedApplicationName = applicationName;
        lastExtractionStrategyKey = null;
    }

    /// <summary>
    /// Gives the tree for a window or its web document, with the focused field picked out by
    /// runtime id. The cached capture is reused when handle, document runtime id (empty for none),
    /// title and field id all match, focus has not left, and the capture is under one second old;
    /// otherwise it captures again.
    /// </summary>
    private unsafe AccessibilityTree? TreeFor(ComResources com, HWND window,
        IUIAutomationElement? webDocument, string? fieldRuntimeId, string? windowTitle,
        double pixelsPerPoint)
    {
        long handle = (long)window.Value;
        string documentScope = webDocument is null ? "" : RuntimeId(webDocument);
        if (cachedTree == null || cachedTreeWindow != handle || cachedTreeScope != documentScope ||
            cachedTreeTitle != windowTitle || cachedTreeField != fieldRuntimeId ||
            focusLeftSinceTree ||
            Stopwatch.GetElapsedTime(cachedTreeAt) >= TimeSpan.FromSeconds(1))
        {
            CapturedTree? captured = CaptureTree(com, window, webDocument, pixelsPerPoint);
            // A failed capture returns null and leaves the old cache, its keys and the focus-left
            // flag as they were.
            if (captured is null) return null;
            focusLeftSinceTree = false;
            cachedTree = captured;
            cachedTreeAt = Stopwatch.GetTimestamp();
            cachedTreeWindow = handle;
            cachedTreeScope = documentScope;
            cachedTreeTitle = windowTitle;
            cachedTreeField = fieldRuntimeId;
        }
        // Each call builds a new AccessibilityTree over the cached nodes and root; Focused is null
        // when the field id is not in the cached ById map.
        return new(cachedTree.Nodes) { Root = cachedTree.Root,
            Focused = cachedTree.ById.GetValueOrDefault(fieldRuntimeId!) };
    }

    /// Looks up the field's ancestors: whether a search landmark sits above it before a document
    /// or window is reached, and whether one of its nearest three ancestors roots web content.
    private (bool SurfaceControl, bool RootWebContent) WebsiteFieldStructure(ComResources com,
        IUIAutomationElement element)
    {
        // The raw view walker reaches the same ancestors that the raw-view captures see.
        IUIAutomationTreeWalker walker = com.Own(automation.RawViewWalker);
        bool surfaceControl = false;
        IUIAutomationElement? current = element;
        // Climbs at most 16 ancestors looking for the ARIA role search; a document or window
        // ancestor, or a missing parent, ends the climb first.
        for (int step = 0; step < 16; step++)
        {
            IUIAutomationElement? parent = walker.GetParentElement(current);
            if (parent is null) break;
            current = com.Own(parent);
            // A null ARIA role reads as empty and so never matches search.
            string role = ComResources.TakeString(current.CurrentAriaRole) ?? "";
            if (role == "search")
            {
                surfaceControl = true;
                break;
            }
            var type = (UIA_CONTROLTYPE_ID)current.CurrentControlType;
            if (type is UIA_CONTROLTYPE_ID.UIA_DocumentControlTypeId or
                UIA_CONTROLTYPE_ID.UIA_WindowControlTypeId)
            {
                break;
            }
        }
        // visited is shared across every InspectRoot call in this walk, and rooted carries the
        // ancestor checked on the previous step (null at first) into the next call.
        int visited = 0;
        IUIAutomationElement? rooted = null;
        current = element;
        // The second walk restarts at the field and checks at most three ancestors. A document
        // stops it at once; a window stops it only from the second ancestor on, so a window as the
        // field's immediate parent is still inspected.
        for (int step = 0; step < 3; step++)
        {
            IUIAutomationElement? parent = walker.GetParentElement(current);
            if (parent is null) break;
            current = com.Own(parent);
            var type = (UIA_CONTROLTYPE_ID)current.CurrentControlType;
            if (type is UIA_CONTROLTYPE_ID.UIA_DocumentControlTypeId ||
                (step > 0 && type is UIA_CONTROLTYPE_ID.UIA_WindowControlTypeId))
            {
                break;
            }
            // A true result ends the probe at once, keeping the search-landmark answer from the
            // first walk.
            if (InspectRoot(com, walker, current, rooted, ref visited))
            {
                return (surfaceControl, true);
            }
            if (visited > 64) break; // the probe has looked at enough elements
            rooted = current;
        }
        return (surfaceControl, false);
    }

    /// Captures the given window (or web document) as one tree: every element's name, role,
    /// position and text facts. Null when the capture fails.
    private CapturedTree? CaptureTree(ComResources com, HWND window,
        IUIAutomationElement? webDocument, double pixelsPerPoint,
        IReadOnlyList<UIA_PROPERTY_ID>? extraProperties = null,
        Action<IUIAutomationElement, AccessibilityElement>? observe = null)
    {
        try
        {
            long startedAt = Stopwatch.GetTimestamp();
            // The whole subtree of the target window (or web document), fetched by ONE batched
            // cached UIA request over the raw view.
            IUIAutomationCacheRequest cacheRequest = com.Own(automation.CreateCacheRequest());
            foreach (UIA_PROPERTY_ID property in TreeProperties) cacheRequest.AddProperty(property);
            foreach (UIA_PROPERTY_ID property in extraProperties ?? Array.Empty<UIA_PROPERTY_ID>())
            {
                cacheRequest.AddProperty(property);
            }
            // Subtree scope caches the target element itself as well as all its descendants.
            cacheRequest.TreeScope = TreeScope.TreeScope_Subtree;
            cacheRequest.TreeFilter = com.Own(automation.RawViewCondition);
            // With no element mode, elements hold only cached data and no live link, so everything
            // Capture reads must be among the requested properties.
            cacheRequest.AutomationElementMode = AutomationElementMode.AutomationElementMode_None;
            // Without a web document the window handle is the root; with one, the document
            // element's cache is rebuilt instead.
            IUIAutomationElement target = com.Own(webDocument is null
                ? automation.ElementFromHandleBuildCache(window, cacheRequest)
                : webDocument.BuildUpdatedCache(cacheRequest));
            var nodes = new List<AccessibilityNode>();
            var byId = new Dictionary<string, AccessibilityElement>(StringComparer.Ordinal);
            // Capture starts at depth 0 with no parent id, parent type, inherited automation id or
            // clip.
            AccessibilityElement root = Capture(com, target, null, null, null, null, pixelsPerPoint,
                nodes, byId, 0, observe);
            DevelopmentDiagnostics.DevNoticeLineFor("uia.tree", () =>
                $"captured nodes={nodes.Count} " +
                $"ms={Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds:0}" +
                (webDocument is null ? "" : " of the web document"));
            var replaced =
                new Dictionary<AccessibilityElement, AccessibilityElement>(ReferenceEqualityComparer.Instance);
            // Unignored receives the reference-keyed map, and the code after it reads that map as
            // original element to replacement.
            AccessibilityElement unignoredRoot = AccessibilityRoles.Unignored(root, replaced);
            // When elements were replaced, the repaired lookup maps the ids of replaced elements
            // onto their replacements.
            Dictionary<string, AccessibilityElement> repairedById = replaced.Count == 0 ? byId
                : new Dictionary<string, AccessibilityElement>(
                    byId.Where(pair => replaced.ContainsKey(pair.Value))
                        .Select(pair => new KeyValuePair<string, AccessibilityElement>(
                            pair.Key, replaced[pair.Value])), StringComparer.Ordinal);
            // Both the unignored root and lookup and the raw root and full id map are kept.
            return new CapturedTree(nodes, unignoredRoot, repairedById, root, byId);
        }
        catch (Exception error)
        {
            // Any exception, not only a COM one, is logged by its type name alone and yields null.
            DevelopmentDiagnostics.Error("uia.tree", "capture_failed",
                "error=" + error.GetType().Name);
            return null;
        }
    }

    /// The element's own subtree, captured and unignored as for a window tree. Null when the
    /// capture fails.
    private (AccessibilityElement Root, IReadOnlyList<AccessibilityNode> Nodes)? CaptureSubtree(
        ComResources com, IUIAutomationElement element, double pixelsPerPoint)
    {
        try
        {
            // Uses the same base properties as a window capture, but with no extra properties and
            // no observer.
            IUIAutomationCacheRequest cacheRequest = com.Own(automation.CreateCacheRequest());
            foreach (UIA_PROPERTY_ID property in TreeProperties) cacheRequest.AddProperty(property);
            cacheRequest.TreeScope = TreeScope.TreeScope_Subtree;
            cacheRequest.TreeFilter = com.Own(automation.RawViewCondition);
            cacheRequest.AutomationElementMode = AutomationElementMode.AutomationElementMode_None;
            IUIAutomationElement target = com.Own(element.BuildUpdatedCache(cacheRequest));
            var nodes = new List<AccessibilityNode>();
            AccessibilityElement built = Capture(com, target, null, null, null, null, pixelsPerPoint,
                nodes, new Dictionary<string, AccessibilityElement>(StringComparer.Ordinal), 0, null);
            // Unlike CaptureTree, no replacement map is passed and the id map is dropped, so only
            // the root and nodes come back.
            return (AccessibilityRoles.Unignored(built, null), nodes);
        }
        catch (Exception error)
        {
            DevelopmentDiagnostics.Error("uia.tree", "field_subtree_failed",
                "error=" + error.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Builds one AccessibilityElement from a cached UIA element after first building its children,
    /// depth-first. nodes receives each parent before its children, while byId and observe see the
    /// children before their parent.
    /// </summary>
    private static AccessibilityElement Capture(ComResources com, IUIAutomationElement element,
        string? parentId, string? parentControlType, string? parentIdentifier,
        ScreenRect? clip, double pixelsPerPoint,
        List<AccessibilityNode> nodes, Dictionary<string, AccessibilityElement> byId,
        int depth, Action<IUIAutomationElement, AccessibilityElement>? observe,
        bool insideEditableRoot = false)
    {
        // Example: runtime id parts {42, 1234, 5} become "42.1234.5". An element without an id
        // gets an empty one, is left out of nodes and byId, and hands an empty parent id to its
        // children.
        string runtimeId = element.GetCachedPropertyValue(UIA_PROPERTY_ID.UIA_RuntimeIdPropertyId)
            is int[] runtimeIdParts && runtimeIdParts.Length > 0
            ? string.Join(".", runtimeIdParts)
            : "";
        string? controlType = ControlName(element.CachedControlType);
        string? name = ComResources.TakeString(element.CachedName);
        ScreenRect rect = ToScreenRect(element.CachedBoundingRectangle);
        bool isOffscreen = element.CachedIsOffscreen;
        string? identifier = ComResources.TakeString(element.CachedAutomationId);
        string? frameworkId = ComResources.TakeString(element.CachedFrameworkId);
        if (runtimeId.Length > 0)
        {
            nodes.Add(new AccessibilityNode(
                RuntimeId: runtimeId,
                ParentRuntimeId: parentId,
                ControlType: controlType,
                Name: name,
                AutomationId: identifier,
                ClassName: ComResources.TakeString(element.CachedClassName),
                Bounds: rect,
                IsOffscreen: isOffscreen,
                HasKeyboardFocus: element.CachedHasKeyboardFocus));
        }
        // Under Qt an element's own automation id is handed down to its descendants.
        string? descendantIdentifier = frameworkId == "Qt" && identifier.Length > 0
            ? identifier
            : parentIdentifier;
        // Children inherit this element's incoming clip unless the element itself is a visible,
        // valid, scrollable one.
        ScreenRect? childClip = clip;
        if (!isOffscreen && rect.IsValid && element.GetCachedPropertyValue(
                UIA_PROPERTY_ID.UIA_IsScrollPatternAvailablePropertyId) is true)
        {
            childClip = rect; // a visible scrollable element clips its children
        }
        bool isEditable = element.GetCachedPropertyValue(
            UIA_PROPERTY_ID.UIA_IsTextPatternAvailablePropertyId) is true;
        // Once an element counts as a Gecko editable root, everything below it is flagged
        // insideEditableRoot; the root itself keeps only the flag it inherited.
        bool childrenEditable = insideEditableRoot ||
            AccessibilityRoles.IsGeckoEditableRoot(controlType, frameworkId, isEditable);
        var childNodes = new List<AccessibilityElement>();
        // At MaximumTreeDepth no children are read, so deeper elements are absent from nodes and
        // byId and this element is built childless.
        if (depth < MaximumTreeDepth)
        {
            IUIAutomationElementArray children = element.GetCachedChildren();
            if (children is not null)
            {
                com.Own(children);
                for (int position = 0; position < children.Length; position++)
                {
                    childNodes.Add(Capture(com,
                        com.Own(children.GetElement(position)),
                        runtimeId,
                        controlType,
                        descendantIdentifier,
                        childClip,
                        pixelsPerPoint,
                        nodes,
                        byId,
                        depth + 1,
                        observe,
                        childrenEditable));
                }
            }
        }
        // An empty value string is treated the same as no value.
        string? value = element.GetCachedPropertyValue(
            UIA_PROPERTY_ID.UIA_ValueValuePropertyId) is string valueText && valueText.Length > 0
            ? valueText
            : null;
        // The facts get this element's incoming clip and its parent's inherited automation id, not
        // the values passed to its children; a level of zero or less becomes null.
        var node = AccessibilityRoles.Element(
            new UiaElementFacts(
                controlType,
                name,
                value,
                element.GetCachedPropertyValue(UIA_PROPERTY_ID.UIA_AriaRolePropertyId) as string,
                element.GetCachedPropertyValue(UIA_PROPERTY_ID.UIA_AriaPropertiesPropertyId) as string,
                element.GetCachedPropertyValue(UIA_PROPERTY_ID.UIA_IsDialogPropertyId) is true,
                frameworkId,
                parentControlType,
                rect,
                isOffscreen,
                clip,
                identifier,
                parentIdentifier,
                isEditable,
                element.GetCachedPropertyValue(
                    UIA_PROPERTY_ID.UIA_IsExpandCollapsePatternAvailablePropertyId) is true,
                element.GetCachedPropertyValue(
                    UIA_PROPERTY_ID.UIA_IsTogglePatternAvailablePropertyId) is true,
                insideEditableRoot,
                element.GetCachedPropertyValue(UIA_PROPERTY_ID.UIA_IsPasswordPropertyId) is true,
                element.GetCachedPropertyValue(UIA_PROPERTY_ID.UIA_LevelPropertyId)
                    is int level && level > 0
                    ? level
                    : null,
                element.GetCachedPropertyValue(UIA_PROPERTY_ID.UIA_HelpTextPropertyId) as string),
            pixelsPerPoint,
            runtimeId,
            childNodes);
        // A later element with the same runtime id overwrites the earlier entry in byId.
        if (runtimeId.Length > 0) byId[runtimeId] = node;
        // observe sees the cached UIA element together with the built node, after all of its
        // children were observed.
        observe?.Invoke(element, node);
        return node;
    }

    /// The foreground tree with its focused element, root, pixel scale and window title; null
    /// when none could be captured.
    internal (AccessibilityElement Focused, AccessibilityElement Root, double PixelsPerPoint,
        string Title)? CaptureForegroundTree(
            IReadOnlyList<UIA_PROPERTY_ID>? extraProperties,
            Action<IUIAutomationElement, AccessibilityElement>? observe) =>
        CaptureForegroundTree(extraProperties, observe, out _, out _);
}
