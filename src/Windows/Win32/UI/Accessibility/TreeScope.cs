namespace Windows.Win32.UI.Accessibility;

[Flags]
internal enum TreeScope
{
    TreeScope_Descendants = 4,
    TreeScope_Subtree = 7,
}
