namespace Windows.Win32.System.Com;

/// <summary>Values as in wtypes.h; callers pass them through without naming one.</summary>
internal enum STATFLAG
{
}
