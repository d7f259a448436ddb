namespace Windows.Win32.System.Com.StructuredStorage;

internal unsafe partial struct BSTRBLOB
{
    internal uint cbSize;

    internal byte* pData;
}
