namespace QuareLia.Windows.Context;

/// The clean-up steps run on a completion reply.
[Flags]
public enum PostProcessSteps
{
    Fences = 1,
    ReasoningTokens = 2,
    All = Fences | ReasoningTokens,
}
