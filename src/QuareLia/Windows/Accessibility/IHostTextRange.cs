namespace QuareLia.Windows.Accessibility;

/// <summary>
/// A text range of the host's field that can be moved by characters and asked for its colours.
/// </summary>
internal interface IHostTextRange
{
    IHostTextRange Clone();

    /// <summary>
    /// Moves the start by count units; returns how far it actually moved.
    /// </summary>
    int MoveStart(int count);

    /// <summary>
    /// Moves the end by count units; returns how far it actually moved.
    /// </summary>
    int MoveEnd(int count);

    void CollapseToStart();

    void CollapseToEnd();

    string Text(int maximumLength);

    HostTextColors Colors(out bool supported);
}
