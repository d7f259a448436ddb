namespace Windows.Win32.System.Variant;

/// <summary>The variant type tag of wtypes.h; callers read and write it without naming a value.</summary>
internal enum VARENUM : ushort
{
}
