namespace QuareLia.Windows.Controller;

/// <summary>Where an account stands, as <see cref="AuthSession.Plan"/> reads it.</summary>
internal enum AccountPlan
{
    None,
    Checking,
    Unreadable,
    Free,
    Trial,
    Pro,
    Expired,
    Anonymous,
    Starter,
    Individual,
}
