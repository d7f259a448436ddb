namespace Windows.Win32.UI.Accessibility;

internal enum UIA_PATTERN_ID
{
    UIA_TextPatternId = 10014,
    UIA_TextPattern2Id = 10024,
    UIA_TextEditPatternId = 10032,
}
