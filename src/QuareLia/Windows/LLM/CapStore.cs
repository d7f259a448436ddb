using System.IO;
using System.Text.Json;
using QuareLia.Windows.Controller;

namespace QuareLia.Windows.LLM;

/// <summary>
/// The usage cap a 429 reported, kept per user so it survives a restart. One JSON document maps
/// each user id to the cap, its reset and whether it was reached on the Free plan.
/// </summary>
internal sealed class CapStore
{
    private sealed record Entry(string Kind, DateTimeOffset ResetsAt, bool ReachedOnFree);

    private readonly string path;
    private readonly Lock gate = new();

    public CapStore(string? path = null)
    {
        this.path = path ?? AppPaths.Combine($"llm-cap.{AppURLScheme.Current}.json");
    }

    /// <summary>The user's cap while it is still in force at <paramref name="now"/>; null otherwise.</summary>
    internal CapInfo? Load(string? userId, DateTimeOffset now)
    {
        lock (gate)
            return Read().GetValueOrDefault(userId ?? "") is { } entry && entry.ResetsAt > now
                ? new CapInfo(entry.Kind, entry.ResetsAt)
                : null;
    }

    /// <summary>Stores the user's cap, or removes it when <paramref name="cap"/> is null.</summary>
    internal void Save(string? userId, CapInfo? cap, bool reachedOnFree)
    {
        lock (gate)
        {
            var entries = Read();
            if (cap is null)
            {
                if (!entries.Remove(userId ?? ""))
                    return;
            }
            else
            {
                entries[userId ?? ""] = new Entry(cap.Kind, cap.ResetsAt, reachedOnFree);
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(entries));
                File.Move(path + ".tmp", path, overwrite: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                DebugLog.Suggestions(() => $"usage cap not saved: {exception.GetType().Name}");
            }
        }
    }

    /// <summary>Whether the user's cap, still in force at <paramref name="now"/>, was reached on the Free plan.</summary>
    internal bool ReachedOnFree(string? userId, DateTimeOffset now)
    {
        lock (gate)
            return Read().GetValueOrDefault(userId ?? "") is { ReachedOnFree: true } entry && entry.ResetsAt > now;
    }

    private Dictionary<string, Entry> Read()
    {
        try
        {
            if (File.Exists(path)
                && JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(path)) is { } entries)
                return entries;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return new Dictionary<string, Entry>(StringComparer.Ordinal);
    }
}
