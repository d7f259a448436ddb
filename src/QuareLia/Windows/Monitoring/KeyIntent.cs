namespace QuareLia.Windows.Monitoring;

/// <summary>What a key press does to the text of the field it goes to.</summary>
internal enum KeyIntent
{
    /// <summary>Nothing the field's text or caret shows: a modifier, a function key, a chord.</summary>
    None,
    /// <summary>A character typed into the field.</summary>
    Character,
    Backspace,
    ForwardDelete,
    /// <summary>The caret moved: arrows, Home, End, Page Up and Page Down.</summary>
    Caret,
    /// <summary>Enter: a line break or a send.</summary>
    Return,
}
