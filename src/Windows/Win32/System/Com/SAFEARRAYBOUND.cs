namespace Windows.Win32.System.Com;

internal partial struct SAFEARRAYBOUND
{
    internal uint cElements;

    internal int lLbound;
}
