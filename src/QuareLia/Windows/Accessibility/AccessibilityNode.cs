/*
 * One tree element: runtime and parent ids, control type, labels, screen bounds and focus state.
 */
namespace QuareLia.Windows.Accessibility;

public sealed record AccessibilityNode(
    string RuntimeId,
    string ParentRuntimeId,
    string ControlType,
    string Name,
    string AutomationId,
    string ClassName,
    ScreenRect Bounds,
    bool IsOffscreen,
    bool HasKeyboardFocus);
