using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace QuareLia.Windows.Controller;

/// <summary>
/// The app's own update, over Velopack and the feed at WINDOWS_MANIFEST_URL: the check, the
/// download into the staged package, the checks a package must pass (its manifest, its code
/// signature, its Windows floor), and the handoff to the relaunch helper that applies it once the
/// app has quit. A release version is "major.minor.patch-b.build".
/// </summary>
internal static partial class AppUpdater
{
    private const string AppFolder = "lib/app/";

    private static readonly Regex ReleaseBuild = new(@"^\d+\.\d+\.\d+-b\.(\d+)$", RegexOptions.CultureInvariant);

    /// <summary>Why a package or an install was refused; the message says what is wrong.</summary>
    internal sealed class UpdateException(string message) : Exception(message);

    /// <summary>The build this copy was installed as; 0 for a copy Velopack did not install.</summary>
    internal static int BundleBuild { get; } = BuildOf(PackageManifest.Read(InstallLayout.Current.InstalledManifest)?["version"]) ?? 0;

    /// <summary>The build of a release version, 42 for "1.2.3-b.42"; null for any other version.</summary>
    internal static int? BuildOf(string? version)
        => version is not null && ReleaseBuild.Match(version) is { Success: true } match
            && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var build)
                ? build
                : null;

    /// <summary>The numeric parts of a Windows floor such as "10.0.19041", or null when it is not one.</summary>
    internal static int[]? ParseFloor(string floor)
    {
        var parts = floor.Trim().Split('.');
        if (parts.Length > 3) return null;
        var numbers = new int[parts.Length];
        for (var index = 0; index < parts.Length; index++)
        {
            if (!int.TryParse(parts[index], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[index])) return null;
        }
        return numbers;
    }

    /// <summary>Whether <paramref name="system"/> (null: the running one) is at or above the floor.</summary>
    internal static bool SystemMeets(string floor, Version? system)
    {
        if (ParseFloor(floor) is not { } parts) return false;
        var running = system ?? SystemSupport.Running;
        return new Version(running.Major, running.Minor, Math.Max(running.Build, 0))
            >= new Version(parts[0], parts.ElementAtOrDefault(1), parts.ElementAtOrDefault(2));
    }

    /// <summary>Deletes a file or a directory tree; one that cannot be deleted is left.</summary>
    internal static void TryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
            else
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Checks a package and extracts its app into <paramref name="staging"/>, which it returns: the
    /// package must hash to <paramref name="sha256"/> when one is given, carry one manifest that is the
    /// release of <paramref name="build"/>, and keep the identity of the installed app's manifest when
    /// that can be read.
    /// </summary>
    internal static string VerifyPackageFile(string package, int build, string staging, string? installedManifest, string? sha256)
    {
        try
        {
            if (sha256 is not null && !string.Equals(Sha256Of(package), sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdateException($"the package for build {build} is not the published one: its SHA-256 differs");
            }

            using var archive = ZipFile.OpenRead(package);
            var manifests = archive.Entries
                .Where(entry => entry.FullName == entry.Name && entry.Name.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (manifests.Count != 1 || ReadManifest(manifests[0]) is not { } manifest)
            {
                throw new UpdateException("the package carries no single readable manifest");
            }

            if (!manifest.IsReleaseOf(build))
            {
                throw new UpdateException($"the package is version {manifest["version"]}, not build {build}");
            }

            if (installedManifest is not null && PackageManifest.Read(installedManifest) is { } installed
                && installed.DifferingIdentity(manifest) is { } field)
            {
                throw new UpdateException($"the package's {field} '{manifest[field]}' is not the installed app's '{installed[field]}'");
            }

            Directory.CreateDirectory(staging);
            var root = InstallLayout.Normalize(staging) + Path.DirectorySeparatorChar;
            foreach (var entry in archive.Entries)
            {
                if (!entry.FullName.StartsWith(AppFolder, StringComparison.Ordinal) || entry.FullName.EndsWith('/'))
                {
                    continue;
                }

                var target = Path.GetFullPath(Path.Combine(staging, entry.FullName[AppFolder.Length..]));
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    throw new UpdateException($"the package entry {entry.FullName} points outside the app");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
            }

            return staging;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            throw new UpdateException($"the package for build {build} cannot be read: {exception.Message}");
        }
    }

    /// <summary>
    /// Checks that every executable image in <paramref name="directory"/> is signed by the signer of
    /// <paramref name="reference"/>, within one release and unrevoked.
    /// </summary>
    internal static void VerifyCodeSignature(string directory, string reference, Func<X509Certificate2, bool>? isRevoked = null)
    {
        var signature = Authenticode.Inspect(reference);
        var identity = Authenticode.Identity.Of(signature)
            ?? throw new UpdateException($"{reference} is not validly signed (0x{signature.Result:X8})");
        var problems = Authenticode.Problems(directory, identity, isRevoked);
        if (problems.Count > 0)
        {
            throw new UpdateException(string.Join("; ", problems));
        }
    }

    private static PackageManifest? ReadManifest(ZipArchiveEntry entry)
    {
        if (entry.Length > PackageManifest.MaximumBytes)
        {
            return null;
        }

        using var source = entry.Open();
        using var bytes = new MemoryStream();
        source.CopyTo(bytes);
        return PackageManifest.Parse(bytes.ToArray());
    }

    private static string Sha256Of(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
