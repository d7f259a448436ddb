using System.Text.Json;

namespace QuareLia.Windows.Controller;

/// <summary>
/// Small key-value records kept next to the updater's (<c>setup.json</c>). A malformed file reads
/// as empty and is overwritten; a file that exists but cannot be read is reported as unreadable
/// and left alone.
/// </summary>
internal sealed class SetupStore
{
    private readonly string path;
    private readonly object gate = new();
    private Dictionary<string, string>? loaded;
    private bool unreadable;

    public SetupStore(string? path = null)
    {
        this.path = path ?? AppPaths.Combine(FileName);
    }

    internal static string FileName { get; } = $"setup.{AppURLScheme.Current}.json";
    internal static SetupStore Default { get; } = new();

    internal string? Read(string key)
    {
        lock (gate)
            return Load() is { } values && values.TryGetValue(key, out var value) ? value : null;
    }

    internal bool IsUnreadable
    {
        // Load runs here too, so the flag reflects the file even before any Read.
        get { lock (gate) { Load(); return unreadable; } }
    }

    internal void Write(string key, string? value)
    {
        lock (gate)
        {
            var values = Load();
            if (values is null)
            {
                DevelopmentDiagnostics.ErrorLineFor("setup", "setup state unreadable; not overwriting");
                return;
            }
            // Removing a missing key, or writing a value that is already stored, does nothing and
            // skips the disk write.
            if (value is null ? !values.Remove(key) : values.TryGetValue(key, out var existing) && existing == value)
                return;
            if (value is not null) values[key] = value;
            try
            {
                var parent = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                // Replace through a temp file: a crash mid-write leaves the old record intact.
                var temp = path + ".tmp";
                try
                {
                    File.WriteAllText(temp, JsonSerializer.Serialize(values));
                    File.Move(temp, path, overwrite: true);
                }
                finally
                {
                    // This runs after a successful move too, when the temp file is already gone;
                    // it cleans up only after a failure.
                    if (File.Exists(temp)) File.Delete(temp);
                }
            }
            catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
            {
                // The new value stays in memory, so reads in this process see it even though it
                // was not saved to disk.
                DevelopmentDiagnostics.ErrorLineFor("setup", "could not persist setup state");
            }
        }
    }

    private Dictionary<string, string>? Load()
    {
        // The result is cached: after one load, or once marked unreadable, the file is never read
        // again by this instance.
        if (loaded is not null || unreadable) return loaded;
        try
        {
            loaded = File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                  ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();
        }
        catch (JsonException)
        {
            // A malformed record reads as a fresh one.
            loaded = new Dictionary<string, string>();
        }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
        {
            // The record exists but cannot be read: report unreadable rather than as absent, so a
            // reader that must fail closed for a blank answer knows which blank it has.
            unreadable = true;
        }
        return loaded;
    }
}

/// <summary>
/// Whether a session is marked as held, kept in the setup record.
/// </summary>
internal sealed class SessionMarker
{
    internal const string Key = "auth.sessionHeld";
    private readonly SetupStore store;

    public SessionMarker(SetupStore? store = null) => this.store = store ?? SetupStore.Default;

    internal bool IsSet => store.Read(Key) == "true";

    internal void Set(bool held)
    {
        // An unreadable record is left alone; the caller handles that case.
        if (store.IsUnreadable) return;
        store.Write(Key, held ? "true" : null);
    }
}

/// <summary>
/// Onboarding records (setup.json, behind its own facade).
/// </summary>
internal sealed class OnboardingState
{
    internal const string CompletedKey = "onboarding.completed";
    internal const string ResumeKey = "onboarding.step";
    private readonly SetupStore store;

    public OnboardingState(SetupStore? store = null) => this.store = store ?? SetupStore.Default;

    internal static OnboardingState Shared { get; } = new();

    /// <summary>Raised when onboarding is marked complete or needed again.</summary>
    internal static event EventHandler? Changed;

    /// <summary>
    /// An unreadable record counts as not needed, so onboarding is not shown again over a record
    /// that may say it was completed.
    /// </summary>
    internal bool IsNeeded => !store.IsUnreadable && store.Read(CompletedKey) != "true";

    internal string? ResumeStep
    {
        get => store.Read(ResumeKey);
        set => store.Write(ResumeKey, value);
    }

    internal void MarkComplete()
    {
        // The two writes are separate; a failure between them can leave a resume step beside a
        // completed flag.
        store.Write(CompletedKey, "true");
        store.Write(ResumeKey, null);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    internal void MarkNeeded()
    {
        store.Write(CompletedKey, null);
        store.Write(ResumeKey, null);
        Changed?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// Launch-at-login behind setup.json's own facade.
/// </summary>
internal sealed class LaunchAtLoginPreference
{
    internal const string Key = "launchAtLogin";
    private readonly SetupStore store;

    public LaunchAtLoginPreference(SetupStore? store = null)
    {
        this.store = store ?? SetupStore.Default;
    }

    /// <summary>True unless the user has explicitly chosen otherwise on this install.</summary>
    internal bool OptIn
    {
        // Any value other than "false", including an unrecognized one, means opted in.
        get => store.Read(Key) != "false";
        set => store.Write(Key, value ? "true" : "false");
    }

    /// <summary>
    /// What the user explicitly chose on this install, or null when nothing was recorded.
    /// </summary>
    internal bool? RecordedOptIn => store.Read(Key) switch
    {
        "false" => false,
        null => (bool?)null,
        _ => true,
    };
}

internal static class LaunchAtLogin
{
    private static readonly LaunchAtLoginPreference Preference = new();

    internal static bool OptIn
    {
        get => Preference.OptIn;
        set => Preference.OptIn = value;
    }

    internal static bool? RecordedOptIn => Preference.RecordedOptIn;

    internal static void ApplyOptIn() => AppIntegration.ApplyLaunchAtLogin(OptIn);
}

/// <summary>
/// Automatic version updates behind setup.json's own facade: default is ON, explicit "false"
/// turns them off.
/// </summary>
internal sealed class UpdatePreference
{
    internal const string Key = "autoInstallUpdates";
    private readonly SetupStore store;

    public UpdatePreference(SetupStore? store = null) => this.store = store ?? SetupStore.Default;

    internal bool AutoInstall
    {
        get => store.Read(Key) != "false";
        set => store.Write(Key, value ? "true" : "false");
    }
}

internal static class UpdatePreferences
{
    private static readonly UpdatePreference Preference = new();

    internal static bool AutoInstall
    {
        get => Preference.AutoInstall;
        set => Preference.AutoInstall = value;
    }
}
