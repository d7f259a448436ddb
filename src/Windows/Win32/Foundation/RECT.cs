namespace Windows.Win32.Foundation;

internal partial struct RECT
{
    internal int left;

    internal int top;

    internal int right;

    internal int bottom;

    internal RECT(int left, int top, int right, int bottom)
    {
        this.left = left;
        this.top = top;
        this.right = right;
        this.bottom = bottom;
    }

    internal readonly int Width => unchecked(this.right - this.left);

    internal readonly int Height => unchecked(this.bottom - this.top);
}
