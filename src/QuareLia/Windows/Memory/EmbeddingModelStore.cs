using QuareLia.Windows.Controller;

namespace QuareLia.Windows.Memory;

/// <summary>Installed copy of the pinned embedding GGUF model the memory core embeds against.</summary>
internal static class EmbeddingModelStore
{
    /// <summary>Version, file name, SHA-256 and byte count of the pinned model.</summary>
    internal static JudgeModelPin Pin { get; } = new(
        "2026.10.1",
        "embedding-qwen3-0.6b-2026.10.1-44f67b5875de.gguf",
        "44f67b5875def0e90ae67247b141a5a861538efb8d8b0f783eef3d94211d9dcd",
        396_474_560);

    /// <summary>
    /// No download source is configured when the backend gives no base address.
    /// </summary>
    internal static Uri? SourceUri => BackendConfig.Current.EmbeddingModelBaseUri is { } source
        ? new Uri(source, Pin.FileName)
        : null;

    internal static string InstallRoot =>
        Environment.GetEnvironmentVariable("QUARELIA_EMBEDDING_ROOT") is { Length: > 0 } overridden
            ? overridden
            : AppPaths.Combine("models", "embedding");

    /// <summary>Resolved fresh for each load, so a newly downloaded copy takes effect without a restart.</summary>
    internal static string? ModelPath()
    {
        // An explicit path wins even if the file it names does not exist.
        if (Environment.GetEnvironmentVariable("QUARELIA_EMBEDDING_MODEL_PATH") is { Length: > 0 } overridden) return overridden;
        if (JudgeModelStore.InstalledModelPath(InstallRoot, Pin) is { } pinned) return pinned;

        // Otherwise walk up from the binary's location looking for a bundled copy.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Climbs at most ten directories, covering development layouts where the binary sits deep
        // inside a build folder.
        for (var depth = 0; depth < 10 && directory is not null; depth++)
        {
            foreach (var candidate in new[]
            {
                Path.Combine(directory.FullName, "macos", "QuareLia", "Resources", "Embedding", "model.gguf"),
                Path.Combine(directory.FullName, "QuareLia", "Resources", "Embedding", "model.gguf"),
            })
            {
                if (File.Exists(candidate)) return candidate;
            }
            directory = directory.Parent;
        }
        return null;
    }

    private static int downloading;

    /// <summary>Fetches the pinned model if none is installed, best effort.</summary>
    internal static async Task<bool> DownloadIfMissingAsync(CancellationToken token = default)
    {
        // Returns true whether the model is installed, overridden or bundled.
        if (ModelPath() is not null) return true;
        if (SourceUri is not { } source) return false;
        // Only one download runs at a time; a second caller gets false straight away rather than
        // waiting.
        if (Interlocked.Exchange(ref downloading, 1) != 0) return false;
        try
        {
            // Metered connections postpone the large download; a later call can try again.
            if (await NetworkCost.IsExpensiveAsync(cancellationToken: token).ConfigureAwait(false))
            {
                DevelopmentDiagnostics.NoticeLineFor("memory", "memory: embedding model download deferred (metered connection)");
                return false;
            }
            await new JudgeModelInstaller(InstallRoot, Pin, source).EnsureInstalledAsync(false, _ => { }, token).ConfigureAwait(false);
            DevelopmentDiagnostics.NoticeLineFor("memory", $"memory: embedding model installed version={Pin.Version}");
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            DevelopmentDiagnostics.NoticeLineFor("memory", $"memory: embedding model download failed: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
        finally
        {
            // Cleared on every exit path so a failed or cancelled attempt does not block later
            // ones.
            Volatile.Write(ref downloading, 0);
        }
    }
}
