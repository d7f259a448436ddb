// Stands in for the maker's PIIMasker library (not in the repository, served by no registry).
using System.Text.Json;

namespace PIIMasker;

/// <summary>
/// <c>manifest.json</c> at the top of a model directory: the version it holds, the entity labels
/// the model detects, and every other file of the model with its size, e.g.
/// <code>{"version":"2026.10.1","labels":["NAME","EMAIL_ADDRESS"],"files":[{"path":"README.txt","bytes":412}]}</code>
/// </summary>
internal sealed record ModelManifest(string Version, IReadOnlyList<string> Labels, IReadOnlyList<(string Path, long Bytes)> Files)
{
    internal const string FileName = "manifest.json";

    /// <summary>The manifest of <paramref name="directory"/>; throws <see cref="InvalidDataException"/>
    /// when it is missing, unreadable, or names a file outside the directory.</summary>
    internal static ModelManifest Read(string directory)
    {
        var path = Path.Combine(directory, FileName);
        if (!File.Exists(path))
            throw new InvalidDataException($"{directory} holds no {FileName}");
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            var version = root.GetProperty("version").GetString();
            if (string.IsNullOrWhiteSpace(version))
                throw new InvalidDataException($"{path} names no version");
            var labels = root.GetProperty("labels").EnumerateArray()
                .Select(label => label.GetString() ?? "").Where(label => label.Length > 0).ToArray();
            var files = new List<(string, long)>();
            if (root.TryGetProperty("files", out var list))
                foreach (var file in list.EnumerateArray())
                {
                    var relative = file.GetProperty("path").GetString() ?? "";
                    // A listed file must sit inside the model directory.
                    var full = Path.GetFullPath(Path.Combine(directory, relative));
                    if (relative.Length == 0 || !full.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                        throw new InvalidDataException($"{path} lists a file outside the model: {relative}");
                    files.Add((relative, file.GetProperty("bytes").GetInt64()));
                }
            return new ModelManifest(version, labels, files);
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new InvalidDataException($"{path} is not a model manifest: {error.Message}", error);
        }
    }

    /// <summary>True when every listed file is present with its listed size.</summary>
    internal bool FilesPresent(string directory) => Files.All(file =>
        new FileInfo(Path.Combine(directory, file.Path)) is { Exists: true } info && info.Length == file.Bytes);
}
