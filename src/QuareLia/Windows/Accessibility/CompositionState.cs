namespace QuareLia.Windows.Monitoring;

/// <summary>
/// Whether an input method is composing in the field. Only Inactive lets a write or an analysis
/// go ahead; Unknown is never taken for Inactive.
/// </summary>
public enum CompositionState
{
    Unknown,
    Inactive,
    Active,
}
