namespace QuareLia.Windows.Controller;

/// <summary>
/// The actions a shortcut can be bound to. Values run 0 to n-1 in this order, which
/// <see cref="AssistShortcutActions.DefaultShortcut"/> indexes by.
/// </summary>
internal enum AssistShortcutAction
{
    ManualProactive,
    Rephrase,
    AcceptCompletion,
    AcceptCorrection,
    AcceptRephrase,
    AcceptProactive,
    AcceptAlternate,
    Dismiss,
    Shorten,
    Improve,
    Formal,
    Friendly,
    Custom,
}
