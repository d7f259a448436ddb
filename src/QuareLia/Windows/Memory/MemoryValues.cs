namespace QuareLia.Windows.Memory;

internal static class MemoryValues
{
    /// <summary>The sender part of a turn key for the user's own turns: the key of "[USER]".</summary>
    internal const string YouSender = "[user]";
}

/// <summary>What told a chat's kind, best first (see <see cref="MemoryText.KindSources"/>).</summary>
internal static class PersonSource
{
    /// <summary>The chat's address.</summary>
    internal const string Contact = "address";

    /// <summary>The reader of the app or page.</summary>
    internal const string Detected = "reader";

    /// <summary>A single other writer named like the chat.</summary>
    internal const string Automatic = "name";
}

/// <summary>The ways a chat can be read outside UI Automation.</summary>
internal static class Capture
{
    internal const string AppleEvent = "appleEvent";
    internal const string AppleScript = "appleScript";
    internal const string PowerShell = "powerShell";
}

/// <summary>The bits of <c>messages.tags</c> the judge writes.</summary>
[System.Flags]
internal enum MemoryTag : long
{
    Judged = 1,
    Promise = 2,
    Question = 4,
    SensitiveFace = 8,
}
