/*
 * Turns facts gathered about a UI Automation element into an accessibility element that uses
 * AX-style role and subrole strings. Element is the entry point and expects the children to be
 * built already. Qt elements go through QtElement. Other elements take their role from Role and
 * may get a subrole from Subrole or InlineStyleGroup. Their bounds are clipped, scaled to points,
 * and set on role-specific properties. Elements flagged by IsIgnored stay in the tree until
 * Unignored rebuilds it and splices their children into the parent. IsWebContent is the
 * Chrome-or-Gecko test used throughout.
 */
namespace QuareLia.Windows.Accessibility;


internal static class AccessibilityRoles
{
    /// <summary>
    /// Only these two exact, case-sensitive framework ids count as web content.
    /// </summary>
    internal static bool IsWebContent(string frameworkId) =>
        frameworkId is "Chrome" or "Gecko";

    internal static string Role(UiaElementFacts facts)
    {
        // QtRole returns null for control types it does not cover, so those fall through to the
        // general table below.
        if (facts.IsQt && QtRole(facts) is { } role)
            return role;

        // Arms are tried in order, so every guarded arm must stay above the unguarded arm for the
        // same control type. For example, a Button whose aria properties contain "pressed="
        // becomes AXCheckBox before the haspopup arm or the plain Button arm is reached. Likewise,
        // a Chrome multiline Group must hit the AXTextArea arm before the generic Group arm maps
        // it to AXGroup.
        return facts.ControlType switch
        {
            "Text" => facts.AriaRole switch
            {
                "heading" => "AXHeading",
                // A block that carries a machine-readable timestamp stands in for a
                // Time subgroup: the timestamps are intrinsically subgroups.
                "time" or "paragraph" => "AXGroup",
                _ => "AXStaticText",
            },
            "Image" => "AXImage",
            "Button"
                when facts.HasAria("pressed=") || facts.IsGeckoToggleButton => "AXCheckBox",
            "Button" when facts.HasAria("haspopup=") && !facts.HasAria("haspopup=false") =>
                "AXPopUpButton",
            "Group" when IsEditableWebRoot(facts) => "AXTextArea",
            // Gecko emits the page frame as an unknown Pane with no class; identify
            // it by the address it carries.
            "Pane" when IsGeckoApplicationPage(
                facts.ControlType,
                facts.FrameworkId,
                facts.Value) => "AXWebArea",
            "Button" => facts.IsGecko && facts.IsExpandable ? "AXMenuButton" : "AXButton",
            "Hyperlink" => "AXLink",
            "Window" when facts.IsDialog || facts.AriaRole is "dialog" or "alertdialog" =>
                "AXGroup",
            "Window" => "AXWindow",
            "Group" or "Pane" or "Custom" or "Header" or "AppBar" or "StatusBar"
                or "ListItem" or "Calendar" or "SemanticZoom" => "AXGroup",
            "DataItem" => facts.AriaRole == "row" ? "AXRow" : "AXCell",
            "List" => "AXList",
            "Table" or "DataGrid" => "AXTable",
            "Tree" => "AXOutline",
            "TreeItem" => "AXRow",
            "Document" => IsWebContent(facts.FrameworkId) ? "AXWebArea" : "AXTextArea",
            "Edit" when facts.HasAria("multiline=true") || IsGeckoNestedEditable(facts) =>
                "AXTextArea",
            "Edit" => "AXTextField",
            "ScrollBar" => "AXScrollBar",
            "RadioButton" or "TabItem" => "AXRadioButton",
            "Tab" => "AXTabGroup",
            "ComboBox" or "SplitButton" => "AXPopUpButton",
            "Menu" => "AXMenu",
            "MenuBar" => "AXMenuBar",
            "MenuItem" => facts.ParentControlType == "MenuBar" ? "AXMenuBarItem" : "AXMenuItem",
            "ToolBar" => "AXToolbar",
            "CheckBox" => "AXCheckBox",
            "Slider" => "AXSlider",
            "ProgressBar" => "AXProgressIndicator",
            "Spinner" => "AXIncrementor",
            "Separator" => "AXSplitter",
            "Thumb" => "AXValueIndicator",
            _ => "AXUnknown",
        };
    }

    /// <summary>
    /// Takes raw strings so callers without a facts object can use it; true only when
    /// AccessibilityElement.WebHost returns non-null for the value.
    /// </summary>
    internal static bool IsGeckoApplicationPage(
        string controlType, string frameworkId, string value) =>
        controlType == "Pane" && frameworkId == "Gecko"
            && AccessibilityElement.WebHost(value) is not null;

    /// <summary>
    /// Role uses this to map a Chrome Group with multiline=true to AXTextArea ahead of the generic
    /// Group arm.
    /// </summary>
    internal static bool IsEditableWebRoot(UiaElementFacts facts) =>
        facts.ControlType == "Group" && facts.FrameworkId == "Chrome"
            && facts.HasAria("multiline=true");

    /// <summary>
    /// A Gecko Edit lacking a text pattern, or one inside an editable root, is mapped to AXTextArea
    /// instead of AXTextField.
    /// </summary>
    internal static bool IsGeckoNestedEditable(UiaElementFacts facts) =>
        facts.IsGecko && facts.ControlType == "Edit"
            && (!facts.HasTextPattern || facts.InsideEditableRoot);

    internal static bool IsGeckoEditableRoot(
        string controlType, string frameworkId, bool hasTextPattern) =>
        frameworkId == "Gecko" && controlType == "Group" && hasTextPattern;

    /// <summary>
    /// Yields a three-way answer: true, false, or null when neither marker is present or the string
    /// is null. The true test runs first, so a string containing both markers yields true.
    /// </summary>
    internal static bool? StatedMultiline(string? ariaProperties)
    {
        if (ariaProperties?.Contains("multiline=true", StringComparison.Ordinal) == true)
            return true;
        if (ariaProperties?.Contains("multiline=false", StringComparison.Ordinal) == true)
            return false;

        return null;
    }

    /// <summary>
    /// Only three Qt control types get their own role; a Qt Edit with a text pattern becomes
    /// AXTextArea, one without becomes AXTextField.
    /// </summary>
    private static string? QtRole(UiaElementFacts facts) =>
        facts.ControlType switch
        {
            "ListItem" => "AXStaticText",
            "DataItem" => "AXCell",
            "Edit" => facts.HasTextPattern ? "AXTextArea" : "AXTextField",
            _ => null,
        };

    internal static bool IsIgnored(UiaElementFacts facts)
    {
        // For Qt, container types and any offscreen element are dropped; for other frameworks only
        // Gecko line-break text is.
        if (facts.IsQt)
        {
            return facts.ControlType is "Group" or "Pane" or "ToolBar" or "Custom"
                || facts.IsOffscreen;
        }

        return IsGeckoLineBreak(facts);
    }

    /// <summary>
    /// The length check is needed because All is true on an empty name; "\r\n" matches, while "\n
    /// a" does not.
    /// </summary>
    private static bool IsGeckoLineBreak(UiaElementFacts facts) =>
        facts.IsGecko
            && facts.ControlType == "Text"
            && facts.Name.Length > 0
            && facts.Name.All(unit => unit is '\n' or '\r');

    /// <summary>
    /// A non-empty AutomationId wins; otherwise the parent's identifier is used, which may be null.
    /// </summary>
    private static string? QtIdentifier(UiaElementFacts facts) =>
        facts.AutomationId is { Length: > 0 } automationId
            ? automationId
            : facts.ParentIdentifier;
    /// <summary>
    /// The Qt path skips clipping, subroles and DOM identifiers and uses the raw bounds.
    /// </summary>
    private static AccessibilityElement QtElement(
        UiaElementFacts facts,
        double pixelsPerPoint,
        string runtimeId,
        IReadOnlyList<AccessibilityElement> children)
    {
        string role = Role(facts);
        // An empty name becomes null so no Title or Value is set from it.
        string? name = facts.Name.Length == 0 ? null : facts.Name;
        // A non-positive scale falls back to 1.0 rather than dividing by zero or flipping signs;
        // with 1.5 pixels per point, a 300-pixel width becomes 200.
        double scale = pixelsPerPoint > 0 ? pixelsPerPoint : 1.0;
        ScreenRect screen = facts.Bounds;
        // An all-zero rectangle means no known bounds and yields a null frame instead of a zero
        // frame at the origin.
        ElementFrame? frame = screen.X == 0 && screen.Y == 0
            && screen.Width == 0 && screen.Height == 0
            ? null
            : new ElementFrame(
                screen.X / scale, screen.Y / scale,
                screen.Width / scale, screen.Height / scale);
        string? identifier = QtIdentifier(facts);
        bool ignored = IsIgnored(facts);

        // Qt list items also map to AXStaticText but are excluded here, so they carry their name
        // as Title through the default arm instead of as Value.
        return role switch
        {
            "AXStaticText" when facts.ControlType != "ListItem" => new AccessibilityElement(children)
            {
                Role = role,
                Value = name,
                Identifier = identifier,
                Frame = frame,
                RuntimeId = runtimeId,
                Ignored = ignored,
            },
            "AXTextArea" or "AXTextField" => new AccessibilityElement(children)
            {
                Role = role,
                Title = name,
                Value = facts.Value,
                Identifier = identifier,
                Frame = frame,
                RuntimeId = runtimeId,
                Ignored = ignored,
            },
            _ => new AccessibilityElement(children)
            {
                Role = role,
                Title = name,
                Identifier = identifier,
                Frame = frame,
                RuntimeId = runtimeId,
                Ignored = ignored,
            },
        };
    }

    /// <summary>
    /// Returns the same root when nothing below it is ignored, avoiding a rebuild; the root itself
    /// is kept even if flagged, and only descendants are spliced out.
    /// </summary>
    internal static AccessibilityElement Unignored(
        AccessibilityElement root,
        IDictionary<AccessibilityElement, AccessibilityElement>? replaced = null) =>
        HasIgnoredDescendant(root) ? WithoutIgnored(root, replaced) : root;
    internal static string? Subrole(UiaElementFacts facts)
    {
        // Subroles apply only to Chrome or Gecko content, and a Pane gets one only when it is a
        // Gecko dialog.
        if (!IsWebContent(facts.FrameworkId)
            || (facts.ControlType == "Pane" && !IsGeckoDialog(facts)))
        {
            return null;
        }

        // Order matters for the two button arms: a Button with "pressed=" yields AXToggleButton
        // before the Gecko toggle test can yield AXToggle. Groups qualify only when named, and
        // lists only when the control type is List.
        return facts.AriaRole switch
        {
            "article" => "AXDocumentArticle",
            "time" => "AXTimeGroup",
            "region" => "AXLandmarkRegion",
            "main" => "AXLandmarkMain",
            "banner" => "AXLandmarkBanner",
            "navigation" => "AXLandmarkNavigation",
            "complementary" => "AXLandmarkComplementary",
            "contentinfo" => "AXLandmarkContentInfo",
            "list" when facts.ControlType == "List" => "AXContentList",
            "form" => "AXLandmarkForm",
            "log" => "AXApplicationLog",
            "status" => "AXApplicationStatus",
            "dialog" => "AXApplicationDialog",
            "switch" => "AXSwitch",
            "button" when facts.ControlType == "Button" && facts.HasAria("pressed=") =>
                "AXToggleButton",
            "button" when facts.IsGeckoToggleButton => "AXToggle",
            "group" when facts.Name.Length > 0 => "AXApplicationGroup",
            "searchbox" when facts.ControlType == "Edit" => "AXSearchField",
            "search" => "AXLandmarkSearch",
            _ => null,
        };
    }

    private static bool IsGeckoDialog(UiaElementFacts facts) =>
        facts.IsGecko && facts.ControlType == "Pane" && facts.AriaRole == "dialog";

    internal static AccessibilityElement Element(
        UiaElementFacts facts,
        double pixelsPerPoint,
        string runtimeId,
        IReadOnlyList<AccessibilityElement> children)
    {
        // Qt elements take their own path and return before any clipping or subrole work.
        if (facts.IsQt)
            return QtElement(facts, pixelsPerPoint, runtimeId, children);

        string role = Role(facts);
        string? name = facts.Name.Length == 0 ? null : facts.Name;
        // List, data and tree items have their name cleared below, so no Title, Value or
        // Description comes from it.
        bool listItem = facts.ControlType is "ListItem" or "DataItem" or "TreeItem";
        double scale = pixelsPerPoint > 0 ? pixelsPerPoint : 1.0;
        ScreenRect? clip = facts.Clip;
        // With a clip region, an offscreen element is pinned against it when it lies fully
        // outside, while a visible one keeps its bounds where the clip misses it; without a clip,
        // the bounds are used as given.
        ScreenRect clipped = clip is { } region
            ? facts.IsOffscreen
                ? ClippedOffscreen(facts.Bounds, region)
                : ClippedWhereVisible(facts.Bounds, region)
            : facts.Bounds;
        ScreenRect screen = clipped;
        ElementFrame? frame = screen.X == 0 && screen.Y == 0
            && screen.Width == 0 && screen.Height == 0
            ? null
            : new ElementFrame(
                screen.X / scale, screen.Y / scale,
                screen.Width / scale, screen.Height / scale);
        if (listItem)
        {
            name = null;
        }

        string? subrole = Subrole(facts);
        // A style group overrides both subrole and role: an unnamed Chrome Text with aria role
        // "strong" and children becomes AXGroup with AXStrongStyleGroup instead of AXStaticText.
        string? styleGroup = InlineStyleGroup(facts, name, children);
        if (styleGroup is not null)
        {
            subrole = styleGroup;
            role = "AXGroup";
        }

        // Computed after the role override, because DomIdentifier omits the identifier only for
        // AXWebArea.
        string? domIdentifier = DomIdentifier(facts, role);

        // A password element returns with no children, name or value, and its subrole is forced to
        // AXSecureTextField over any computed one.
        if (facts.IsPassword)
        {
            return new AccessibilityElement(Array.Empty<AccessibilityElement>())
            {
                Role = role,
                Subrole = "AXSecureTextField",
                DomIdentifier = domIdentifier,
                Frame = frame,
                RuntimeId = runtimeId,
            };
        }

        // Each role decides which of Title, Value or Description carries the name. The article arm
        // must stay above the generic AXGroup arm, and it sets the name as both Title and
        // Description. Heading level prefers facts.Level and otherwise parses the aria "level="
        // entry. Here Ignored can be true only for Gecko line-break text.
        return role switch
        {
            "AXHeading" => new AccessibilityElement(children)
            {
                Role = role,
                Title = name,
                DomIdentifier = domIdentifier,
                Frame = frame,
                RuntimeId = runtimeId,
                HeadingLevel = facts.Level ?? AriaLevel(facts.AriaProperties),
            },
            "AXStaticText" => new AccessibilityElement(children)
            {
                Role = role,
                Value = name,
                DomIdentifier = domIdentifier,
                Frame = frame,
                RuntimeId = runtimeId,
                Ignored = IsIgnored(facts),
            },
            "AXGroup" when subrole == "AXDocumentArticle" => new AccessibilityElement(children)
            {
                Role = role,
                Subrole = subrole,
                Title = name,
                Description = name,
                DomIdentifier = domIdentifier,
                Frame = frame,
                RuntimeId = runtimeId,
            },
            "AXGroup" or "AXImage" or "AXTable" or "AXCell" or "AXList"
                or "AXOutline" or "AXRow" =>
                new AccessibilityElement(children)
                {
                    Role = role,
                    Subrole = subrole,
                    Description = name,
                    DomIdentifier = domIdentifier,
                    Frame = frame,
                    RuntimeId = runtimeId,
                },
            "AXTextArea" or "AXTextField" => new AccessibilityElement(children)
            {
                Role = role,
                Subrole = subrole,
                Value = facts.Value,
                Description = name,
                Placeholder = facts.HelpText,
                DomIdentifier = domIdentifier,
                Frame = frame,
                RuntimeId = runtimeId,
            },
            "AXWebArea" => new AccessibilityElement(children)
            {
                Role = role,
                Url = facts.Value,
                Title = name,
                Frame = frame,
                RuntimeId = runtimeId,
            },
            "AXLink" => new AccessibilityElement(children)
            {
                Role = role,
                Url = facts.Value,
                Title = name,
                Description = LinkDescription(facts, name, children),
                DomIdentifier = domIdentifier,
                Frame = frame,
                RuntimeId = runtimeId,
            },
            // Chrome supplies a select's labelled value through the value attribute.
            "AXPopUpButton" => new AccessibilityElement(children)
            {
                Role = role,
                Value = facts.Value,
                Title = name,
                DomIdentifier = domIdentifier,
                Frame = frame,
                RuntimeId = runtimeId,
            },
            _ => new AccessibilityElement(children)
            {
                Role = role,
                Subrole = subrole,
                Title = name,
                DomIdentifier = domIdentifier,
                Frame = frame,
                RuntimeId = runtimeId,
            },
        };
    }

    /// <summary>
    /// All four conditions must hold: web content, a Text control, no name, and at least one child;
    /// any aria role other than strong or emphasis yields null.
    /// </summary>
    private static string? InlineStyleGroup(
        UiaElementFacts facts,
        string? name,
        IReadOnlyList<AccessibilityElement> children) =>
        IsWebContent(facts.FrameworkId)
            && facts.ControlType == "Text"
            && name is null
            && children.Count > 0
            ? facts.AriaRole switch
            {
                "strong" => "AXStrongStyleGroup",
                "emphasis" => "AXEmphasisStyleGroup",
                _ => null,
            }
            : null;

    /// <summary>
    /// The identifier is given only for web content outside the page root; an empty AutomationId
    /// yields null.
    /// </summary>
    private static string? DomIdentifier(UiaElementFacts facts, string role) =>
        IsWebContent(facts.FrameworkId) && role is not "AXWebArea"
            ? facts.AutomationId is { Length: > 0 } identifier ? identifier : null
            : null;

    // Gecko names a link with its own descendants' text, duplicating the static
    // text beneath it; the name travels as a description only when it differs
    // from that text.
    private static string? LinkDescription(
        UiaElementFacts facts,
        string? name,
        IReadOnlyList<AccessibilityElement> children)
    {
        // With no name there is nothing to describe.
        if (name is null)
        {
            return null;
        }

        // Outside Gecko the name is always kept as the description.
        if (!facts.IsGecko)
        {
            return name;
        }

        // Dropping whitespace lets spacing between text runs be ignored: a name "Read more"
        // against collected text "Read" plus "more" compares equal.
        static string WithoutWhitespace(string value) =>
            string.Concat(value.Where(unit => !char.IsWhiteSpace(unit)));

        var text = new System.Text.StringBuilder();
        // Walks every descendant depth first and appends each AXStaticText value in order; it
        // relies on Children being non-null.
        void Collect(AccessibilityElement element)
        {
            if (element.Role == "AXStaticText")
            {
                text.Append(element.Value);
            }

            foreach (AccessibilityElement child in element.Children!) Collect(child);
        }

        foreach (AccessibilityElement child in children)
        {
            Collect(child);
        }

        // An exact ordinal match means the name only repeats the link text, so the description is
        // dropped.
        return string.Equals(
                WithoutWhitespace(name),
                WithoutWhitespace(text.ToString()),
                StringComparison.Ordinal)
            ? null
            : name;
    }

    private static int? AriaLevel(string? properties)
    {
        // Entries are not trimmed, so one preceded by a space is not found; "level=2;posinset=1"
        // yields 2.
        string? entry = properties?
            .Split(';')
            .FirstOrDefault(p => p.StartsWith("level=", StringComparison.Ordinal));
        // The slice skips the six characters of "level="; a non-numeric remainder yields null.
        return entry is not null && int.TryParse(entry[6..], out int level) ? level : null;
    }

    // Where an element overlaps the clip region, it is clipped to it. Only an
    // element lying wholly beyond the region is pinned as a one-unit sliver
    // against its nearest edge.
    internal static ScreenRect ClippedOffscreen(ScreenRect bounds, ScreenRect clip)
    {
        // All-zero bounds or an invalid clip leave the bounds unchanged.
        if (bounds is { X: 0, Y: 0, Width: 0, Height: 0 } || !clip.IsValid)
            return bounds;

        double left = Math.Max(bounds.X, clip.X);
        double top = Math.Max(bounds.Y, clip.Y);
        double right = Math.Min(bounds.Right, clip.Right);
        double bottom = Math.Min(bounds.Bottom, clip.Bottom);
        // Any overlap is kept as the intersection: bounds (0,0,100,100) against a clip at (50,50)
        // extending past them give (50,50,50,50).
        if (right > left && bottom > top)
        {
            return new ScreenRect(left, top, right - left, bottom - top);
        }

        double x = bounds.X, width = bounds.Width, y = bounds.Y, height = bounds.Height;
        // Each axis is pinned on its own. With clip.Right 800 and bounds.X 900, x becomes 799 and
        // width becomes 1. An element that overlaps horizontally keeps its own x and width.
        if (bounds.X >= clip.Right)
        {
            double outer = clip.Right - 1;
            width = 1;
            x = outer;
        }
        else if (bounds.Right <= clip.X)
        {
            double outer = clip.X;
            width = 1;
            x = outer;
        }

        // The vertical pinning mirrors the horizontal one: below the clip gives y = clip.Bottom −
        // 1, above it gives y = clip.Y, each with height 1.
        if (bounds.Y >= clip.Bottom)
        {
            double outer = clip.Bottom - 1;
            height = 1;
            y = outer;
        }
        else if (bounds.Bottom <= clip.Y)
        {
            double outer = clip.Y;
            height = 1;
            y = outer;
        }

        return new ScreenRect(x, y, width, height);
    }

    // A visible element keeps its own position: clipped where it still lands
    // inside the clip region, left as it is where the clip misses it.
    internal static ScreenRect ClippedWhereVisible(ScreenRect bounds, ScreenRect clip)
    {
        // This uses the same guard as ClippedOffscreen: all-zero bounds or an invalid clip pass
        // through.
        if (bounds is { X: 0, Y: 0, Width: 0, Height: 0 } || !clip.IsValid)
            return bounds;

        double left = Math.Max(bounds.X, clip.X);
        double top = Math.Max(bounds.Y, clip.Y);
        double right = Math.Min(bounds.Right, clip.Right);
        double bottom = Math.Min(bounds.Bottom, clip.Bottom);
        // Unlike ClippedOffscreen, an element that misses the clip keeps its original bounds.
        return right > left && bottom > top
            ? new ScreenRect(left, top, right - left, bottom - top)
            : bounds;
    }

    /// <summary>
    /// Recurses through the whole subtree and stops at the first ignored element; Children must be
    /// non-null.
    /// </summary>
    internal static bool HasIgnoredDescendant(AccessibilityElement element) =>
        element.Children!.Any(child => child.Ignored || HasIgnoredDescendant(child));

    /// <summary>
    /// Every node in the subtree is rebuilt through WithChildren, including nodes with no ignored
    /// children.
    /// </summary>
    internal static AccessibilityElement WithoutIgnored(
        AccessibilityElement element,
        IDictionary<AccessibilityElement, AccessibilityElement>? replaced)
    {
        var rebuilt = element.WithChildren(UnignoredChildren(element)
            .Select(child => WithoutIgnored(child, replaced)).ToList());
        // The map records each original kept element against its copy, descendants before their
        // parent; ignored elements never get an entry.
        if (replaced is not null)
            replaced[element] = rebuilt;
        return rebuilt;
    }

    /// <summary>
    /// An ignored child is replaced in place by its own unignored descendants, recursively:
    /// children A(ignored: B, C), D yield B, C, D.
    /// </summary>
    internal static IEnumerable<AccessibilityElement> UnignoredChildren(AccessibilityElement element)
    {
        foreach (AccessibilityElement child in element.Children!)
        {
            if (child.Ignored)
            {
                foreach (AccessibilityElement grandchild in UnignoredChildren(child))
                    yield return grandchild;
                continue;
            }

            yield return child;
        }
    }
}
