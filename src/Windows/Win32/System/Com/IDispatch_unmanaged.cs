namespace Windows.Win32.System.Com;

/// <summary>An IDispatch pointer target as it is laid out in native memory: only its vtable pointer.</summary>
internal unsafe partial struct IDispatch_unmanaged
{
    private void** lpVtbl;
}
