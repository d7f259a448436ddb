namespace QuareLia.Windows.Monitoring;

/// <summary>The modifier keys held with a key press, as the shortcuts bind them.</summary>
[Flags]
internal enum KeyModifiers
{
    None = 0,
    Shift = 1,
    Control = 2,
    Alt = 4,
    Windows = 8,
}
