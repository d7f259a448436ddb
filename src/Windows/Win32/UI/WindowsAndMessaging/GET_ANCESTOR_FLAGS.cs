namespace Windows.Win32.UI.WindowsAndMessaging;

internal enum GET_ANCESTOR_FLAGS : uint
{
    GA_ROOT = 2,
    GA_ROOTOWNER = 3,
}
