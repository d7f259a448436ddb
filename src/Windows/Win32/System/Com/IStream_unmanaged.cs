namespace Windows.Win32.System.Com;

/// <summary>An IStream pointer target as it is laid out in native memory: only its vtable pointer.</summary>
internal unsafe partial struct IStream_unmanaged
{
    private void** lpVtbl;
}
