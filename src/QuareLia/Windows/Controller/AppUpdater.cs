using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace QuareLia.Windows.Controller;

/// <summary>
/// The app's own update, over Velopack and the feed at WINDOWS_MANIFEST_URL: the check, the
/// download into the staged package, the checks a package must pass (its manifest, its code
/// signature, its Windows floor), and the handoff to the relaunch helper that applies it once the
/// app has quit. A release version is "major.minor.patch-b.build".
/// </summary>
internal static partial class AppUpdater
{
    /// <summary>Polls of two seconds the relaunch helper gives a new build to come up.</summary>
    private const int ConfirmationPolls = 30;

    private const string AppFolder = "lib/app/";

    private static readonly Regex ReleaseBuild = new(@"^\d+\.\d+\.\d+-b\.(\d+)$", RegexOptions.CultureInvariant);

    /// <summary>Why a package or an install was refused; the message says what is wrong.</summary>
    internal sealed class UpdateException(string message) : Exception(message);

    /// <summary>A release the feed publishes.</summary>
    internal sealed record Release(int Build, string Version, string Sha256, VelopackAsset Asset);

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

    /// <summary>The release the feed offers over the installed one; null when there is none, or when Velopack did not install this copy.</summary>
    internal static async Task<Release?> CheckAsync(CancellationToken token)
    {
        if (BackendConfig.Current.ManifestUri is not { } feed)
        {
            return null;
        }

        var manager = new UpdateManager(new SimpleWebSource(feed));
        if (!manager.IsInstalled)
        {
            return null;
        }

        var update = await manager.CheckForUpdatesAsync().WaitAsync(token).ConfigureAwait(false);
        return update?.TargetFullRelease is { } asset && BuildOf(asset.Version.ToString()) is { } build
            ? new Release(build, asset.Version.ToString(), asset.SHA256, asset)
            : null;
    }

    /// <summary>
    /// Downloads the release into the staged package, checks it, preserves the running build for a
    /// roll-back, puts the release on probation and starts the relaunch helper, which applies it once
    /// this process has exited. True when the helper started and the app should now quit; a refused
    /// package throws <see cref="UpdateException"/>.
    /// </summary>
    internal static async Task<bool> InstallAsync(Release release, Action<int>? progress, CancellationToken token)
    {
        var layout = InstallLayout.Current;
        if (BackendConfig.Current.ManifestUri is not { } feed || layout.StagedPackage(release.Build) is not { } package
            || layout.Payload is not { } payload)
        {
            throw new UpdateException("this copy of QuareLia was not installed to update itself");
        }

        var staging = Path.Combine(Path.GetTempPath(), "quarelia-update-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(package)!);
            await new SimpleWebSource(feed)
                .DownloadReleaseEntry(new NullVelopackLogger(), release.Asset, package, progress ?? (_ => { }), token)
                .ConfigureAwait(false);
            var extracted = VerifyPackageFile(package, release.Build, staging, layout.InstalledManifest, release.Sha256);
            // As for a roll-back: an unsigned installed build (a development copy) holds the package
            // to its own signature.
            var reference = Authenticode.Identity.Of(Authenticode.Inspect(layout.Executable)) is null
                ? Path.Combine(extracted, InstallLayout.ExecutableName)
                : layout.Executable;
            VerifyCodeSignature(extracted, reference);
            using (var assembly = File.OpenRead(Path.Combine(extracted, InstallLayout.AssemblyFileName)))
            {
                if (ReleaseCheck.StampedFloor(assembly) is { } floor && !SystemMeets(floor, null))
                {
                    throw new UpdateException($"build {release.Build} needs {SystemSupport.FloorRequirement(floor)}");
                }
            }

            TryDelete(payload);
            UpdateRollback.CopyDirectory(layout.AppDirectory, payload);
            new UpdateRollback(layout).Arm(release.Build, release.Version, release.Sha256, payload);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or BadImageFormatException)
        {
            TryDelete(package);
            throw new UpdateException($"build {release.Build} could not be staged: {exception.Message}");
        }
        catch
        {
            TryDelete(package);
            throw;
        }
        finally
        {
            TryDelete(staging);
        }

        var job = new Supervisor.RelaunchJob(layout.AppDirectory, [Environment.ProcessId], payload, package, ConfirmationPolls, release.Build);
        // The helper runs from the preserved copy, since the apply replaces the files of this one.
        using var helper = AppRelaunch.StartHelper(Path.Combine(payload, InstallLayout.ExecutableName), Supervisor.Arguments(job), payload);
        if (helper is null)
        {
            new UpdateRollback(layout).ClearProbation();
            TryDelete(package);
            return false;
        }

        return true;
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
