namespace QuareLia.Windows.Context;

/// <summary>How one run of a paragraph preview is drawn: as typed, as a fix, or as ghost text to come.</summary>
internal enum PreviewRunKind
{
    Typed,
    Fix,
    Ghost,
}
