namespace Windows.Win32.UI.Input.KeyboardAndMouse;

internal partial struct MOUSEINPUT
{
    internal int dx;
    internal int dy;
    internal uint mouseData;
    internal uint dwFlags;
    internal uint time;
    internal nuint dwExtraInfo;
}
