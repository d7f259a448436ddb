namespace QuareLia.Windows.Controller;

using System;
using System.IO;
using System.Text.RegularExpressions;

/// <summary>
/// Hands the session's relaunch bookkeeping to a detached twin of the writer that outlives it: the process
/// that died cannot announce its own death, but a successor that watches for an unclean exit can, and a
/// crash that left no handler in the way still opens back into the window instead of to an empty desktop.
/// Boundary arithmetic across sessions lives in the pure <see cref="Supervisor"/>.
/// </summary>
internal static class CrashWatchdog {
    /// <summary>How long a session must live before its death counts toward the flap guard — and so what a clean exit requires of that lifetime.</summary>
    internal const int MinimumLifetimeSeconds = 20;

    /// <summary>The clean-exit flag <see cref="Install"/> chose for this session and <see cref="MarkCleanShutdown"/> writes.</summary>
    private static string? cleanExitFlagPath;

    /// <summary>
    /// The per-scheme relaunch counter file: one scheme's run of rapid crashes must not read as a flap
    /// through another scheme's instance.
    /// </summary>
    internal static string AttemptsFileName(string scope) => "quarelia-relaunch-attempts." + ScopeId(scope);

    /// <summary>
    /// Whether a watchdog that died unconfirmed left a frozen session to recover. Kept per scheme so a later
    /// writer's crash does not read another lifetime's record.
    /// </summary>
    internal static string HangRecordName(string scope) => "quarelia-hang-restart." + ScopeId(scope);

    /// <summary>Every state file one schema's lifecycle can leave; a scheme's install and its uninstall share this list.</summary>
    internal static string[] StateFiles(string temp, string scope) =>
        new[] { Path.Combine(temp, AttemptsFileName(scope)), Path.Combine(temp, HangRecordName(scope)) };

    // Anything without an address scheme's shape falls back to a shared unregistered scope.
    internal static string ScopeId(string? scope)
        => scope is not null && SafeComponent.IsMatch(scope) && scope != "." && scope != ".."
            ? scope : "quarelia.no-scheme";

    /// <summary>
    /// Starts the detached twin for the lifetime just beginning, gated on the update rollback state as it
    /// currently stands. A no-op for a payload copy, when the process path is unknown, or when the watchdog
    /// variable is set.
    /// </summary>
    internal static void Install() {
        // The variable's presence alone skips install, whatever its value, so the spawned twin
        // does not arm a watchdog of its own.
        if (Environment.GetEnvironmentVariable("QUARELIA_WATCH") is not null) {
            return;
        }

        var layout = InstallLayout.Current;
        // A payload copy, or a process without a known path, cannot relaunch itself, so no twin is
        // started.
        if (layout.IsPayloadCopy || Environment.ProcessPath is not { } binary) return;

        var temp = Path.GetTempPath();
        var processId = Environment.ProcessId;
        // The flag is named by process id, so concurrent sessions each get their own clean-exit
        // file.
        var cleanFlag = Path.Combine(temp, "quarelia-clean-" + processId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        cleanExitFlagPath = cleanFlag;
        // Cleared first: a flag surviving into a fresh lifetime would read as a clean exit.
        AppUpdater.TryDelete(cleanFlag);

        // Attempts are counted per scheme, so another scheme's crashes do not add to this one's
        // flap guard.
        var scheme = AppURLScheme.Current;
        var attempts = Path.Combine(temp, AttemptsFileName(scheme));

        // Arming is read once at startup; a later change to the rollback state does not reach this
        // twin.
        var (payloadPath, payloadBuild) = Arming(new UpdateRollback(layout), AppUpdater.BundleBuild);

        // A beat left at this process's path is stale; clear it and any orphans before the twin starts.
        var beatPath = Heartbeat.PathFor(processId);
        // A beat file left at a reused process id would otherwise pass for this session's
        // heartbeat.
        AppUpdater.TryDelete(beatPath);
        Heartbeat.SweepOrphans();
        // Passing the process start time with the pid lets the twin tell this process from a later
        // one that reuses the id.
        var job = Job(
            processId,
            ProcessTable.CurrentStartTime(),
            cleanFlag,
            attempts,
            layout.AppDirectory,
            payloadPath,
            payloadBuild,
            beat: beatPath,
            hangRecord: Path.Combine(temp, HangRecordName(scheme)));
        // The using disposes only the local process handle; the twin itself keeps running after
        // that.
        using var twin = AppRelaunch.StartHelper(binary, Supervisor.Arguments(job), layout.AppDirectory);
        // A failed spawn is only logged; the session goes on without crash relaunch.
        if (twin is null) {
            DevelopmentDiagnostics.ErrorLineFor("update", "crash watchdog could not be spawned");
        }
    }

    /// <summary>
    /// The payload to rehearse against, and its build, when the running build is still proving itself.
    /// Both values zero or null means a regular session.
    /// </summary>
    internal static (string? PayloadPath, int PayloadBuild) Arming(UpdateRollback rollback, int runningBuild) {
        try {
            // The running build is passed on as the payload build only while it is still proving
            // itself.
            return rollback.IsProving(runningBuild) ? (rollback.PayloadPath, runningBuild) : (null, 0);
        } catch (UpdateStore.UnavailableException) {
            // An unreadable store arms nobody.
            return (null, 0);
        }
    }

    /// <summary>
    /// Builds the watchdog's job; a null or empty payload is passed on as none.
    /// </summary>
    internal static Supervisor.CrashJob Job(
        int pid, long started, string cleanFlag, string attempts, string app, string? payload, int build,
        int minimumLifetime = MinimumLifetimeSeconds, string? beat = null, string? hangRecord = null)
        => new(pid, started, cleanFlag, attempts, app, string.IsNullOrEmpty(payload) ? null : payload, minimumLifetime, build, beat, hangRecord);

    /// <summary>
    /// Called at the end of the clean-exit arm. Only ever writes the one file <see cref="Install"/> chose,
    /// so the twin can tell a clean exit from a crash.
    /// </summary>
    internal static void MarkCleanShutdown() {
        // Before Install has run, or when it returned early, nothing is written.
        if (cleanExitFlagPath is not { } path) {
            return;
        }

        try {
            // An empty file is enough, since the twin checks only whether the flag exists.
            File.WriteAllBytes(path, Array.Empty<byte>());
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
        }
    }

    /// <summary>
    /// Scopes that pass this pattern are used as file-name suffixes, so only letters, digits, dot,
    /// underscore and hyphen get in, and "." and ".." are refused separately.
    /// </summary>
    private static readonly Regex SafeComponent = new("^[A-Za-z0-9._-]+$", RegexOptions.CultureInvariant);
}
