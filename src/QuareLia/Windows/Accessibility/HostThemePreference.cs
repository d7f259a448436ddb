namespace QuareLia.Windows.UI;

/// <summary>
/// The surface a host draws its text on, as read from its colours; System is no decision.
/// </summary>
internal enum HostThemePreference
{
    System,
    Light,
    Dark,
}
