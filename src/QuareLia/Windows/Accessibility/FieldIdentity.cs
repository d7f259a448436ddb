namespace QuareLia.Windows.Accessibility;

/// <summary>
/// One text field of another app: its process, its UI Automation runtime id (the parts joined by
/// '.') and its top-level window.
/// </summary>
public sealed record FieldIdentity(int ProcessId, string RuntimeId, long WindowHandle);
