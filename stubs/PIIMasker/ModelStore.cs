// Stands in for the maker's PIIMasker library (not in the repository, served by no registry).
namespace PIIMasker;

/// <summary>
/// Where the installed model lives. An install root holds one directory per version
/// (<c>&lt;root&gt;/&lt;version&gt;/manifest.json …</c>) and a <c>promoted</c> file naming the
/// version in use; <see cref="ModelInstaller"/> and <see cref="ModelRollback"/> rewrite it. The
/// resolved directory is the promoted one, else the first fallback path holding a manifest; it is
/// cached until <see cref="Invalidate"/>, which also moves <see cref="Generation"/> on.
/// </summary>
public static class ModelStore
{
    public enum State { Missing, Ready, Unloadable }

    internal const string PromotedFile = "promoted";

    private static readonly object gate = new();
    private static string? installRoot;
    private static IReadOnlyList<string> fallbacks = [];
    private static long generation;
    private static bool resolved;
    private static string? directory;

    /// <summary>Moves on whenever the resolved directory may have changed.</summary>
    public static long Generation
    {
        get { lock (gate) return generation; }
    }

    public static void Configure(string root, IEnumerable<string> fallbackPaths)
    {
        lock (gate)
        {
            installRoot = root;
            fallbacks = fallbackPaths.ToArray();
            generation++;
            resolved = false;
        }
    }

    public static void Invalidate()
    {
        lock (gate)
        {
            generation++;
            resolved = false;
        }
    }

    /// <summary>The model directory to load, or null when no model is present.</summary>
    public static string? ResolvedModelDirectory()
    {
        lock (gate)
        {
            if (!resolved)
            {
                directory = Resolve();
                resolved = true;
            }
            return directory;
        }
    }

    /// <summary>Missing with no model, Unloadable when the resolved directory lacks a readable
    /// manifest or one of its files, else Ready.</summary>
    public static State CurrentState =>
        ResolvedModelDirectory() is not { } found ? State.Missing
        : ModelInstaller.IsCompleteModelDir(found) ? State.Ready
        : State.Unloadable;

    /// <summary>The directory the root's <c>promoted</c> file names, when it exists.</summary>
    public static string? ResolvePromoted(string root)
    {
        try
        {
            var version = File.ReadAllText(Path.Combine(root, PromotedFile)).Trim();
            // A name with a separator or a dot-name could leave the root; it is not a version.
            if (version.Length == 0 || version.StartsWith('.') || version.IndexOfAny(['/', '\\']) >= 0)
                return null;
            var candidate = Path.Combine(root, version);
            return Directory.Exists(candidate) ? candidate : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Names <paramref name="version"/> as the root's model, or none when null. The file is
    /// written beside and moved over, so a reader never sees half a name.</summary>
    internal static void Promote(string root, string? version)
    {
        var pointer = Path.Combine(root, PromotedFile);
        if (version is null)
        {
            if (File.Exists(pointer))
                File.Delete(pointer);
            return;
        }
        var staged = pointer + ".tmp";
        File.WriteAllText(staged, version);
        File.Move(staged, pointer, overwrite: true);
    }

    private static string? Resolve()
    {
        var promoted = installRoot is null ? null : ResolvePromoted(installRoot);
        if (promoted is not null)
            return promoted;
        return fallbacks.FirstOrDefault(path =>
            File.Exists(Path.Combine(path, ModelManifest.FileName)));
    }
}
