using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using QuareLia.Windows.Controller;
using Xunit;

// The floor the hand-made package's assembly (this one) stamps on itself.
[assembly: System.Reflection.AssemblyMetadata("MINIMUM_WINDOWS_VERSION", "10.0.19041")]

namespace QuareLia.Tests;

// The privacy model's store is process-wide, so the classes that install, roll back or mask with it run one at a time.
[Collection("Privacy model")]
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
    public void EachHelperModeParsesFromItsOwnArguments()
    {
        var relaunch = new Supervisor.RelaunchJob(layout.AppDirectory, [41, 42], payload, package, 3, 2);
        Assert.Equal(new Supervisor.Mode.Relaunch(relaunch), Supervisor.Parse(Supervisor.Arguments(relaunch)));

        var crash = CrashWatchdog.Job(12, 99, Path.Combine(folder.FullName, "clean"), Path.Combine(folder.FullName, "attempts"),
            layout.AppDirectory, null, 0, beat: Heartbeat.PathFor(12), hangRecord: Path.Combine(folder.FullName, "hang"));
        Assert.Equal(new Supervisor.Mode.CrashWatch(crash), Supervisor.Parse(Supervisor.Arguments(crash)));

        Assert.Equal((layout.AppDirectory, 7), RollbackRunner.RollbackTarget(RollbackRunner.RollbackArguments(layout.AppDirectory, 7)));

        // A relative location, or a package that is not a .nupkg, rejects the whole job.
        Assert.Null(Supervisor.Parse(Supervisor.Arguments(relaunch with { App = "QuareLia/current" })));
        Assert.Null(Supervisor.Parse(Supervisor.Arguments(relaunch with { Package = payload })));
        Assert.Null(Supervisor.Parse(["--supervise-crash", "--pid", "0"]));
        Assert.Null(Supervisor.Parse(["--something-else"]));
    }

    [Fact]
    public void AStagedUpdateIsAppliedAndTheNewBuildRelaunched()
    {
        WriteUpdater(succeeds: true);
        ArmBuild2();
        var host = new RecordingHost(store);
        host.OnLaunch = app =>
        {
            // The relaunched build comes up and says so, as Program.Main does at launch.
            host.Running = true;
            new UpdateRollback(new InstallLayout(app), store).ResolveAtLaunch(2);
        };

        Supervisor.Run(RelaunchMode(), Fast, host);

        Assert.Equal([layout.AppDirectory], host.Launched);
        Assert.Empty(host.RolledBack);
        var update = new UpdateRollback(layout, store);
        Assert.Equal(2, update.InstalledBuild);
        Assert.False(File.Exists(package));
        Assert.True(update.Current is { Build: 2, Launched: true });
    }

    [Fact]
    public void AFailedApplyRelaunchesTheInstalledBuildAndIsNotOfferedAgain()
    {
        WriteUpdater(succeeds: false);
        var sha = ArmBuild2();
        var host = new RecordingHost(store);
        host.OnLaunch = _ => host.Running = true;

        Supervisor.Run(RelaunchMode(), Fast, host);

        Assert.Equal([layout.AppDirectory], host.Launched);
        Assert.Empty(host.RolledBack);
        var update = new UpdateRollback(layout, store);
        Assert.Equal(1, update.InstalledBuild);
        Assert.False(update.IsPending);
        Assert.False(File.Exists(package));
        Assert.Equal(UpdateCheckPolicy.OfferAfterCheck.None,
            UpdateCheckPolicy.OfferAfter((2, sha.ToUpperInvariant()), false, update.Withdrawn(2), null));
    }

    [Fact]
    public void AnAppliedBuildThatNeverComesUpIsRolledBack()
    {
        WriteUpdater(succeeds: true);
        ArmBuild2();
        var host = new RecordingHost(store);

        Supervisor.Run(RelaunchMode(), Fast, host);

        Assert.Equal(Fast.RelaunchAttempts, host.Launched.Count);
        Assert.Equal([(payload, 2)], host.RolledBack);
    }

    [Fact]
    public void ACrashIsRelaunchedAndACleanExitIsNot()
    {
        var attempts = Path.Combine(folder.FullName, "attempts");
        var clean = Path.Combine(folder.FullName, "clean");
        var host = new RecordingHost(store);

        Supervisor.Run(CrashMode(ExitingChild(3), clean, attempts), Fast, host);
        Assert.Equal([layout.AppDirectory], host.Launched);
        Assert.Single(File.ReadAllLines(attempts));

        File.WriteAllText(clean, "");
        Supervisor.Run(CrashMode(ExitingChild(3), clean, attempts), Fast, host);
        Assert.Single(host.Launched);
        Assert.False(File.Exists(clean));
    }

    [Fact]
    public void ACrashStormStopsRelaunchingAndRollsBackTheBuildOnProbation()
    {
        var attempts = Path.Combine(folder.FullName, "attempts");
        var host = new RecordingHost(store);
        File.WriteAllLines(attempts, [$"{host.Now - 30}", $"{host.Now - 20}", $"{host.Now - 10}"]);
        new UpdateRollback(layout, store).Arm(2, "1.0.1-b.2", "00", payload);

        Supervisor.Run(CrashMode(ExitingChild(3), Path.Combine(folder.FullName, "clean"), attempts, payload, build: 2), Fast, host);

        Assert.Empty(host.Launched);
        Assert.Equal([(payload, 2)], host.RolledBack);
        Assert.Equal(4, File.ReadAllLines(attempts).Length);
    }

    [Fact]
    public void ABuildOnProbationThatKeptCrashingIsRolledBackAtLaunch()
    {
        var update = new UpdateRollback(layout, store);
        update.Arm(7, "1.0.6-b.7", "00", payload);
        Assert.Equal(UpdateRollback.LaunchOutcome.Proceed, update.ResolveAtLaunch(7));
        for (var crash = 0; crash < UpdateRollback.FailureLimit; crash++)
            update.RecordProbationCrash(7);

        var decision = RollbackRunner.ResolveLaunch(layout, 7, Path.Combine(folder.FullName, "models"), store);
        Assert.Equal(new RollbackRunner.LaunchDecision.RollBackApp(payload, layout.AppDirectory, 7), decision);

        // The started helper rolls back and relaunches, so this process stops; when it cannot be
        // started, probation is dropped and this build starts after all.
        var dropped = 0;
        Assert.False(RollbackRunner.ProceedsToApp(decision, (_, _, _) => true, () => dropped++));
        Assert.Equal(0, dropped);
        Assert.True(RollbackRunner.ProceedsToApp(decision, (_, _, _) => false, () => dropped++));
        Assert.Equal(1, dropped);
    }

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

    [Fact]
    public async Task TheJudgeModelInstallsWithThePinnedHashAndRefusesAnotherAsync()
    {
        var source = Directory.CreateDirectory(Path.Combine(folder.FullName, "manifest", "models", "judge")).FullName;
        var gguf = Path.Combine(source, "judge-test.gguf");
        File.WriteAllBytes(gguf, RandomNumberGenerator.GetBytes(4096));
        var root = Path.Combine(folder.FullName, "judge");
        var pin = new JudgeModelPin("test", "judge-test.gguf", Sha256(gguf).ToUpperInvariant(), 4096);

        var refusing = new JudgeModelInstaller(root, pin with { Sha256 = new string('0', 64) }, new Uri(gguf));
        var refused = await Assert.ThrowsAsync<PIIMasker.ModelInstaller.InstallException>(() =>
            refusing.EnsureInstalledAsync(false, _ => { }, CancellationToken.None));
        Assert.Equal(PIIMasker.ModelInstaller.FailureKind.IntegrityMismatch, refused.Kind);
        Assert.Empty(Directory.EnumerateFileSystemEntries(root));

        var progress = new List<double>();
        Assert.True(await new JudgeModelInstaller(root, pin, new Uri(gguf)).EnsureInstalledAsync(false, progress.Add, CancellationToken.None));
        Assert.Equal(Path.Combine(root, "test", JudgeModelStore.FileName), JudgeModelStore.InstalledModelPath(root, pin));
        Assert.Equal(1.0, progress[^1]);
        Assert.False(await new JudgeModelInstaller(root, pin, new Uri(gguf)).EnsureInstalledAsync(false, _ => { }, CancellationToken.None));
    }

    [Fact]
    public async Task ThePrivacyModelInstallsFromTheManifestOriginAsync()
    {
        var repository = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(repository.FullName, "stubs", "PIIMasker", "dist")))
            repository = repository.Parent!;
        await using var server = await QuareLia.Stubs.Backend.BackendStub.StartAsync(manifestDir: Path.Combine(repository.FullName, "stubs", "PIIMasker", "dist"));
        var client = DistAccess.CreateClient();
        var root = Path.Combine(folder.FullName, "gliner");
        var pin = PIIMasker.ModelPin.Current.WithSourceUri(
            new Uri(server.ManifestUri, "models/gliner/" + QuareLia.Windows.LLM.MaskerFactory.ArchiveName(PIIMasker.ModelPin.Current)));
        var install = new ModelInstall(
            pinSource: () => pin,
            installerFactory: pinned => new PIIMasker.ModelInstaller(root, pinned, client),
            hostRefuses: token => DistAccess.HostRefusesAsync(server.ManifestUri, client, token));

        await install.StartAsync();

        Assert.Equal(ModelInstall.Phase.Complete, install.CurrentPhase);
        Assert.Null(install.CurrentFailure);
        Assert.Equal(100, install.ProgressPercent);
        Assert.True(PIIMasker.ModelInstaller.IsCompleteModelDir(new PIIMasker.ModelInstaller(root, pin, client).CurrentModelDir!));
    }

    private static readonly Supervisor.Timings Fast = new()
    {
        ExitPolls = 1,
        ExitPoll = TimeSpan.Zero,
        RelaunchRetry = TimeSpan.Zero,
        RelaunchAttempts = 2,
        SupervisePoll = TimeSpan.Zero,
        CrashPoll = TimeSpan.FromMilliseconds(50),
    };

    private Supervisor.Mode RelaunchMode()
        => Supervisor.Parse(Supervisor.Arguments(new Supervisor.RelaunchJob(layout.AppDirectory, [], payload, package, 2, 2)));

    private Supervisor.Mode CrashMode(int pid, string clean, string attempts, string? payloadPath = null, int build = 0)
        => Supervisor.Parse(Supervisor.Arguments(CrashWatchdog.Job(pid, 0, clean, attempts, layout.AppDirectory, payloadPath, build, minimumLifetime: 0)));

    private static int ExitingChild(int code)
        => Process.Start("/bin/sh", ["-c", $"sleep 0.2; exit {code}"])!.Id;

    /// <summary>Build 2 staged and on probation, as AppUpdater leaves it before the handoff; returns the package's hash.</summary>
    private string ArmBuild2()
    {
        var sha = Sha256(package);
        new UpdateRollback(layout, store).Arm(2, "1.0.1-b.2", sha, payload);
        return sha;
    }

    /// <summary>Update.exe as a script: "apply" installs build 2's manifest, or fails.</summary>
    private void WriteUpdater(bool succeeds)
    {
        File.WriteAllText(Path.Combine(layout.Root, "next.version"), Nuspec("1.0.1-b.2"));
        File.WriteAllText(layout.Updater, succeeds
            ? "#!/bin/sh\n[ \"$1\" = apply ] && cp next.version current/sq.version\n"
            : "#!/bin/sh\nexit 1\n");
        File.SetUnixFileMode(layout.Updater, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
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

    private sealed class RecordingHost(UpdateStore store) : Supervisor.Host(store)
    {
        internal List<string> Launched { get; } = [];
        internal List<(string, int)> RolledBack { get; } = [];
        internal bool Running { get; set; }
        internal Action<string>? OnLaunch { get; set; }

        internal override bool AppIsRunning(string app) => Running;

        internal override void Launch(string app)
        {
            Launched.Add(app);
            OnLaunch?.Invoke(app);
        }

        internal override bool RollBack(string payload, string app, int build)
        {
            RolledBack.Add((payload, build));
            return true;
        }

        internal override void Log(string message, bool error = false)
        {
        }

        internal override long Now => 1_000_000;
    }
}
