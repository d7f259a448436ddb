namespace QuareLia.Windows.Controller;

/// <summary>What Reevaluate must do with the attention window, once the state rules have been applied.</summary>
internal abstract record AttentionTransition
{
    internal sealed record Show(AttentionCase Case) : AttentionTransition;

    /// <summary>
    /// Shared instances: Dismiss and None carry no data, so one of each serves every transition.
    /// </summary>
    internal static AttentionTransition Dismissal { get; } = new Dismiss();

    internal static AttentionTransition Nothing { get; } = new None();

    internal sealed record Dismiss : AttentionTransition;

    internal sealed record None : AttentionTransition;
}
