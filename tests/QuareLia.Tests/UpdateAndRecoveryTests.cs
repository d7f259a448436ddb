using System.IO.Compression;
using System.Security.Cryptography;
using QuareLia.Windows.Controller;
using Xunit;

// The floor the hand-made package's assembly (this one) stamps on itself.
[assembly: System.Reflection.AssemblyMetadata("MINIMUM_WINDOWS_VERSION", "10.0.19041")]

namespace QuareLia.Tests;

public sealed class UpdateAndRecoveryTests : IDisposable
{
    private readonly DirectoryInfo folder = Directory.CreateTempSubdirectory("quarelia-update-");
    private readonly InstallLayout layout;
    private readonly UpdateStore store;
    private readonly string payload;
    private readonly string package;

    public UpdateAndRecoveryTests()
    {
        // A Velopack install as the helpers see it: <root>/current holds the app, <root>/Update.exe
        // applies packages, and .<root>-update beside it holds the staged package and the payload.
        var current = Directory.CreateDirectory(Path.Combine(folder.FullName, "QuareLia", "current")).FullName;
        File.WriteAllText(Path.Combine(current, "sq.version"), Nuspec("1.0.0-b.1"));
        layout = new InstallLayout(current);
        store = new UpdateStore(Path.Combine(folder.FullName, "update.json"), "test-" + Guid.NewGuid().ToString("N"));
        payload = Directory.CreateDirectory(layout.Payload).FullName;
        package = layout.StagedPackage(2);
        File.WriteAllText(package, "package bytes");
    }

    public void Dispose() => folder.Delete(recursive: true);

    [Fact]
    public void AReleasePackageIsCheckedForItsBuildIdentityHashAndFloor()
    {
        var release = Path.Combine(folder.FullName, "release.nupkg");
        using (var archive = ZipFile.Open(release, ZipArchiveMode.Create))
        {
            Add(archive, "QuareLia.nuspec", System.Text.Encoding.UTF8.GetBytes(Nuspec("1.0.1-b.2")));
            archive.CreateEntryFromFile(typeof(UpdateAndRecoveryTests).Assembly.Location, "lib/app/QuareLia.dll");
            Add(archive, "lib/app/QuareLia.exe", [1, 2, 3]);
        }

        var sha = Sha256(release);
        var extracted = AppUpdater.VerifyPackageFile(release, 2, Path.Combine(folder.FullName, "staging"), layout.InstalledManifest, sha);
        Assert.True(File.Exists(Path.Combine(extracted, "QuareLia.dll")));

        Assert.Contains("not build 3", Assert.Single(ReleaseCheck.Problems(release, 3, installedManifest: layout.InstalledManifest)));
        Assert.Throws<AppUpdater.UpdateException>(() =>
            AppUpdater.VerifyPackageFile(release, 2, Path.Combine(folder.FullName, "staging2"), null, new string('0', 64)));
        var otherApp = Path.Combine(folder.FullName, "other.version");
        File.WriteAllText(otherApp, Nuspec("1.0.0-b.1").Replace("<id>QuareLia</id>", "<id>Other</id>"));
        Assert.Contains("id", Assert.Single(ReleaseCheck.Problems(release, 2, installedManifest: otherApp)));

        // The manifest may not offer the build to a Windows older than the floor it stamps on itself.
        Assert.Single(ReleaseCheck.FloorProblems(release, "10.0.17763"));
        Assert.Empty(ReleaseCheck.FloorProblems(release, "10.0.19041"));
        Assert.Null(PackageManifest.Parse(System.Text.Encoding.UTF8.GetBytes(Nuspec("1.0.1-b.2").Replace("</metadata>", "<id>Twice</id></metadata>"))));
    }

    private static string Nuspec(string version) =>
        "<?xml version=\"1.0\"?><package xmlns=\"http://schemas.microsoft.com/packaging/2012/06/nuspec.xsd\"><metadata>" +
        $"<id>QuareLia</id><version>{version}</version><mainExe>QuareLia.exe</mainExe><channel>win</channel><os>win</os>" +
        "</metadata></package>";

    private static void Add(ZipArchive archive, string name, byte[] bytes)
    {
        using var entry = archive.CreateEntry(name).Open();
        entry.Write(bytes);
    }

    private static string Sha256(string file) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)));
}
