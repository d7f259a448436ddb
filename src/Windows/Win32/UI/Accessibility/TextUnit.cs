namespace Windows.Win32.UI.Accessibility;

internal enum TextUnit
{
    TextUnit_Character = 0,
    TextUnit_Paragraph = 4,
}
