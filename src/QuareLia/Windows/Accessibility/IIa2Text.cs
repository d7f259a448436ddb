namespace QuareLia.Windows.Accessibility;

/// <summary>
/// One IAccessible2 text object as the colour reader walks it: its text, caret, the attribute run
/// at an offset and the embedded child at an offset.
/// </summary>
internal interface IIa2Text
{
    int CaretOffset { get; }

    string Text { get; }

    string? Attributes(int offset);

    IIa2Text? Child(int offset);
}
