namespace Windows.Win32.System.Com;

/// <summary>An IUnknown pointer target as it is laid out in native memory: only its vtable pointer.</summary>
internal unsafe partial struct IUnknown
{
    private void** lpVtbl;
}
