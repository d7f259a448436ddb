using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace QuareLia.Windows.Controller;

/// <summary>
/// The part of an app update that has to outlive the app.
///
/// A build cannot replace the executable that is running it, so the work that follows an update
/// is done by a helper the new build does not own: this one waits for the app to exit, applies the
/// staged package, relaunches the app, and rolls the update back when the new build never
/// confirms that it came up.
///
/// The second mode in this file watches a running app: it waits for the process to end, restarts
/// it once when it stops beating, and after an unexpected exit either relaunches it or, when the
/// new build keeps dying, puts the previous build back. A clean exit or one ended on purpose is
/// left alone.
/// </summary>
internal static class Supervisor
{
    internal const string RelaunchFlag = "--supervise-relaunch";
    internal const string CrashWatchFlag = "--supervise-crash";

    /// <summary>Exit code the watchdog gives a process it ends because it was frozen.</summary>
    internal const uint HangExitCode = 1213550151u;

    private static bool loggedLockout;

    internal static string[] Arguments(RelaunchJob job) =>
    [
        RelaunchFlag,
        "--app", job.App,
        "--pids", string.Join(',', job.Pids.Select(static pid => pid.ToString(CultureInfo.InvariantCulture))),
        "--payload", job.Payload ?? "",
        "--package", job.Package ?? "",
        "--waits", job.Waits.ToString(CultureInfo.InvariantCulture),
        "--build", job.Build.ToString(CultureInfo.InvariantCulture),
    ];

    internal static string[] Arguments(CrashJob job) =>
    [
        CrashWatchFlag,
        "--pid", job.Pid.ToString(CultureInfo.InvariantCulture),
        "--started", job.Started.ToString(CultureInfo.InvariantCulture),
        "--clean", job.CleanFlag,
        "--attempts", job.Attempts,
        "--app", job.App,
        "--payload", job.Payload ?? "",
        "--minlife", job.MinimumLifetime.ToString(CultureInfo.InvariantCulture),
        "--build", job.Build.ToString(CultureInfo.InvariantCulture),
        "--beat", job.Beat ?? "",
        "--hangrecord", job.HangRecord ?? "",
    ];

    /// <summary>Exit codes that mean the app was ended on purpose rather than crashed.</summary>
    internal static bool WasDeliberatelyKilled(uint? exitCode)
        => exitCode is <= 1 or uint.MaxValue;

    internal static Mode Parse(string[] argv)
    {
        if (argv.Length == 0 || argv[0] is not (RelaunchFlag or CrashWatchFlag))
        {
            return null;
        }

        if (argv[0] == RelaunchFlag)
        {
            var app = BoundedFile("--app");
            var pids = (Value("--pids") ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(static part => int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var pid) ? pid : 0)
                .Where(static pid => pid > 0)
                .ToArray();
            var payload = BoundedFile("--payload");
            var package = BoundedFile("--package");
            var waits = IntValue("--waits");
            var build = IntValue("--build");
            // An argument that is present but not an allowed location rejects the whole job rather
            // than reading as absent, because absent has its own meaning. A package must also be a
            // .nupkg file.
            if (app is null || waits is not { } waitsValue || build is not { } buildValue
                || (HasValue("--payload") && payload is null)
                || (HasValue("--package") && (package is null || !package.EndsWith(".nupkg", StringComparison.OrdinalIgnoreCase))))
            {
                return null;
            }

            return new Mode.Relaunch(new RelaunchJob(app, pids, payload, package, waitsValue, buildValue));
        }

        if (IntValue("--pid") is not { } watchedPid || watchedPid <= 0)
        {
            return null;
        }

        var clean = BoundedPath("--clean");
        var attempts = BoundedPath("--attempts");
        var location = BoundedFile("--app");
        var payloadPath = BoundedFile("--payload");
        var minimumLifetime = IntValue("--minlife");
        var crashedBuild = IntValue("--build");
        var beat = BoundedPath("--beat");
        var hangRecord = BoundedPath("--hangrecord");
        if (location is null || clean is null || attempts is null || minimumLifetime is not { } lifetime
            || crashedBuild is not { } buildBeingRun
            || (HasValue("--payload") && payloadPath is null))
        {
            return null;
        }

        // A missing or malformed start time parses as 0, and that value is passed on to
        // ProcessTable.Watched.Open.
        _ = long.TryParse(Value("--started"), NumberStyles.None, CultureInfo.InvariantCulture, out var started);
        return new Mode.CrashWatch(new CrashJob(watchedPid, started, clean, attempts, location, payloadPath, lifetime, buildBeingRun, beat, hangRecord));

        string Value(string name)
        {
            var index = Array.IndexOf(argv, name);
            return index < 0 || index + 1 >= argv.Length ? null : argv[index + 1];
        }

        // A fully qualified path, normalized; anything else reads as missing.
        string BoundedPath(string name)
        {
            var value = Value(name);
            // Only non-empty, fully qualified paths are accepted. Relative ones would resolve
            // against this helper's working directory.
            return value is not { Length: > 0 } || !Path.IsPathFullyQualified(value) ? null : InstallLayout.Normalize(value);
        }

        // A bounded path that is also a location the helper may act on.
        string BoundedFile(string name)
            => BoundedPath(name) is var path && path is not null && InstallLayout.IsHelperLocation(path)
                ? path
                : null;

        bool HasValue(string name) => Value(name) is { Length: > 0 };

        int? IntValue(string name)
            => int.TryParse(Value(name), NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    /// <summary>The recorded crash times that are still inside the window, oldest lines dropped.</summary>
    internal static long[] PruneAttempts(IEnumerable<string> lines, long now, int window = 120)
        => lines
            .Select(static line => long.TryParse(line.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var at) ? at : (long?)null)
            .OfType<long>()
            .Where(at => at > now - window)
            .ToArray();

    internal static bool IsStorm(IReadOnlyCollection<long> attempts) => attempts.Count > 3;

    /// <summary>Run one supervision job to the end. Never called inside an app, so a crash here has no audience.</summary>
    internal static void Run(Mode mode, Timings timings = null, Host host = null)
    {
        timings ??= new Timings();
        host ??= new Host();
        switch (mode)
        {
            case Mode.Relaunch relaunch:
                RunRelaunch(relaunch.Job, timings, host);
                break;
            case Mode.CrashWatch crashWatch:
                RunCrashWatch(crashWatch.Job, timings, host);
                break;
        }
    }

    private static void RunRelaunch(RelaunchJob job, Timings timings, Host host)
    {
        // Two updates close together can start two of these helpers; only one carries out the
        // handoff, and one that finds the lock taken leaves the work to the other.
        IDisposable hold;
        try
        {
            hold = host.TakeHandoff();
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException
            or WaitHandleCannotBeOpenedException or ArgumentException)
        {
            host.Log($"supervisor: the handoff lock is unavailable ({exception.Message}); going on without it", error: true);
            // When the lock itself cannot be created, the handoff goes ahead unlocked rather than
            // being dropped. Null from TakeHandoff, by contrast, means another helper holds the
            // lock.
            hold = new NoLock();
        }

        if (hold is null)
        {
            host.Log("supervisor: another handoff is under way; leaving it to finish");
            return;
        }

        // With no package to install, the update counts as attempted from the start, so probation
        // watching still runs after the relaunch.
        var attempted = job.Package is null;
        using (hold)
        {
            foreach (var pid in job.Pids)
            {
                // Each wait is bounded at ExitPolls × ExitPoll, which is 40 × 250 ms = 10 s by
                // default. After that the apply goes ahead even if the old process lingers.
                Poll(timings.ExitPolls, timings.ExitPoll, () => !host.ProcessExists(pid));
            }

            Poll(timings.ExitPolls, timings.ExitPoll, () => !host.AppIsRunning(job.App));

            if (job.Package is { } package)
            {
                switch (host.Apply(job.App, package, job.Build, timings.ApplyTimeout))
                {
                    case ApplyOutcome.Applied:
                        AppUpdater.TryDelete(package);
                        attempted = true;
                        break;
                    case ApplyOutcome.Deferred:
                        host.Log(
                            $"supervisor: the update state is unreadable; build {job.Build} stays staged " +
                            "for the next launch",
                            error: true);
                        break;
                    case ApplyOutcome.Rejected:
                        // The package on disk is not the one that was verified; installing it
                        // would install bytes nothing here checked, so the update is given up.
                        host.Log(
                            $"supervisor: the staged package for build {job.Build} is gone or no longer " +
                            "what was verified; dropping it and relaunching the installed build",
                            error: true);
                        host.DropStaged(job.App, package);
                        break;
                    default:
                        host.Log(
                            $"supervisor: build {job.Build} could not be applied; relaunching the installed build",
                            error: true);

                        // The failed apply is recorded against the offered build unless that build is
                        // already installed; the update only counts as attempted when it is.
                        host.AbandonUpdate(job.App, package, job.Build);
                        attempted = host.HoldsBuild(job.App, job.Build);
                        break;
                }
            }
        }

        // Launching is retried up to 12 times, 2.5 s apart by default, and stops as soon as an
        // instance is seen running.
        for (var attempt = 0; attempt < timings.RelaunchAttempts; attempt++)
        {
            if (host.AppIsRunning(job.App))
            {
                break;
            }

            host.Launch(job.App);
            Thread.Sleep(timings.RelaunchRetry);
        }

        if (job.Payload is not { } payload || !attempted)
        {
            return;
        }

        // Give the new build time to confirm its startup; each step re-reads the payload, and
        // once it is no longer on probation there is nothing left to watch.
        for (var poll = 0; poll < Math.Max(1, job.Waits); poll++)
        {
            if (!host.PayloadStillProving(payload, job.Build, job.App))
            {
                return;
            }

            Thread.Sleep(timings.SupervisePoll);
        }

        if (!host.PayloadStillProving(payload, job.Build, job.App))
        {
            return;
        }

        if (host.AppIsRunning(job.App))
        {
            return;
        }

        // The rollback happens only when the build never marked itself launched and nothing is
        // running.
        if (host.HasLaunched(job.Build, job.App))
        {
            // It came up and is gone: the crash watchdog owns that outcome now.
            host.Log($"supervisor: build {job.Build} came up and has since closed; leaving it to the crash watchdog");
            return;
        }

        host.Log($"supervisor: build {job.Build} never confirmed and nothing is running; rolling back");

        if (!host.RollBack(payload, job.App, job.Build))
        {
            host.Log("supervisor: the rollback could not be started; relaunching the installed build", error: true);
            host.Launch(job.App);
        }
    }

    private static void RunCrashWatch(CrashJob job, Timings timings, Host host)
    {
        var supervisorStarted = host.Now;
        // Uptime rather than wall-clock time measures the watch, so a clock change or sleep cannot
        // make the app look frozen; Now is kept only for the recorded crash times.
        var watchedSince = timings.Uptime();
        using var watched = ProcessTable.Watched.Open(job.Pid, job.Started);
        var exitCode = default(uint?);
        if (watched is not null)
        {
            var lastObservation = watchedSince;
            var threshold = watchedSince;
            var hangKilled = false;
            while (!watched.WaitForExit(timings.CrashPoll))
            {
                var now = timings.Uptime();
                // A poll that returns far later than CrashPoll means this helper itself was
                // suspended. The app's silent heartbeat over that gap proves nothing, so judging
                // is put off for FrozenAfterSeconds, which is 60 s by default.
                if (LivenessPolicy.WasPaused(now - lastObservation, timings.CrashPoll))
                {
                    threshold = now + timings.FrozenAfterSeconds * 1000L;
                    host.Log(
                        $"watchdog: this process was paused for {(now - lastObservation) / 1000}s; judging nothing " +
                        $"for {timings.FrozenAfterSeconds}s");
                }

                lastObservation = now;
                // After a kill has been sent, the loop only waits for the exit, so the same hang
                // is never killed twice.
                if (hangKilled || now < threshold)
                {
                    continue;
                }

                var watchedFor = (int)(Math.Max(0, now - watchedSince) / 1000);
                switch (HangKillIfFrozen(job, watched, watchedFor, now, timings, host))
                {
                    case HangOutcome.Restarted:
                        return;
                    case HangOutcome.Ending:
                        hangKilled = true;
                        break;
                }
            }

            exitCode = watched.ExitCode;
        }

        var finished = host.Now;
        // This check must come before the clean flag and deliberate-kill checks. The hang exit
        // code is neither 0, 1 nor uint.MaxValue, but it has to lead to the hang restart and not
        // to crash counting.
        if (exitCode == HangExitCode)
        {
            // The watchdog itself ended this run as frozen; finish that restart.
            FinishHangRestart(job, host);
            return;
        }

        // The app leaves this flag on a normal shutdown. It is consumed here so a later crash does
        // not read as clean.
        if (File.Exists(job.CleanFlag))
        {
            AppUpdater.TryDelete(job.CleanFlag);
            return;
        }

        if (WasDeliberatelyKilled(exitCode))
        {
            host.Log("watchdog: the app was ended on purpose, not crashed; leaving it closed");
            return;
        }

        // This run's death time is added after the stale times are pruned. For example, with now =
        // 1000, times 850 and 900 drop out and 950 stays, leaving [950, 1000].
        var timestamps = PruneAttempts(ReadLines(job.Attempts), finished).Append(finished).ToArray();
        WriteAtomically(job.Attempts, string.Join('\n', timestamps.Select(static at => at.ToString(CultureInfo.InvariantCulture))));

        var payload = job.Payload;
        // The crash count toward rollback applies only while the build is still on probation.
        // Otherwise the failure count stays 0 and only a storm can give up on the build.
        var proved = payload is not null && host.PayloadStillProving(payload, job.Build, job.App);
        var failureCount = proved ? host.RecordProbationCrash(job.App, job.Build) : 0;
        var storm = IsStorm(timestamps);
        // A storm is four or more deaths inside 120 s, counted across builds. Three probation
        // crashes of this build also end the attempt.
        if (storm || failureCount >= 3)
        {
            host.Log(
                storm
                    ? $"watchdog: {timestamps.Length} deaths in two minutes; giving up on this build"
                    : $"watchdog: build {job.Build} has died {failureCount} times since it came up; giving up on it",
                error: true);
            // A build that is not on probation has nothing to roll back to. The watchdog then
            // simply stops and leaves the app closed.
            if (proved && !host.RollBack(job.Payload, job.App, job.Build))
            {
                // During a storm relaunching the same build only makes it worse.
                host.Log("watchdog: the rollback could not be started", error: true);
                if (storm)
                {
                    return;
                }

                // Probation is cleared before relaunching, so the relaunched build is not counted
                // toward the same failed streak again.
                host.ClearProbation(job.App);
                host.Launch(job.App);
            }

            return;
        }

        // A run that died within MinimumLifetime seconds of the watchdog starting is not
        // relaunched, unless a payload is held for rollback.
        if (finished - supervisorStarted < job.MinimumLifetime && job.Payload is null)
        {
            return;
        }

        host.Launch(job.App);
    }

    /// <summary>
    /// Decide whether the watched process is frozen and, if so, end it with the hang exit code
    /// so the restart that follows can be told apart from a crash or a deliberate exit.
    /// </summary>
    private static HangOutcome HangKillIfFrozen(CrashJob job, ProcessTable.Watched watched, int watchedForSeconds, long now, Timings timings, Host host)
    {
        // Without both a beat file and a hang record, the hang restart and its lockout cannot be
        // carried out, so hangs are never judged.
        if (job.Beat is not { } beat || job.HangRecord is not { } record)
        {
            return HangOutcome.NotFrozen;
        }

        // Nothing is judged before the settle window has passed, and only a beat the liveness
        // policy calls frozen can lead to a kill.
        if (watchedForSeconds < timings.HangSettleSeconds)
        {
            return HangOutcome.NotFrozen;
        }

        if (LivenessPolicy.Decide(ReadBeat(beat, job.Pid), now, watchedForSeconds, false, timings.FrozenAfterSeconds, timings.HangSettleSeconds)
            is not LivenessPolicy.Verdict.Frozen)
        {
            return HangOutcome.NotFrozen;
        }

        // A build on probation skips the 30-minute lockout. Its repeated hangs must reach the
        // failure count so the rollback can happen.
        var proved = job.Payload is { } payload && host.PayloadStillProving(payload, job.Build, job.App);
        var lastRestart = long.TryParse(
            ReadLines(record).FirstOrDefault()?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var lastRestartValue)
            ? lastRestartValue
            : (long?)null;
        // Outside probation, a second hang restart within 1800 s of the last one is refused.
        if (!proved && !LivenessPolicy.MayRestart(lastRestart, host.Now, 1800))
        {
            // A hang restart already happened inside the lockout; restarting the same build
            // again would only repeat it, so it is left alone.
            if (!loggedLockout)
            {
                loggedLockout = true;
                host.Log("watchdog: app is frozen again inside the lockout — leaving it alone", error: true);
            }

            return HangOutcome.NotFrozen;
        }

        host.Log("watchdog: app is not responding; restarting it once", error: true);
        watched.Terminate(HangExitCode);

        // The hang exit code comes back only if the kill is what ended the process. That code is
        // what lets the outer loop tell a hang restart apart from a crash.
        if (!watched.WaitForExit(TimeSpan.FromSeconds(5)))
        {
            // The outer wait sees the exit once it happens and finishes the restart then.
            host.Log("watchdog: the frozen app has not ended yet; waiting for it", error: true);
            return HangOutcome.Ending;
        }

        if (watched.ExitCode != HangExitCode)
        {
            // It ended on its own before the kill landed; that exit is not this restart's.
            return HangOutcome.NotFrozen;
        }

        // The restart is finished here, not in the outer path, because the outer path returns
        // early with Restarted.
        FinishHangRestart(job, host);
        return HangOutcome.Restarted;
    }

    /// <summary>
    /// Record a hang restart and launch the app again, or roll the update back when the build on
    /// probation has failed too often.
    /// </summary>
    private static void FinishHangRestart(CrashJob job, Host host)
    {
        if (job.HangRecord is { } record)
        {
            // The time of this restart, which the lockout is measured from.
            WriteAtomically(record, host.Now.ToString(CultureInfo.InvariantCulture));
        }

        if (job.Beat is { } relaunchedBeat)
        {
            // The relaunched app beats afresh; the old beat says nothing about it.
            AppUpdater.TryDelete(relaunchedBeat);
        }

        // A hang counts toward the same failure streak a rollback is judged by.
        if (job.Payload is { } heldPayload && host.PayloadStillProving(heldPayload, job.Build, job.App)
            && host.RecordProbationCrash(job.App, job.Build) >= 3)
        {
            host.Log($"watchdog: build {job.Build} has failed too often since it came up; rolling back", error: true);
            if (host.RollBack(heldPayload, job.App, job.Build))
            {
                return;
            }

            host.Log("watchdog: the rollback could not be started", error: true);
            host.ClearProbation(job.App);
        }

        host.Launch(job.App);
    }

    /// <summary>
    /// Read the heartbeat file while the app may still be writing it; a file that cannot be
    /// opened reads as no beat at all.
    /// </summary>
    private static Beat? ReadBeat(string path, int pid)
    {
        try
        {
            // The share flags let the app keep writing, replacing or deleting the beat file while
            // it is being read. Only the first 64 bytes are decoded.
            using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.ReadWrite | FileShare.Delete);
            var bytes = new byte[64];
            var got = source.Read(bytes);
            return LivenessPolicy.Decode(bytes.AsSpan(0, got), pid);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void Poll(int times, TimeSpan interval, Func<bool> done)
    {
        for (var attempt = 0; attempt < times; attempt++)
        {
            if (done())
            {
                return;
            }

            Thread.Sleep(interval);
        }
    }

    private static string[] ReadLines(string path)
    {
        try
        {
            return File.ReadAllLines(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private static void WriteAtomically(string path, string contents)
    {
        // The file is written to a sibling temp file and then moved over the target. A reader
        // therefore sees either the old list or the whole new one. Any failure leaves the target
        // as it was.
        var temporary = path + ".tmp";
        try
        {
            using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                output.Write(Encoding.UTF8.GetBytes(contents));
                output.Flush(flushToDisk: true);
            }

            UpdateStore.MoveIntoPlace(temporary, path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            AppUpdater.TryDelete(temporary);
        }
    }

    internal abstract record Mode
    {
        internal sealed record Relaunch(RelaunchJob Job) : Mode;

        internal sealed record CrashWatch(CrashJob Job) : Mode;
    }

    internal sealed record RelaunchJob(
        string App,
        IReadOnlyList<int> Pids,
        string Payload,
        string Package,
        int Waits,
        int Build)
    {
        /// <summary>
        /// Pids is compared element by element, because a record would otherwise compare the list
        /// by reference. GetHashCode leaves Pids out, which stays consistent with this equality.
        /// </summary>
        public bool Equals(RelaunchJob other)
            => other is not null && App == other.App && Pids.SequenceEqual(other.Pids) && Payload == other.Payload
                && Package == other.Package && Waits == other.Waits && Build == other.Build;

        public override int GetHashCode() => HashCode.Combine(App, Payload, Package, Waits, Build);
    }

    internal sealed record CrashJob(
        int Pid,
        long Started,
        string CleanFlag,
        string Attempts,
        string App,
        string Payload,
        int MinimumLifetime,
        int Build,
        string Beat = null,
        string HangRecord = null);

    /// <summary>The app's last heartbeat: the uptime, in milliseconds, at which its UI thread last answered.</summary>
    internal sealed record Beat(long At);

    internal enum ApplyOutcome
    {
        Applied,
        Failed,
        Rejected,
        Deferred,
    }

    internal sealed record Timings
    {
        internal TimeSpan ExitPoll { get; init; } = TimeSpan.FromMilliseconds(250);
        internal TimeSpan RelaunchRetry { get; init; } = TimeSpan.FromMilliseconds(2500);
        internal TimeSpan SupervisePoll { get; init; } = TimeSpan.FromSeconds(2);
        internal TimeSpan CrashPoll { get; init; } = TimeSpan.FromSeconds(3);
        internal int ExitPolls { get; init; } = 40;
        internal int RelaunchAttempts { get; init; } = 12;
        internal TimeSpan ApplyTimeout { get; init; } = TimeSpan.FromMinutes(5);

        /// <summary>How long a process must have been watched before it may be judged frozen.</summary>
        internal int HangSettleSeconds { get; init; } = 120;
        internal int FrozenAfterSeconds { get; init; } = 60;

        /// <summary>Uptime — the clock the gap accounting is built on: see Heartbeat.UptimeNow.</summary>
        internal Func<long> Uptime { get; init; } = Heartbeat.UptimeNow;
    }

    internal class Host
    {
        private readonly UpdateStore _store;

        public Host(UpdateStore store = null)
        {
            _store = store;
        }
        internal virtual bool ProcessExists(int pid) => ProcessTable.Exists(pid);

        internal virtual bool AppIsRunning(string app) => ProcessTable.InstanceIsRunning(
            ProcessTable.Snapshot("QuareLia"), app, [System.Environment.ProcessId]);

        internal virtual void Launch(string app) => AppRelaunch.StartApp(app);

        internal virtual bool RollBack(string payload, string app, int build)
            => AppRelaunch.LaunchRollback(payload, app, build);

        internal virtual bool PayloadStillProving(string payload, int build, string app)
        {
            try
            {
                return Directory.Exists(payload)
                    && new UpdateRollback(new InstallLayout(app), _store).ProbationBuild == build;
            }
            catch (UpdateStore.UnavailableException)
            {
                // An unreadable update state is no proof the update is over, so the build is
                // treated as still on probation.
                return true;
            }
        }

        internal virtual ApplyOutcome Apply(string app, string package, int build, TimeSpan timeout)
        {
            try
            {
                return ApplyStaged(app, package, build, timeout);
            }
            catch (Exception exception)
            {
                Log($"supervisor: could not apply build {build}: {exception.Message}", error: true);
                // Any unexpected error counts as Rejected rather than Failed. The caller then
                // drops the package instead of recording a failed apply against the build.
                return ApplyOutcome.Rejected;
            }
        }

        private ApplyOutcome ApplyStaged(string app, string package, int build, TimeSpan timeout)
        {
            var layout = new InstallLayout(app);
            var update = new UpdateRollback(layout, _store);

            // A build that is already installed counts as Applied without rehashing. This keeps a
            // second helper or a repeated handoff from failing.
            if (update.InstalledBuild == build)
            {
                return ApplyOutcome.Applied;
            }

            if (layout.Updater is not { } updaterPath || !File.Exists(updaterPath))
            {
                return ApplyOutcome.Failed;
            }

            // The package is held open across the hash and the apply, so the file that was
            // checked is the file that gets installed.
            string expectedHash;
            FileStream held;
            try
            {
                // The expected hash comes only from the update state, and only when that state
                // names the same build. A package offered for any other build is rejected.
                expectedHash = update.Current is { Build: var current, Package: { } recorded } && current == build
                    ? recorded : null;
            }
            catch (UpdateStore.UnavailableException)
            {
                // The update state is held by another process; the package stays staged.
                return ApplyOutcome.Deferred;
            }

            if (expectedHash is null)
            {
                return ApplyOutcome.Rejected;
            }

            try
            {
                // FileShare.Read keeps the file from being written or replaced while it is open.
                // The package is held through both the hash and the apply.
                held = new FileStream(package, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1 << 20);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return ApplyOutcome.Rejected;
            }

            using (held)
            using (var hash = SHA256.Create())
            {
                if (!string.Equals(Convert.ToHexStringLower(hash.ComputeHash(held)), expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    return ApplyOutcome.Rejected;
                }

                try
                {
                    using var process = AppRelaunch.StartHelper(updaterPath,
                        ["apply", "--package", package, "--norestart", "--silent"], layout.Root);
                    if (process is null)
                    {
                        return ApplyOutcome.Failed;
                    }

                    // When the updater runs past the timeout, its whole process tree is killed, so
                    // no half-finished child is left holding the install.
                    if (!process.WaitForExit(timeout))
                    {
                        process.Kill(entireProcessTree: true);
                        return ApplyOutcome.Failed;
                    }

                    if (process.ExitCode != 0)
                    {
                        return ApplyOutcome.Failed;
                    }
                }
                catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
                    or InvalidOperationException or AggregateException)
                {
                    return ApplyOutcome.Failed;
                }
            }

            // A zero exit code is not enough on its own. Applied requires that the installed build
            // now reads as the one asked for.
            return update.InstalledBuild == build ? ApplyOutcome.Applied : ApplyOutcome.Failed;
        }

        internal virtual void AbandonUpdate(string app, string package, int build)
        {
            var update = new UpdateRollback(new InstallLayout(app), _store);
            if (update.InstalledBuild == build)
            {
                return;
            }

            try
            {
                var version = update.Current?.Version ?? build.ToString(CultureInfo.InvariantCulture);
                update.RecordApplyFailure(build, version);
            }
            catch (UpdateStore.UnavailableException)
            {
                // The update state is held by another process; the failure goes unrecorded and
                // the staged package is removed all the same.
            }

            AppUpdater.TryDelete(package);
        }

        /// <summary>
        /// Thrown away because the package no longer matches what was verified, not because the
        /// apply failed: the probation is cleared and the package removed.
        /// </summary>
        internal virtual void DropStaged(string app, string package)
        {
            var update = new UpdateRollback(new InstallLayout(app), _store);
            try
            {
                update.ClearProbation();
            }
            catch (UpdateStore.UnavailableException)
            {
                // The update state is held by another process; the package goes regardless.
            }

            AppUpdater.TryDelete(package);

            if (update.PayloadPath is { } payloadPath)
            {
                UpdateRollback.DiscardWhenReleased(payloadPath);
            }
        }

        internal virtual bool HoldsBuild(string app, int build)
            => new UpdateRollback(new InstallLayout(app), _store).InstalledBuild == build;

        internal virtual bool HasLaunched(int build, string app)
        {
            try
            {
                var probation = new UpdateRollback(new InstallLayout(app), _store).Current;
                return probation is { Launched: true } && probation.Build == build;
            }
            catch (UpdateStore.UnavailableException)
            {
                // An unreadable update state is no evidence that the build came up.
                return false;
            }
        }

        internal virtual int RecordProbationCrash(string app, int build)
        {
            try
            {
                return new UpdateRollback(new InstallLayout(app), _store).RecordProbationCrash(build);
            }
            catch (UpdateStore.UnavailableException)
            {
                // The crash cannot be counted while another process holds the update state.
                return 0;
            }
        }

        internal virtual void ClearProbation(string app)
        {
            try
            {
                new UpdateRollback(new InstallLayout(app), _store).ClearProbation();
            }
            catch (UpdateStore.UnavailableException)
            {
                // The update state is held by another process; the probation stays as it is.
            }
        }

        internal virtual void Log(string message, bool error = false)
        {
            if (error)
            {
                DevelopmentDiagnostics.ErrorLineFor("update", message);
            }
            else
            {
                DevelopmentDiagnostics.NoticeLineFor("update", message);
            }
        }

        internal virtual long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        internal virtual IDisposable TakeHandoff() => HelperLock.TryTake("handoff", _store?.Scope);
    }

    private sealed class NoLock : IDisposable
    {
        public void Dispose()
        {
        }
    }

    internal enum HangOutcome
    {
        NotFrozen,
        Restarted,
        Ending,
    }
}
