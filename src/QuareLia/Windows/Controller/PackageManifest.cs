namespace QuareLia.Windows.Controller;

using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// The complete semantic contract of a Velopack nuspec. Promotion compares
/// this manifest's typed identity and separately recognizes an exact
/// installed release.
/// </summary>
internal sealed class PackageManifest
{
    // A manifest alone is only a part of a reviewed release (actual assets
    // travel with it), so this cap is generous yet still proportionate.
    internal const int MaximumBytes = 64 * 1024;

    // Identity spans every channel and OS. "version" and "packDir" legitimately
    // differ and are never identity. "mainExe" names the launched file and the
    // exact-build proof reads the same value, so it stays identity.
    internal static readonly string[] IdentityFields =
    {
        "id", "mainExe", "channel", "os",
        "shortcutLocations", "shortcutAumid", "runtimeDependencies",
    };

    private readonly Dictionary<string, string> fields;
    private PackageManifest(Dictionary<string, string> fields) => this.fields = fields;

    internal string? this[string name] => fields.GetValueOrDefault(name);

    /// <summary>
    /// Size is capped before parsing, so oversized input never reaches the XML reader.
    /// </summary>
    internal static PackageManifest? Parse(byte[] data)
    {
        // An empty assertion can compare equal while carrying no contract, so it
        // is rejected rather than treated as anyone's identity.
        if (data.Length > MaximumBytes || data.Length == 0) return null;
        try
        {
            using var stream = new MemoryStream(data);
            // DTDs are prohibited and no resolver is available, so the manifest
            // cannot reach external entities.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using var reader = XmlReader.Create(stream, settings);
            var document = XDocument.Load(reader);
            // Matching uses local names only, so any nuspec namespace version is accepted.
            if (document.Root is not { Name.LocalName: "package" }) return null;
            var metadata = document.Root.Elements().Where(element => element.Name.LocalName == "metadata").ToList();
            if (metadata.Count != 1) return null;
            var values = new Dictionary<string, string>(System.StringComparer.Ordinal);
            foreach (var element in metadata[0].Elements())
            {
                // A repeated metadata element makes the identity ambiguous, so the whole manifest
                // is rejected.
                if (!values.TryAdd(element.Name.LocalName, element.Value.Trim())) return null;
            }
            return new(values);
        }
        catch (XmlException) { return null; }
    }

    internal static PackageManifest? Read(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // The size is checked before reading so a large file is never loaded into memory.
            return info.Exists && info.Length <= MaximumBytes ? Parse(File.ReadAllBytes(path)) : null;
        }
        // An unreadable manifest is absent evidence, not an error.
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>First identity field that differs, or null when all match.</summary>
    internal string? DifferingIdentity(PackageManifest other) =>
        IdentityFields.FirstOrDefault(field =>
            !string.Equals(this[field], other[field], System.StringComparison.Ordinal));

    /// <summary>Whether this manifest is the Velopack release of one build.</summary>
    internal bool IsReleaseOf(int build)
    {
        // Strict: <major>.<minor>.<patch>-b.<build>, nothing after.
        if (this["version"] is { } version)
        {
            var match = ReleaseVersion.Match(version);
            // Build numbers that overflow int fail parsing and count as no match, e.g.
            // "1.2.3-b.42" matches build 42 only.
            if (match.Success && int.TryParse(match.Groups[1].Value, out var stamped))
                return stamped == build;
        }
        return false;
    }

    /// <summary>
    /// Anchored at both ends, so prerelease tails such as "-b.42.1" or a leading "v" never match.
    /// </summary>
    private static readonly Regex ReleaseVersion = new(@"^\d+\.\d+\.\d+-b\.(\d+)$", RegexOptions.CultureInvariant);
}
