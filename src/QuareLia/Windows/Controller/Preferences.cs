using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using QuareLia.Windows.Availability;
using QuareLia.Windows.Privacy;


namespace QuareLia.Windows.Controller;

/// <summary>Application skin preference. Always has an explicit value; "System" maps to the OS theme toggle.</summary>
internal enum AppTheme
{
    /// <summary>Follow the Windows app theme toggle.</summary>
    System,
    /// <summary>Always use the light skin.</summary>
    Light,
    /// <summary>Always use the dark skin.</summary>
    Dark
}

/// <summary>
/// Maps themes to the strings stored in settings and to display labels. Each switch falls back to
/// System, so any value outside the enum is saved and shown as System.
/// </summary>
internal static class AppThemes
{
    /// <summary>
    /// These strings must stay the same as the ones AppearancePreference.Theme reads back. If a
    /// name is renamed here only, a saved choice is read as System.
    /// </summary>
    internal static string StoredName(this AppTheme theme) => theme switch
    {
        AppTheme.Light => "light",
        AppTheme.Dark => "dark",
        _ => "system"
    };
    internal static string Title(this AppTheme theme) => theme switch
    {
        AppTheme.Light => "Light",
        AppTheme.Dark => "Dark",
        _ => "System"
    };

    /// <summary>
    /// Fixed order for listing the choices, with System first.
    /// </summary>
    internal static IReadOnlyList<AppTheme> All { get; } = [AppTheme.System, AppTheme.Light, AppTheme.Dark];
}

/// <summary>Persisted skin preference; an absent or unrecognized value means System.</summary>
internal sealed class AppearancePreference(SetupStore? store = null)
{
    /// <summary>
    /// Setting name in the SetupStore. Changing it drops any value already saved under the old
    /// name.
    /// </summary>
    internal const string Key = "appearance";

    private readonly SetupStore store = store ?? SetupStore.Default;

    internal event EventHandler? Changed;

    internal AppTheme Theme
    {
        // The match is exact and case-sensitive, so "Dark", a null value or a missing value all
        // read as System.
        get => store.Read(Key) switch
        {
            "light" => AppTheme.Light,
            "dark" => AppTheme.Dark,
            _ => AppTheme.System
        };
        set
        {
            // The value is written before Changed fires, so handlers that read Theme see the new
            // value. An equal value is still written and still fires the event.
            store.Write(Key, value.StoredName());
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}

internal static class AppearancePreferences
{
    /// <summary>
    /// One shared instance for the whole process, backed by SetupStore.Default. A separate
    /// AppearancePreference has its own Changed event, and setting Theme through it does not notify
    /// these subscribers.
    /// </summary>
    private static readonly AppearancePreference Preference = new();

    internal static AppTheme Theme
    {
        get => Preference.Theme;
        set => Preference.Theme = value;
    }

    /// <summary>
    /// Subscriptions are passed to the shared instance, so handlers stay attached until they are
    /// removed.
    /// </summary>
    internal static event EventHandler? Changed
    {
        add => Preference.Changed += value;
        remove => Preference.Changed -= value;
    }
}
