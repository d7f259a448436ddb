/*
 * Holds the current shortcut configuration, loaded at construction from a JSON file whose name
 * includes the current URL scheme, and writes it back whenever Set or Reset changes it. Save
 * writes a .tmp sibling and moves it over the target, then raises Changed whether or not the write
 * succeeded. Setting IsRecording raises Changed too. Load falls back to Default when the file is
 * missing, unreadable or unparsable, has a version other than 1, or fails validation for any
 * action. Serialize and Parse map the overrides to and from JSON, keyed by each action's wire
 * name.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.Controller;

/// <summary>
/// Committed shortcut overrides over <see cref="AssistShortcutConfiguration.Default"/>,
/// persisted atomically. Saving applies immediately.
/// </summary>
internal sealed class ShortcutStore
{
    private readonly string path;
    /// <summary>
    /// Backs IsRecording; it lives only in memory and is never written to the file.
    /// </summary>
    private bool recording;

    internal ShortcutStore(string path = null)
    {
        this.path = path ?? AppPaths.Combine("shortcuts." + AppURLScheme.Current + ".json");
        Configuration = Load(this.path);
    }

    internal AssistShortcutConfiguration Configuration { get; private set; }

    /// <summary>
    /// True while a shortcut is being recorded. Observers attach to
    /// <see cref="Changed"/>.
    /// </summary>
    internal bool IsRecording
    {
        get
        {
            return recording;
        }
        set
        {
            // Changed fires on every assignment, even when the value is unchanged.
            recording = value;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    internal event EventHandler? Changed;

    /// <summary>Saving applies immediately; a returned message explains why not.</summary>
    internal string? Set(AssistShortcut binding, AssistShortcutAction action)
    {
        // A validation problem returns early, leaving the configuration and the file untouched.
        string? problem = Configuration.ValidationError(binding, action);
        if (problem is not null)
        {
            return problem;
        }

        // Memory is updated before Save, so the new binding takes effect even if persisting fails,
        // because Save only logs I/O errors.
        Configuration = Configuration.With(action, binding);
        Save();
        return null;
    }

    internal void Reset()
    {
        Configuration = AssistShortcutConfiguration.Default;
        Save();
    }

    private void Save()
    {
        try
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Writing to a temporary file and then moving it over the target replaces the file in
            // one step, so a failed write does not leave it half-written.
            string temporary = path + ".tmp";
            try
            {
                File.WriteAllText(temporary, Serialize(Configuration));
                File.Move(temporary, path, overwrite: true);
            }
            finally
            {
                // After a successful move the temporary file no longer exists; this removes it
                // only when the write or move threw.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            DevelopmentDiagnostics.ErrorLineFor(
                "shortcuts",
                "could not persist shortcuts");
        }

        // Sits outside the try, so listeners are notified even when the file could not be written.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    internal static string Serialize(AssistShortcutConfiguration configuration)
    {
        var overrides = new JsonObject();
        // Ordering by action makes the output the same for equal overrides. Only overrides are
        // written, never the defaults.
        foreach ((AssistShortcutAction action, AssistShortcut shortcut) in configuration.Overrides.OrderBy(pair => pair.Key))
        {
            var entry = new JsonObject();
            // keyCode is omitted when there is no virtual key, and Parse reads an absent keyCode
            // back as null.
            if (shortcut.VirtualKey is { } key)
            {
                entry["keyCode"] = (int)key;
            }

            entry["modifiers"] = (int)shortcut.Modifiers;
            entry["presses"] = shortcut.Presses;
            entry["keyLabel"] = shortcut.KeyLabel;
            overrides[AssistShortcutActions.WireName(action)] = entry;
        }

        var root = new JsonObject
        {
            ["version"] = configuration.Version,
            ["overrides"] = overrides,
        };

        return root.ToJsonString();
    }

    internal static AssistShortcutConfiguration Load(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return AssistShortcutConfiguration.Default;
            }

            string source = File.ReadAllText(path);
            // A single action failing validation discards the whole saved file in favour of
            // Default.
            if (Parse(source) is { Version: 1 } saved
                && AssistShortcutActions.All.All(action =>
                    saved.ValidationError(saved[action], action) is null))
            {
                return saved;
            }
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            DevelopmentDiagnostics.ErrorLineFor(
                "shortcuts",
                "could not read shortcuts");
        }

        return AssistShortcutConfiguration.Default;
    }

    internal static AssistShortcutConfiguration? Parse(string json)
    {
        try
        {
            // A version or overrides value of the wrong JSON type makes GetValue or the cast fail.
            // The exception is caught below and null is returned.
            if (JsonNode.Parse(json) is not JsonObject root
                || root["version"]?.GetValue<int>() is not { } version
                || root["overrides"] is not JsonObject overrides)
            {
                return null;
            }

            ImmutableDictionary<AssistShortcutAction, AssistShortcut>.Builder builder = ImmutableDictionary.CreateBuilder<AssistShortcutAction, AssistShortcut>();
            foreach ((string name, JsonNode node) in overrides)
            {
                // Every entry's shape is checked before its name, so a malformed entry rejects the
                // file even under an unknown name.
                if (node is not JsonObject entry
                    || entry["modifiers"]?.GetValue<int>() is not { } modifiers
                    || entry["presses"]?.GetValue<int>() is not { } presses
                    || entry["keyLabel"]?.GetValue<string>() is not { } keyLabel)
                {
                    return null;
                }

                // Names that FromWireName does not recognise are skipped without error.
                if (AssistShortcutActions.FromWireName(name) is { } action)
                {
                    builder[action] = new AssistShortcut(
                        entry["keyCode"]?.GetValue<int>(),
                        (KeyModifiers)modifiers,
                        presses,
                        keyLabel);
                }
            }

            return new AssistShortcutConfiguration(version, builder.ToImmutable());
        }
        catch (Exception exception)
            when (exception is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the default path, so the shared instance reads its file once, when it is first created.
    /// </summary>
    internal static ShortcutStore Shared { get; } = new();
}
