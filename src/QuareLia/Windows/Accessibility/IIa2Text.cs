namespace QuareLia.Windows.Accessibility;

/// <summary>
/// An IAccessible2 text node: its text, its caret (-1 when none) and the attributes of one
/// character; an embedded object at an offset is reached as a child node.
/// </summary>
internal interface IIa2Text
{
    int CaretOffset { get; }

    string Text { get; }

    string? Attributes(int offset);

    IIa2Text? Child(int offset);
}
