namespace QuareLia.Windows.Controller;

/// The free tier's meter, as the entitlement reads it back.
internal sealed record FreeMeter(int Limit, int Used, int Remaining, bool? Paused = null);
