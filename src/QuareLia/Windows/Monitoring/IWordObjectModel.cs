namespace QuareLia.Windows.Monitoring;

/// <summary>Word's object model for the document pane a write goes to.</summary>
internal interface IWordObjectModel : IDisposable
{
    /// <summary>One undo record for the writes until it is disposed, under the given name; null where none opened.</summary>
    IDisposable? BeginUndoRecord(string name);

    /// <summary>Replaces Word's current selection with the text.</summary>
    bool ReplaceSelection(string text);
}
