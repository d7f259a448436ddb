namespace QuareLia.Windows.Monitoring;

/// <summary>
/// The native selection, replace and undo-group calls of a RichEdit control, addressed by its
/// verified window handle. Offsets are the control's own character positions.
/// </summary>
internal interface IRichEditTransport
{
    bool TryReadSelection(nint field, out int start, out int end);

    bool SetSelection(nint field, int start, int end);

    bool ReplaceSelection(nint field, string text);

    /// <summary>One undo unit for every replace until it is disposed; null where the control offers none.</summary>
    IDisposable? BeginUndoGroup(nint field);

    /// <summary>Closes the control's current typing undo group.</summary>
    bool StopGroupTyping(nint field);
}
