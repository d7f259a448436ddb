using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using PIIMasker;
using QuareLia.Windows.Controller;
using Xunit;

namespace QuareLia.Tests;

/// <summary>The privacy model's probation and rollback over the app's update store
/// (<see cref="UpdateStore.ModelRecords"/>, as MaskerFactory.Rollback builds it), with the
/// PIIMasker stand-in's installer and filter.</summary>
// The privacy model's store is process-wide, so the classes that install, roll back or mask with it run one at a time.
[Collection("Privacy model")]
public sealed class PrivacyMaskingTests : IDisposable
{
    private const string NewVersion = "2026.11.0";
    private readonly string dir = Path.Combine(Path.GetTempPath(), "quarelia-privacy-" + Guid.NewGuid().ToString("N"));
    private readonly string scope = "test-" + Guid.NewGuid().ToString("N")[..8];
    private string Root => Path.Combine(dir, "models");
    private UpdateStore Store() => new(Path.Combine(dir, UpdateStore.FileName(scope)), scope);
    private ModelRollback Rollback() => new(Root, new UpdateStore.ModelRecords(Store()), UpdateStore.ModelRecords.Keys);

    public void Dispose()
    {
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    [Fact]
    public async Task AModelThatFailsItsProbeIsRolledBackAndRefusedFromThenOn()
    {
        var current = await InstallShippedAsync();
        // The update misses phone numbers: its manifest lists no PHONE_NUMBER label.
        var update = await InstallAsync(NewVersion, ["NAME", "EMAIL_ADDRESS", "ADDRESS", "DATE_OF_BIRTH", "SOCIAL_SECURITY_NUMBER"]);
        Assert.True(update.Installed);

        Rollback().Arm(NewVersion, current);
        var verdict = await Rollback().VerifyAsync(ProbeAsync, CancellationToken.None);

        Assert.Equal(ModelRollback.Verdict.RolledBack, verdict);
        Assert.Equal(Path.Combine(Root, current), ModelStore.ResolvePromoted(Root));
        Assert.False(Directory.Exists(Path.Combine(Root, NewVersion)));
        Assert.False(Rollback().IsPending);
        Assert.Contains(NewVersion, Rollback().BlockedVersions);
        Assert.Contains(NewVersion, Store().Read(UpdateStore.ModelFailedVersionsKey)!.ToString());
        // A later unforced pass does not fetch the refused version again.
        Assert.False((await InstallAsync(NewVersion, ["NAME"], Rollback().BlockedVersions)).Installed);
    }

    [Fact]
    public async Task AModelThatPassesItsProbeStaysAndItsProbationEnds()
    {
        var current = await InstallShippedAsync();
        await InstallAsync(NewVersion, ["NAME", "EMAIL_ADDRESS", "PHONE_NUMBER", "ADDRESS", "DATE_OF_BIRTH", "SOCIAL_SECURITY_NUMBER"]);
        Rollback().Arm(NewVersion, current);

        Assert.True(Rollback().IsPending);
        Assert.Equal(ModelRollback.Verdict.Passed, await Rollback().VerifyAsync(ProbeAsync, CancellationToken.None));
        Assert.False(Rollback().IsPending);
        Assert.Equal(Path.Combine(Root, NewVersion), ModelStore.ResolvePromoted(Root));
        Assert.Empty(Rollback().BlockedVersions);
    }

    [Fact]
    public async Task AProbationStillOpenAtTheSecondLaunchRollsBack()
    {
        var current = await InstallShippedAsync();
        await InstallAsync(NewVersion, ["NAME"]);
        Rollback().Arm(NewVersion, current);

        // The first launch on probation proceeds and leaves the probe to run; the app dying before
        // the probe finished shows at the next launch.
        Assert.Equal(ModelRollback.LaunchOutcome.Proceed, Rollback().ResolveAtLaunch());
        Assert.Equal(ModelRollback.LaunchOutcome.RolledBack, Rollback().ResolveAtLaunch());
        Assert.Equal(Path.Combine(Root, current), ModelStore.ResolvePromoted(Root));
        Assert.Contains(NewVersion, Rollback().BlockedVersions);
    }

    /// <summary>What MaskerFactory.ProbeAsync does: a filter over the directory, probed.</summary>
    private static async Task<ModelProbeResult> ProbeAsync(string directory, CancellationToken token)
    {
        var version = Path.GetFileName(directory);
        var pin = ModelPin.Known.FirstOrDefault(pin => pin.Version == version) ?? new ModelPin(version, "", 0);
        using var filter = new PrivacyFilter(directory, pin, MaskerConfig.Default, new MaskerLogging(), TimeSpan.FromSeconds(30));
        return await filter.ProbeAsync(token);
    }

    /// <summary>Installs the stand-in model shipped in stubs/PIIMasker/dist under the current pin.</summary>
    private async Task<string> InstallShippedAsync()
    {
        var repository = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(repository.FullName, "stubs", "PIIMasker")))
            repository = repository.Parent!;
        var pin = ModelPin.Current;
        var archive = Path.Combine(repository.FullName, "stubs", "PIIMasker", "dist", "models", "gliner",
            $"gliner-pii-{pin.Version}-{pin.ArchiveSha256[..12]}.tar.gz");
        var outcome = await new ModelInstaller(Root, pin.WithSourceUri(new Uri(archive)), new HttpClient())
            .EnsureLatestAsync(false, new HashSet<string>(), _ => { }, CancellationToken.None);
        Assert.True(outcome.Installed);
        return pin.Version;
    }

    /// <summary>Packs a model of <paramref name="labels"/> and installs it under its own pin.</summary>
    private async Task<ModelInstaller.Outcome> InstallAsync(string version, string[] labels, IReadOnlySet<string>? blocked = null)
    {
        Directory.CreateDirectory(dir);
        var archive = Path.Combine(dir, version + ".tar.gz");
        var manifest = $"{{\"version\":\"{version}\",\"labels\":[{string.Join(",", labels.Select(label => $"\"{label}\""))}],\"files\":[]}}";
        await using (var file = File.Create(archive))
        await using (var gzip = new GZipStream(file, CompressionLevel.Fastest))
        await using (var tar = new TarWriter(gzip))
            await tar.WriteEntryAsync(new PaxTarEntry(TarEntryType.RegularFile, "manifest.json")
                { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(manifest)) });
        var bytes = await File.ReadAllBytesAsync(archive);
        var pin = new ModelPin(version, Convert.ToHexStringLower(SHA256.HashData(bytes)), bytes.Length, new Uri(archive));
        return await new ModelInstaller(Root, pin, new HttpClient())
            .EnsureLatestAsync(false, blocked ?? new HashSet<string>(), _ => { }, CancellationToken.None);
    }
}
