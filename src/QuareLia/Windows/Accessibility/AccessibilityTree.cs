/*
 * Wraps a flat node list with optional root, focused and field elements, and finds the node for a
 * snapshot's field.
 */
namespace QuareLia.Windows.Accessibility;

public sealed record AccessibilityTree(IReadOnlyList<AccessibilityNode> Nodes)
{
    public AccessibilityElement? Root { get; init; }

    public AccessibilityElement? Focused { get; init; }

    public IReadOnlyList<AccessibilityNode>? FieldNodes { get; init; }

    public AccessibilityElement? FieldElement { get; init; }

    /// <summary>
    /// Tries a runtime-id match, then the last focused node, then equal bounds; null if all fail.
    /// </summary>
    public AccessibilityNode? FieldNode(TextSnapshot field) =>
        Nodes.FirstOrDefault(node => node.RuntimeId == field.Field.RuntimeId)
        ?? Nodes.LastOrDefault(node => node.HasKeyboardFocus)
        ?? Nodes.FirstOrDefault(node => node.Bounds.Equals(field.FieldBounds));
}
