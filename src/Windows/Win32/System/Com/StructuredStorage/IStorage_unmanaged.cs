namespace Windows.Win32.System.Com.StructuredStorage;

/// <summary>An IStorage pointer target as it is laid out in native memory: only its vtable pointer.</summary>
internal unsafe partial struct IStorage_unmanaged
{
    private void** lpVtbl;
}
