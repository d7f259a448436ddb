namespace Windows.Win32.System.Com;

internal unsafe partial struct BLOB
{
    internal uint cbSize;

    internal byte* pBlobData;
}
