namespace Windows.Win32.System.Com;

/// <summary>Values as in objidl.h; callers pass them through without naming one.</summary>
internal enum LOCKTYPE
{
}
