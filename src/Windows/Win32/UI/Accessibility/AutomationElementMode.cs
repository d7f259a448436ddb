namespace Windows.Win32.UI.Accessibility;

internal enum AutomationElementMode
{
    AutomationElementMode_None = 0,
}
