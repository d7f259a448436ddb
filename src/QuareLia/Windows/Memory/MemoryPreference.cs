/*
 * Keeps the local-memory switch as text under one settings key, and a shared static instance
 * raises Changed after each write.
 */
using QuareLia.Windows.Controller;

namespace QuareLia.Windows.Memory;

/// Enabled by default; only a stored "false" disables it.
internal sealed class MemoryPreference(SetupStore? store = null)
{
    internal const string Key = "localMemoryEnabled";

    private readonly SetupStore store = store ?? SetupStore.Default;

    internal bool Enabled
    {
        // A missing value or anything other than "false" reads as enabled.
        get => store.Read(Key) != "false";
        set => store.Write(Key, value ? "true" : "false");
    }
}

internal static class MemoryPreferences
{
    private static readonly MemoryPreference Preference = new();

    internal static event Action? Changed;

    internal static bool Enabled
    {
        get => Preference.Enabled;
        // Changed fires on every assignment, even when the value is unchanged.
        set { Preference.Enabled = value; Changed?.Invoke(); }
    }
}
