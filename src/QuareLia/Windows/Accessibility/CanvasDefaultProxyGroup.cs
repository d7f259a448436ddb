/*
 * Matches a Group element with a fixed automation id, and counts it as known only when it is also
 * childless, lacks text and value patterns, and sits in the target iframe of a docs document.
 */
namespace QuareLia.Windows.Accessibility;

internal static class CanvasDefaultProxyGroup
{
    internal static bool HasIdentity(string controlType, string automationId) =>
        controlType == "Group" && automationId == "docs-texteventtarget-descendant";

    internal static bool IsKnown(
        string controlType,
        string automationId,
        bool childless,
        bool hasTextPattern,
        bool hasValuePattern,
        bool withinTargetIframe,
        bool docsDocument) =>
        HasIdentity(controlType, automationId)
        && childless
        && !hasTextPattern
        && !hasValuePattern
        && withinTargetIframe
        && docsDocument;
}
