namespace Windows.Win32.UI.Input.KeyboardAndMouse;

internal enum INPUT_TYPE : uint
{
    INPUT_MOUSE = 0U,
    INPUT_KEYBOARD = 1U,
}
