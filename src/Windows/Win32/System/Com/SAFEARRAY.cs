namespace Windows.Win32.System.Com;

/// <summary>The array descriptor of oaidl.h, with its first bound; further bounds follow it in memory.</summary>
internal unsafe partial struct SAFEARRAY
{
    internal ushort cDims;

    internal ushort fFeatures;

    internal uint cbElements;

    internal uint cLocks;

    internal void* pvData;

    internal SAFEARRAYBOUND rgsabound;
}
