using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuareLia.Windows.Controller;
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.LLM;

/// <summary>
/// Completion results kept on disk per user, so a hit survives a restart. Each named cache is one
/// protected file under the user's folder; entries older than the TTL are not served, and past the
/// limit the oldest entries go first.
/// </summary>
internal sealed class DiskCompletionCache
{
    private sealed record Entry(DateTimeOffset StoredAt, CompletionResult Result);

    private readonly string path;
    private readonly TimeSpan? ttl;
    private readonly Func<byte[], byte[]> protect;
    private readonly Func<byte[], byte[]> unprotect;
    private readonly int limit;
    private readonly Lock gate = new();
    private Dictionary<string, Entry>? entries;

    /// <param name="root">The folder holding every user's caches; defaults under AppPaths.</param>
    /// <param name="ttl">How long an entry is served; null keeps it until the limit evicts it.</param>
    /// <param name="protect">Protects the file's bytes; defaults to the user's DPAPI scope.</param>
    /// <param name="unprotect">Reverses <paramref name="protect"/>.</param>
    /// <param name="name">Which of the user's caches; null for the completion cache.</param>
    internal DiskCompletionCache(string userId, string? root, TimeSpan? ttl,
        Func<byte[], byte[]>? protect, Func<byte[], byte[]>? unprotect, int limit, string? name)
    {
        path = Path.Combine(UserFolder(userId, root), (name ?? "completion") + ".bin");
        this.ttl = ttl;
        this.protect = protect ?? DataProtection.Protect;
        this.unprotect = unprotect ?? DataProtection.Unprotect;
        this.limit = limit;
    }

    /// <summary>Deletes every cache of the user.</summary>
    internal static void ClearAccount(string userId, string? root)
    {
        try
        {
            var folder = UserFolder(userId, root);
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            DebugLog.Suggestions(() => $"completion cache not cleared: {exception.GetType().Name}");
        }
    }

    internal CompletionResult? Get(string key)
    {
        lock (gate)
            return Entries().TryGetValue(key, out var entry) && (ttl is null || DateTimeOffset.UtcNow - entry.StoredAt < ttl)
                ? entry.Result
                : null;
    }

    internal void Set(string key, CompletionResult result)
    {
        lock (gate)
        {
            var current = Entries();
            // A server failure is the outcome of one call, not something to replay.
            current[key] = new Entry(DateTimeOffset.UtcNow, result with { RetryableServerFailure = null });
            foreach (var old in current.OrderBy(pair => pair.Value.StoredAt).Take(Math.Max(0, current.Count - limit)).ToList())
                current.Remove(old.Key);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path + ".tmp", protect(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(current))));
                File.Move(path + ".tmp", path, overwrite: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or CryptographicException or PlatformNotSupportedException)
            {
                DebugLog.Suggestions(() => $"completion cache not saved: {exception.GetType().Name}");
            }
        }
    }

    private Dictionary<string, Entry> Entries()
    {
        if (entries is not null)
            return entries;
        try
        {
            if (File.Exists(path))
                entries = JsonSerializer.Deserialize<Dictionary<string, Entry>>(
                    Encoding.UTF8.GetString(unprotect(File.ReadAllBytes(path))));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException
            or CryptographicException or PlatformNotSupportedException)
        {
            DebugLog.Suggestions(() => $"completion cache not read: {exception.GetType().Name}");
        }
        return entries ??= new Dictionary<string, Entry>(StringComparer.Ordinal);
    }

    /// <summary>The user's folder, named by a hash of the id so the id itself is not on disk.</summary>
    private static string UserFolder(string userId, string? root) =>
        Path.Combine(root ?? AppPaths.Combine("completions"),
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(userId)))[..16].ToLowerInvariant());
}
