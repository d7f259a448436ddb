namespace QuareLia.Windows.Accessibility;

/// <summary>
/// The recognized lines in a band of the field's window, read off the screen; null when the
/// window cannot be captured or nothing is recognized.
/// </summary>
internal interface IWindowScreen
{
    ScreenLines? Read(ElementFrame band);
}
