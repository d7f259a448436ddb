namespace QuareLia.Windows.Monitoring;

/// <summary>
/// The keys a writer presses in the focused field. A seam that can be tested without sending
/// input, the way <see cref="IClipboardTransport"/> is one for the clipboard.
/// </summary>
internal interface ISynthesizedKeys
{
    void SelectAll();

    void Copy();

    void Paste();

    void Backspace(int count);

    void Right(int count);

    void ShiftLeft(int count);
}

/// <summary>A whole line of a source editor selected from its end, Home taking the line's start.</summary>
internal interface ILineSelectionKeys
{
    void MoveToParagraphEnd();

    void SelectToParagraphStart();
}

/// <summary>A canvas editor's paragraph, reached with its own paragraph keys.</summary>
internal interface ICanvasParagraphKeys
{
    void MoveToParagraphStart();

    void SelectToParagraphEnd();
}

/// <summary>A canvas editor's visual line, reached with End and Shift+Home.</summary>
internal interface ICanvasVisualLineKeys
{
    void MoveToVisualLineEnd();

    void SelectToVisualLineStart();
}

/// <summary>Keys that move the end of a selection back out again.</summary>
internal interface ISelectionEndKeys
{
    void ShiftRight(int count);
}
