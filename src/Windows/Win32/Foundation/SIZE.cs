namespace Windows.Win32.Foundation;

internal partial struct SIZE
{
    internal int cx;

    internal int cy;
}
