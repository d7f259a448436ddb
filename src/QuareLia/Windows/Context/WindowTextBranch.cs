namespace QuareLia.Windows.Context;

/// Which reading of the window text a focused field gets.
internal enum WindowTextBranch
{
    None,
    Chat,
    Document,
}
