namespace QuareLia.Windows.Controller;

/// <summary>The suggestion features that can be switched on and off.</summary>
public enum AssistFeature
{
    Proactive,
    Correction,
    Completion,
}

/// <summary>One level's switch per feature; null leaves the feature to the level below.</summary>
public sealed record FeatureToggles(bool? Proactive = null, bool? Correction = null, bool? Completion = null)
{
    public bool? this[AssistFeature feature] => feature switch
    {
        AssistFeature.Proactive => Proactive,
        AssistFeature.Correction => Correction,
        AssistFeature.Completion => Completion,
        _ => null,
    };
}
