/*
 * Maps a context scope string to the last recorded account handle and its time, encrypted in a
 * .bin file named per URL scheme. The constructor loads the map and deletes a .json sibling if one
 * exists. Handle returns an entry only while it is younger than MaximumAge, removing and
 * persisting expired entries as they are looked up. Record and Clear change the map and persist it
 * at once. Every map access happens under one lock, and the clock can be injected for testing.
 */
using System.Text;
using System.Text.Json;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Controller;

/// <summary>
/// Retains the account observed in one provider context for a limited period.
/// The retained data is protected before storage.
/// </summary>
internal sealed class SignedInIdentityStore
{
    /// <summary>Maximum life of one observation.</summary>
    internal static readonly TimeSpan MaximumAge = TimeSpan.FromDays(30);

    private readonly string path;
    private readonly Func<DateTimeOffset> now;
    /// <summary>
    /// Guards entries across Handle, Record and Clear, including the Persist call each makes while
    /// holding it.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// A map created on fallback ignores case, but one deserialized from the file uses the default
    /// comparer. Scope lowercases its keys either way.
    /// </summary>
    private Dictionary<string, Entry> entries;

    internal SignedInIdentityStore(string? path = null, Func<DateTimeOffset>? now = null)
    {
        this.path = path ?? AppPaths.Combine("signed-in-identities." + AppURLScheme.Current + ".bin");
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        entries = Load(this.path);
        RemoveLegacyPlaintext(this.path);
    }

    private static void RemoveLegacyPlaintext(string path)
    {
        try
        {
            // ChangeExtension turns the .bin path into .json. The equality check keeps the store's
            // own file from being deleted if the path already ends in .json.
            string legacy = Path.ChangeExtension(path, ".json");
            if (!string.Equals(legacy, path, StringComparison.OrdinalIgnoreCase)
                && File.Exists(legacy))
            {
                File.Delete(legacy);
            }
        }
        catch (Exception exception)
            when (exception is IOException
                or UnauthorizedAccessException
                or NotSupportedException
                or ArgumentException)
        {
        }
    }

    /// <summary>Stable identifier for one recipient context.</summary>
    internal static string? Scope(string? applicationId, string? host)
    {
        if (!string.IsNullOrEmpty(host))
        {
            string normalized = SwiftText.Lowercased(host);
            return "host:" + (SwiftText.HasPrefix(normalized, "www.")
                ? SwiftText.DroppingFirst(normalized, 4)
                : normalized);
        }

        // Returns null when both inputs are empty, and Handle and Record treat a null scope as
        // nothing to do.
        return !string.IsNullOrEmpty(applicationId)
            ? "bundle:" + SwiftText.Lowercased(applicationId)
            : null;
    }

    /// <summary>Returns the retained handle for a context, if it is still current.</summary>
    internal string? Handle(string? scope)
    {
        if (scope is null)
        {
            return null;
        }

        lock (sync)
        {
            if (!entries.TryGetValue(scope, out Entry entry))
            {
                return null;
            }

            // Age is strict: an entry recorded 29 days ago is returned, while one exactly 30 days
            // old is not.
            if (now() - entry.UpdatedAt < MaximumAge)
            {
                return entry.Handle;
            }

            // Expired entries are removed only when looked up, and the file is rewritten right
            // away.
            entries.Remove(scope);
            Persist();
            return null;
        }
    }

    /// <summary>Records an authoritative sign-in for the current context.</summary>
    internal void Record(string? handle, string? scope)
    {
        // Whitespace-only handles trim to empty and are ignored.
        string? normalized = handle is null ? null : SwiftText.TrimmingWhitespacesAndNewlines(handle);
        if (scope is null || string.IsNullOrEmpty(normalized))
        {
            return;
        }

        lock (sync)
        {
            // Replaces any earlier handle for the scope and restarts its age.
            entries[scope] = new Entry(normalized, now());
            Persist();
        }
    }

    /// <summary>Forgets every retained identity, for example after sign-out.</summary>
    internal void Clear()
    {
        lock (sync)
        {
            entries.Clear();
            Persist();
        }
    }

    private static Dictionary<string, Entry> Load(string path)
    {
        try
        {
            // A missing file throws FileNotFoundException, an IOException, so the catch returns an
            // empty map.
            byte[] encrypted = File.ReadAllBytes(path);
            byte[] plaintext = DataProtection.Unprotect(encrypted);
            string json = Encoding.UTF8.GetString(plaintext);
            // A JSON null deserializes to null, which falls back to a fresh case-insensitive map.
            return JsonSerializer.Deserialize<Dictionary<string, Entry>>(json)
                ?? new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception exception)
            when (exception is IOException
                or UnauthorizedAccessException
                or JsonException
                or System.Security.Cryptography.CryptographicException)
        {
            return new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private void Persist()
    {
        string temporary = null;
        try
        {
            string directory = Path.GetDirectoryName(path);
            // GetDirectoryName returns null for a root path; nothing is written in that case.
            if (directory is null)
            {
                return;
            }

            Directory.CreateDirectory(directory);
            // Serializes the whole map on every change.
            byte[] plaintext = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(entries));
            temporary = path + ".tmp";
            File.WriteAllBytes(temporary, DataProtection.Protect(plaintext));
            File.Move(temporary, path, overwrite: true);
            // Cleared after a successful move so the finally block deletes only a leftover from a
            // failed write or move.
            temporary = null;
        }
        catch (Exception exception)
            when (exception is IOException
                or UnauthorizedAccessException
                or System.Security.Cryptography.CryptographicException
                or PlatformNotSupportedException)
        {
            // Retention is a convenience; the current suggestion remains usable.
        }
        finally
        {
            if (temporary is not null)
            {
                try
                {
                    File.Delete(temporary);
                }
                catch (Exception exception)
                    when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Uses the default path and the system UTC clock.
    /// </summary>
    internal static SignedInIdentityStore Shared { get; } = new();

    /// <summary>
    /// Fixed JSON names keep the file format independent of the C# property names.
    /// </summary>
    private sealed record Entry(
        [property: System.Text.Json.Serialization.JsonPropertyName("handle")] string Handle,
        [property: System.Text.Json.Serialization.JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);
}
