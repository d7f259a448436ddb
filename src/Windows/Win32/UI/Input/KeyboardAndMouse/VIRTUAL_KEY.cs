namespace Windows.Win32.UI.Input.KeyboardAndMouse;

internal enum VIRTUAL_KEY : ushort
{
}
