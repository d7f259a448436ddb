using System.Diagnostics;
using System.Globalization;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Controller;

/// <summary>
/// Guarded roll-back of the installed app when a newly installed build fails at launch.
/// </summary>
internal static class RollbackRunner
{
    /// <summary>The helper mode; takes the crashed app's canonical path and build, then relaunches it.</summary>
    internal const string RollbackFlag = "--rollback";

    /// <summary>What crashed. A roll-back never moves an app to a different build than probation can undo.</summary>
    internal const string FailedBuildFlag = "--failed-build";

    internal enum Outcome { RolledBack, NothingDone, AlreadyUnderWay }

    /// <summary>
    /// The distinct exit for "nothing to do because a roll-back helper is already running", so the
    /// caller can stand by instead of crash-looping.
    /// </summary>
    internal const int AlreadyUnderWayExitCode = 0x4255_5359;

    internal const int NotAHelperExitCode = 4;

    /// <summary>
    /// Restoring a damaged payload renames the install away and the copy back. Those names must never
    /// be mistaken for version folders.
    /// </summary>
    private const string RestoringPrefix = ".restoring-";

    private const string FailedPrefix = ".failed-";

    internal static int ExitCodeFor(Outcome outcome) =>
        outcome == Outcome.AlreadyUnderWay ? AlreadyUnderWayExitCode : 0;

    /// <summary>
    /// The launch decision: proceed with normal launch, spawn the recovery helper against the
    /// current install, or stand by because a helper is already running against it.
    /// </summary>
    internal abstract record LaunchDecision
    {
        internal sealed record Proceed : LaunchDecision;

        internal sealed record RollBackApp(string Payload, string Canonical, int Build) : LaunchDecision;

        /// <summary>Do nothing, so the exit stays 0.</summary>
        internal sealed record StandBy : LaunchDecision;
    }

    /// <summary>
    /// Whether a helper is already at work on this install: a handoff that has not finished, or a
    /// roll-back already underway. One read of the two locks, for the relaunch decision alone; the
    /// roll-back path takes its own lock and treats a held lock as an outcome. The handoff lock is
    /// tested first.
    /// </summary>
    internal static bool HelperAtWork(string? scope = null) =>
        HelperLock.IsHeld("handoff", scope)
        || HelperLock.IsHeld("rollback", scope);

    internal static string[] RollbackArguments(string canonical, int build) =>
    [
        RollbackFlag, canonical, FailedBuildFlag,
        build.ToString(CultureInfo.InvariantCulture),
    ];

    /// <summary>
    /// The crashed app's canonical path and build, when this process is the roll-back helper;
    /// otherwise null. A third argument that is not a build is not the helper's protocol.
    /// </summary>
    internal static (string Canonical, int Build)? RollbackTarget(string[] arguments)
    {
        if (arguments.Length < 2 || arguments[0] != RollbackFlag) return null;
        var requested = arguments[1];
        if (!InstallLayout.IsHelperLocation(requested)) return null;
        var index = Array.IndexOf(arguments, FailedBuildFlag);
        // NumberStyles.None parses invariant digits with no sign.
        if (index < 0 || index + 1 >= arguments.Length
            || !int.TryParse(arguments[index + 1], NumberStyles.None, CultureInfo.InvariantCulture,
                out var build))
            return null;
        return (InstallLayout.Normalize(requested), build);
    }

    internal static LaunchDecision ResolveLaunch(InstallLayout? layout = null, int? build = null,
        string? modelRoot = null, UpdateStore? store = null, string? scope = null)
    {
        // The helper locks are scoped like the store unless a scope is given.
        var resolved = scope ?? store?.Scope;
        // The helper check comes before anything reads the store, so a running helper never races
        // this launch's probation bookkeeping.
        if (HelperAtWork(resolved)) return new LaunchDecision.StandBy();
        try
        {
            var storage = store ?? UpdateStore.Default;
            if (MaskerFactory.Rollback(modelRoot, storage).ResolveAtLaunch() is PIIMasker.ModelRollback.LaunchOutcome.RolledBack)
            {
                // Model and app rolling back at one launch is one incident, so the app build does
                // not also count against itself and roll back.
                DevelopmentDiagnostics.ErrorLineFor("update",
                    "model rolled back at launch; not counting this launch against the app build");
                return new LaunchDecision.Proceed();
            }
            var current = layout ?? InstallLayout.Current;
            var rollback = new UpdateRollback(current, storage);
            // A roll-back is chosen only when probation says so and a payload path is recorded;
            // without a payload there is nothing to restore, so the launch proceeds.
            return rollback.ResolveAtLaunch(build ?? AppUpdater.BundleBuild) is UpdateRollback.LaunchOutcome.RollBack
                && rollback.PayloadPath is { } payload
                ? new LaunchDecision.RollBackApp(payload, current.AppDirectory, build ?? AppUpdater.BundleBuild)
                : new LaunchDecision.Proceed();
        }
        catch (UpdateStore.UnavailableException)
        {
            // An unreadable store is not a crash. Launch normally.
            return new LaunchDecision.Proceed();
        }
    }

    /// <summary>
    /// Carries out <paramref name="decision"/>; true when this process should proceed to launch the
    /// app. <paramref name="launchRollback"/> is true only once the spawn in fact started, and
    /// <paramref name="dropProbation"/> runs only when it did not.
    /// </summary>
    internal static bool ProceedsToApp(LaunchDecision decision, Func<string, string, int, bool> launchRollback,
        Action dropProbation)
    {
        switch (decision)
        {
            case LaunchDecision.StandBy:
                // Stand by means doing nothing at all.
                return false;
            case LaunchDecision.RollBackApp(var payload, var canonical, var build):
                // A started helper does the roll-back and relaunch, so this process must not also
                // launch the app.
                if (launchRollback(payload, canonical, build)) return false;
                DevelopmentDiagnostics.ErrorLineFor("update",
                    "the rollback executor could not be started; starting this build anyway");
                // Probation is dropped so that starting this build after a failed spawn is not
                // counted as a failure at the next launch.
                dropProbation();
                return true;
            default:
                return true;
        }
    }

    internal static Outcome PerformRollback(string canonical, int expectedBuild,
        string? payload = null, UpdateStore? store = null,
        Action<string, string>? verifySignature = null, Action<string, string>? restore = null,
        Func<string, bool>? relaunch = null, string? scope = null)
    {
        // The default relaunch tries the handoff first and starts the app directly only when the
        // handoff could not be spawned.
        relaunch ??= target => AppRelaunch.SpawnHandoff(target) || AppRelaunch.StartApp(target);

        bool restored;
        // The lock covers only the restore; clearing crash state and relaunching happen after it
        // is released.
        using (var rollbackLock = HelperLock.TryTake("rollback", scope ?? store?.Scope))
        {
            if (rollbackLock is null)
            {
                DevelopmentDiagnostics.NoticeLineFor("update",
                    "a rollback is already under way; leaving it to finish");
                return Outcome.AlreadyUnderWay;
            }
            restored = RollBack(canonical, expectedBuild, payload, store,
                verifySignature ?? VerifyPayloadSignature,
                restore ?? ((from, to) => RestorePayload(from, to)));
        }

        // Crash state is cleared only after a successful restore; after an abandoned roll-back it
        // stays as evidence.
        if (restored)
        {
            // The crash watchdog's state files go once the previous build is back.
            var files = CrashWatchdog.StateFiles(Path.GetTempPath(), scope ?? store?.Scope ?? AppURLScheme.Current);
            foreach (var file in files)
                AppUpdater.TryDelete(file);
        }
        // The app is relaunched even when nothing was restored, so the user is never left with no
        // running app.
        if (!relaunch(canonical))
            DevelopmentDiagnostics.ErrorLineFor("update",
                $"nothing could be started from {canonical} after the rollback");
        return restored ? Outcome.RolledBack : Outcome.NothingDone;
    }

    /// <summary>
    /// Restores the previous build from its preserved payload and records the failed build. Every
    /// question to the store is wrapped: an unreadable record abandons the roll-back rather than
    /// overwriting or guessing.
    /// </summary>
    private static bool RollBack(string canonical, int expectedBuild, string? payload,
        UpdateStore? store, Action<string, string> verifySignature, Action<string, string> restore)
    {
        payload = InstallLayout.Normalize(payload ?? InstallLayout.Current.AppDirectory);
        var rollback = new UpdateRollback(new InstallLayout(canonical), store);
        bool Abandon(string reason)
        {
            DevelopmentDiagnostics.ErrorLineFor("update", $"{reason}; abandoning probation");
            try { rollback.ClearProbation(); }
            catch (UpdateStore.UnavailableException) { }
            return false;
        }

        int build;
        string version;
        try
        {
            // Only the payload the store records for this install is trusted.
            if (!InstallLayout.SamePath(payload, rollback.PayloadPath))
                return Abandon($"{payload} is not {canonical}'s payload");
            // No probation means there is nothing to roll back. Probation is not cleared here,
            // since there is none to clear.
            if (rollback.ProbationBuild is not { } recordedBuild) return false;
            // A mismatch means the failure belongs to a different build than the one on probation,
            // so this roll-back is refused and probation is left for that build.
            if (recordedBuild != expectedBuild)
            {
                DevelopmentDiagnostics.ErrorLineFor("update",
                    $"refusing rollback: probation is for build {recordedBuild}, the failure was build {expectedBuild}");
                return false;
            }
            build = recordedBuild;
            // Version falls back from the store, to the executable's product version, to the build
            // number itself, e.g. "512".
            version = rollback.Current?.Version ?? MarketingVersion(canonical)
                      ?? build.ToString(CultureInfo.InvariantCulture);
        }
        catch (UpdateStore.UnavailableException problem)
        {
            return Abandon($"the update state is unreadable: {problem.Message}");
        }

        // The preserved payload is trusted only after proving the same publisher as the canonical folder,
        // and is then copied over that folder.
        try
        {
            verifySignature(payload, canonical);
            restore(payload, canonical);
        }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException
                                            or AppUpdater.UpdateException or InvalidOperationException)
        {
            return Abandon($"rollback refused: {problem.Message}");
        }

        try
        {
            // Recording happens only after the restore succeeded; a failure to record still counts
            // as rolled back, because the files are already restored.
            rollback.RecordFailure(build, version);
        }
        catch (UpdateStore.UnavailableException problem)
        {
            DevelopmentDiagnostics.ErrorLineFor("update",
                $"rolled back build {build} but could not record it: {problem.Message}");
            return true;
        }
        DevelopmentDiagnostics.NoticeLineFor("update", $"rolled back build {build} ({version})");
        return true;
    }

    private static void VerifyPayloadSignature(string payload, string canonical)
    {
        // The installed executable's signer is the reference; when it has none, the payload's own
        // executable stands in.
        var containerTrusted = Path.Combine(canonical, "QuareLia.exe");
        // With an unsigned installed executable the check compares the payload with itself, so
        // only the payload's own signature is checked.
        if (Authenticode.Identity.Of(Authenticode.Inspect(containerTrusted)) is null)
        {
            containerTrusted = Path.Combine(payload, "QuareLia.exe");
        }
        AppUpdater.VerifyCodeSignature(payload, containerTrusted);
    }

    internal static bool IsSwapLeftover(string name) =>
        name.StartsWith(RestoringPrefix, StringComparison.OrdinalIgnoreCase)
        || name.StartsWith(FailedPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Puts an install container back: the given payload directory becomes the canonical folder and
    /// the damaged container is set aside and removed.
    /// The replacement is copied <em>before</em> anything is renamed away, so the old container
    /// stays in place until the new one is complete.
    /// </summary>
    internal static void RestorePayload(string payload, string canonical, TimeSpan? patience = null)
    {
        var parent = Path.GetDirectoryName(canonical)
                     ?? throw new InvalidOperationException($"{canonical} has no parent to restore beside");
        // The staging and failed names share one nonce. The aside name gets its own nonce because
        // it must differ from staging.
        var nonce = Guid.NewGuid().ToString("N");
        var staging = Path.Combine(parent, RestoringPrefix + nonce);
        // Staging and aside both carry the restoring prefix, so IsSwapLeftover matches them if
        // either is left behind.
        var aside = Path.Combine(parent, RestoringPrefix + Guid.NewGuid().ToString("N"));
        var failed = Path.Combine(parent, FailedPrefix + nonce);

        // Stage the replacement next to the install, and only then rename the old one away: a
        // failed copy costs a staging directory, not the previous build.
        try
        {
            UpdateRollback.CopyDirectory(payload, staging);
            // The staged copy is renamed once more before the install is touched, so an
            // interrupted copy is never mistaken for the final aside copy.
            MoveWithRetry(staging, aside, TimeSpan.FromSeconds(60));
        }
        catch
        {
            AppUpdater.TryDelete(staging);
            throw;
        }

        try
        {
            // Processes running from the install must exit or be killed first, otherwise Windows
            // refuses to rename the folder.
            ReleaseDirectory(canonical, patience ?? TimeSpan.FromSeconds(10));
            MoveWithRetry(canonical, failed, patience ?? TimeSpan.FromSeconds(10));
        }
        catch
        {
            // The old container is untouched; only the staged copy goes.
            AppUpdater.TryDelete(aside);
            throw;
        }

        try
        {
            MoveWithRetry(aside, canonical, TimeSpan.FromSeconds(30));
        }
        catch
        {
            // The damaged container is put back where it can be; failing that, the staged copy is
            // tried again, and as a last resort the payload is copied into the empty install folder.
            if (TryMove(failed, canonical, TimeSpan.FromSeconds(10)))
            {
                AppUpdater.TryDelete(aside);
                throw;
            }
            if (!TryMove(aside, canonical, TimeSpan.FromSeconds(10)))
            {
                try
                {
                    // At this point the canonical folder is gone. A fresh copy is the last way to
                    // leave an app in place; if that copy fails too, the partial copy is deleted.
                    UpdateRollback.CopyDirectory(payload, canonical);
                }
                catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
                {
                    AppUpdater.TryDelete(canonical);
                    throw;
                }
                AppUpdater.TryDelete(aside);
            }
        }
        // This is reached only when the canonical folder holds a restored build, so the damaged
        // container can go.
        AppUpdater.TryDelete(failed);
    }

    /// <summary>
    /// Moves with retries for the given patience; false when the move still fails.
    /// </summary>
    private static bool TryMove(string from, string to, TimeSpan patience)
    {
        try { MoveWithRetry(from, to, patience); return true; }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Waits for the processes running from the directory to exit; once the patience is spent, ends
    /// the ones that still run from it.
    /// </summary>
    private static void ReleaseDirectory(string directory, TimeSpan patience)
    {
        var watch = Stopwatch.StartNew();
        while (ProcessTable.AnyRunningFrom(ProcessTable.SnapshotAll(), directory, Environment.ProcessId))
        {
            if (watch.Elapsed >= patience)
            {
                // Kill what still holds the install, other than this process, then move.
                foreach (var entry in ProcessTable.SnapshotAll())
                    if (entry.Pid != Environment.ProcessId
                        && ProcessTable.AnyRunningFrom([entry], directory))
                    {
                        try
                        {
                            using var doomed = Process.GetProcessById(entry.Pid);
                            doomed.Kill();
                            doomed.WaitForExit(5000);
                        }
                        catch (Exception problem) when (problem is ArgumentException or InvalidOperationException
                            or System.ComponentModel.Win32Exception) { }
                    }
                // Processes are killed only once and there is no re-check; any process that
                // survives makes the following move time out.
                return;
            }
            Thread.Sleep(250);
        }
    }

    private static void MoveWithRetry(string from, string to, TimeSpan patience)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                Directory.Move(from, to);
                return;
            }
            catch (Exception problem) when (problem is IOException or UnauthorizedAccessException
                                                && watch.Elapsed < patience)
            {
                Thread.Sleep(250);
            }
        }
    }

    private static string? MarketingVersion(string appDirectory)
    {
        var app = Path.Combine(appDirectory, "QuareLia.exe");
        if (!File.Exists(app)) return null;
        // Build metadata after '+' is dropped, so "1.4.2+abc" gives "1.4.2".
        var version = FileVersionInfo.GetVersionInfo(app).ProductVersion?.Split('+')[0];
        return string.IsNullOrEmpty(version) ? null : version;
    }
}
