namespace QuareLia.Windows.Monitoring;

/// <summary>
/// How a write into the host field ended. Rejected means nothing was written, so another way of
/// writing may still be tried; FailedOrUnknown means something may have been written.
/// </summary>
public enum EditOutcome
{
    Applied,
    Rejected,
    FailedOrUnknown,
}
