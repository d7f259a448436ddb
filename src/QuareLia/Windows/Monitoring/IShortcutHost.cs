namespace QuareLia.Windows.Monitoring;

using QuareLia.Windows.Controller;

/// <summary>
/// What the keyboard shortcuts act on: <see cref="ShortcutRouter"/> asks it what is on offer and
/// hands it the actions pressed.
/// </summary>
internal interface IShortcutHost
{
    /// <summary>Whether the assistant's own editor has the keyboard, so no shortcut is taken from the host.</summary>
    bool EditorOwnsKeyboard { get; }

    /// <summary>Where the press landed; a held press resolves only while this is still equal.</summary>
    object Context();

    /// <summary>The candidates that would do something now.</summary>
    IReadOnlySet<AssistShortcutAction> Available(IReadOnlyList<AssistShortcutAction> candidates);

    /// <summary>Performs the action. False when nothing was done; <paramref name="replay"/> gives the
    /// suppressed key back when the action declines later.</summary>
    bool Perform(AssistShortcutAction action, Action replay);
}
