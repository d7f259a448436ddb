/*
 * Holds the fixed tables this UI Automation source works from: text spans to read around the
 * caret, the properties fetched for a focused field and for each node of a captured tree, and the
 * text attributes read for colors and formatting. It also finds the caret through the Win32 GUI
 * thread info, converts rectangles, and releases held elements on teardown. It declares the
 * records that carry focus, tree and text results, and runs a bounded scan for password elements
 * below a node.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using QuareLia.Windows.Context;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Accessibility;
using Windows.Win32.UI.WindowsAndMessaging;

namespace QuareLia.Windows.Accessibility;

internal sealed partial class UiaAccessibilitySource : IAccessibilitySource
{
    /// <summary>
    /// The span before the caret is twice the context length plus 4, and the span after it is the
    /// length plus 4. With a length of 1000 these are 2004 and 1004.
    /// </summary>
    private static readonly int BeforeParagraphUnits = 2 * AppBehaviorProfile.Default.Llm.MaximumContextLength + 4;
    private static readonly int AfterParagraphUnits = AppBehaviorProfile.Default.Llm.MaximumContextLength + 4;
    /// <summary>
    /// Two tail sizes, 8192 and then 24000 units.
    /// </summary>
    private static readonly int[] DocumentTailUnits = [8 * 1024, 24000];
    /// <summary>
    /// Properties read for the focused field, including the password, read-only and
    /// pattern-availability flags.
    /// </summary>
    private static readonly UIA_PROPERTY_ID[] FieldPropertyIds =
    [
        UIA_PROPERTY_ID.UIA_ProcessIdPropertyId, UIA_PROPERTY_ID.UIA_ControlTypePropertyId, UIA_PROPERTY_ID.UIA_ClassNamePropertyId,
        UIA_PROPERTY_ID.UIA_IsPasswordPropertyId, UIA_PROPERTY_ID.UIA_IsOffscreenPropertyId, UIA_PROPERTY_ID.UIA_IsEnabledPropertyId,
        UIA_PROPERTY_ID.UIA_FrameworkIdPropertyId, UIA_PROPERTY_ID.UIA_AriaPropertiesPropertyId, UIA_PROPERTY_ID.UIA_IsTextPatternAvailablePropertyId,
        UIA_PROPERTY_ID.UIA_AriaRolePropertyId, UIA_PROPERTY_ID.UIA_NamePropertyId, UIA_PROPERTY_ID.UIA_LocalizedControlTypePropertyId,
        UIA_PROPERTY_ID.UIA_HelpTextPropertyId, UIA_PROPERTY_ID.UIA_IsTextEditPatternAvailablePropertyId, UIA_PROPERTY_ID.UIA_ValueIsReadOnlyPropertyId,
        UIA_PROPERTY_ID.UIA_NativeWindowHandlePropertyId, UIA_PROPERTY_ID.UIA_IsValuePatternAvailablePropertyId,
    ];
    /// <summary>
    /// Properties read for each node of a captured tree.
    /// </summary>
    private static readonly UIA_PROPERTY_ID[] TreeProperties =
    [
        UIA_PROPERTY_ID.UIA_RuntimeIdPropertyId, UIA_PROPERTY_ID.UIA_ControlTypePropertyId, UIA_PROPERTY_ID.UIA_NamePropertyId,
        UIA_PROPERTY_ID.UIA_BoundingRectanglePropertyId, UIA_PROPERTY_ID.UIA_AutomationIdPropertyId, UIA_PROPERTY_ID.UIA_ClassNamePropertyId,
        UIA_PROPERTY_ID.UIA_IsOffscreenPropertyId, UIA_PROPERTY_ID.UIA_HasKeyboardFocusPropertyId, UIA_PROPERTY_ID.UIA_FrameworkIdPropertyId,
        UIA_PROPERTY_ID.UIA_ValueValuePropertyId, UIA_PROPERTY_ID.UIA_AriaRolePropertyId, UIA_PROPERTY_ID.UIA_AriaPropertiesPropertyId,
        UIA_PROPERTY_ID.UIA_IsDialogPropertyId, UIA_PROPERTY_ID.UIA_IsPasswordPropertyId, UIA_PROPERTY_ID.UIA_LevelPropertyId,
        UIA_PROPERTY_ID.UIA_HelpTextPropertyId, UIA_PROPERTY_ID.UIA_IsScrollPatternAvailablePropertyId, UIA_PROPERTY_ID.UIA_IsTextPatternAvailablePropertyId,
        UIA_PROPERTY_ID.UIA_IsExpandCollapsePatternAvailablePropertyId, UIA_PROPERTY_ID.UIA_IsTogglePatternAvailablePropertyId,
    ];
    /// <summary>
    /// IsHidden is read together with the two colors.
    /// </summary>
    private static readonly UIA_TEXTATTRIBUTE_ID[] ColorAttributes =
    [
        UIA_TEXTATTRIBUTE_ID.UIA_ForegroundColorAttributeId, UIA_TEXTATTRIBUTE_ID.UIA_BackgroundColorAttributeId,
        UIA_TEXTATTRIBUTE_ID.UIA_IsHiddenAttributeId,
    ];
    private static readonly UIA_TEXTATTRIBUTE_ID[] FormattingAttributes =
    [
        UIA_TEXTATTRIBUTE_ID.UIA_FontWeightAttributeId, UIA_TEXTATTRIBUTE_ID.UIA_IsItalicAttributeId,
        UIA_TEXTATTRIBUTE_ID.UIA_UnderlineStyleAttributeId, UIA_TEXTATTRIBUTE_ID.UIA_StrikethroughStyleAttributeId,
        UIA_TEXTATTRIBUTE_ID.UIA_FontNameAttributeId, UIA_TEXTATTRIBUTE_ID.UIA_FontSizeAttributeId,
        UIA_TEXTATTRIBUTE_ID.UIA_ForegroundColorAttributeId, UIA_TEXTATTRIBUTE_ID.UIA_BackgroundColorAttributeId,
    ];

    /// <summary>
    /// Asks the GUI thread of the foreground window where its caret is. This succeeds only when
    /// that caret belongs to the given field window. rcCaret is in client coordinates, so both
    /// corners are mapped to the screen. For example, a caret at (10,20)-(12,36) in a client area
    /// whose origin is at screen (100,200) gives ScreenRect(110,220,2,16).
    /// </summary>
    private static unsafe bool TryNativeCaret(HWND foreground, HWND field, out ScreenRect bounds)
    {
        bounds = default;
        // GetGUIThreadInfo needs cbSize set to the struct size before the call.
        var info = new GUITHREADINFO { cbSize = (uint)sizeof(GUITHREADINFO) };
        if (!PInvoke.GetGUIThreadInfo(PInvoke.GetWindowThreadProcessId(foreground), ref info)
            || info.hwndCaret == HWND.Null || info.hwndCaret != field)
        {
            return false;
        }
        var topLeft = new System.Drawing.Point(info.rcCaret.left, info.rcCaret.top);
        var bottomRight = new System.Drawing.Point(info.rcCaret.right, info.rcCaret.bottom);
        if (!PInvoke.ClientToScreen(info.hwndCaret, ref topLeft) || !PInvoke.ClientToScreen(info.hwndCaret, ref bottomRight))
        {
            return false;
        }
        bounds = new ScreenRect(topLeft.X, topLeft.Y, bottomRight.X - topLeft.X, bottomRight.Y - topLeft.Y);
        // A mapped rectangle can still fail IsValid, and then the result is false.
        return bounds.IsValid;
    }

    /// <summary>
    /// Turns edge coordinates into origin and size. Left 5 and right 25 give a width of 20.
    /// </summary>
    internal static ScreenRect ToScreenRect(RECT rect)
        => new(rect.left, rect.top, rect.right - rect.left, rect.bottom - rect.top);

    public void Dispose()
    {
        // Releases the held element and then the captured element. Both fields are cleared
        // afterwards, so a later call skips these releases.
        if (heldField is { } held) Release(held.Element);
        if (capturedField is { } captured) Release(captured.Element);
        heldField = null;
        capturedField = null;
        lifetime.Dispose();
    }

    private sealed record TextColorsRead(string Field, string Text, int SelectionStart, int SelectionLength, int CaretOffset, HostTextColors Colors);
    private sealed record FocusedElement(IUIAutomationElement Element, IUIAutomationElement? Bridge = null, IUIAutomationElement? WebDocument = null,
        bool InCanvas = false, nint ContentWindow = 0);

    private sealed record CapturedTree(IReadOnlyList<AccessibilityNode> Nodes, AccessibilityElement? Root,
        IReadOnlyDictionary<string, AccessibilityElement> ById, AccessibilityElement? RawRoot,
        IReadOnlyDictionary<string, AccessibilityElement> RawById);

    private sealed partial record FieldTextSource(IUIAutomationTextPattern? Pattern, IUIAutomationTextPattern2? Pattern2, IUIAutomationTextRange? Document, bool Nested);

    /// <summary>
    /// Walks the children depth first and reports whether any descendant is a password element. The
    /// skip element is compared only among the direct children, because recursive calls pass null.
    /// The visit count lives in the shared ref state, so a single budget of 64 visits covers the
    /// whole recursion. When the budget runs out, the walk returns false.
    /// </summary>
    private bool ContainsConcealedLeaf(IUIAutomationElement node, [Optional] IUIAutomationElement? skip, ref ScanState state)
    {
        var child = state.walker.GetFirstChildElement(node);
        while (child is not null)
        {
            // Each child is registered with state.com before any check, skipped children included.
            state.com.Own(child);
            if (skip is null || !automation.CompareElements(child, skip))
            {
                if (++state.visited > 64) break;
                if (child.CurrentIsPassword || ContainsConcealedLeaf(child, null, ref state))
                {
                    return true;
                }
                // A nested call may have used up the budget. Checking again here stops the walk
                // before it moves on to the next sibling.
                if (state.visited > 64) break;
            }
            child = state.walker.GetNextSiblingElement(child);
        }
        return false;
    }
}
