namespace Windows.Win32.UI.WindowsAndMessaging;

internal partial struct MSLLHOOKSTRUCT
{
    internal global::System.Drawing.Point pt;
    internal uint mouseData;
    internal uint flags;
    internal uint time;
    internal nuint dwExtraInfo;
}
