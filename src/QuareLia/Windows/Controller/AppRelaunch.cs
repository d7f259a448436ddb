using System.ComponentModel;
using System.Diagnostics;

namespace QuareLia.Windows.Controller;

/// <summary>
/// Starts the app and its helper processes. A helper runs with QUARELIA_WATCH set, so it never arms
/// a crash watchdog of its own; the app it starts again runs without it.
/// </summary>
internal static class AppRelaunch
{
    private const string WatchVariable = "QUARELIA_WATCH";

    /// <summary>Starts a helper that outlives this process; null when it could not be started.</summary>
    internal static Process? StartHelper(string executable, IEnumerable<string> arguments, string workingDirectory)
    {
        var start = Start(executable, workingDirectory);
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        start.Environment[WatchVariable] = "1";
        try
        {
            return Process.Start(start);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
        {
            DevelopmentDiagnostics.ErrorLineFor("update", $"could not start {executable}: {exception.Message}");
            return null;
        }
    }

    /// <summary>Starts the app installed in this directory; false when it could not be started.</summary>
    internal static bool StartApp(string app)
    {
        var start = Start(Path.Combine(app, InstallLayout.ExecutableName), app);
        start.Environment.Remove(WatchVariable);
        try
        {
            using var process = Process.Start(start);
            return process is not null;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
        {
            DevelopmentDiagnostics.ErrorLineFor("update", $"could not start the app in {app}: {exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// Starts the roll-back helper from the preserved payload, since the install it restores cannot
    /// run the restore itself; true once it started.
    /// </summary>
    internal static bool LaunchRollback(string payload, string app, int build)
    {
        using var helper = StartHelper(Path.Combine(payload, InstallLayout.ExecutableName),
            RollbackRunner.RollbackArguments(app, build), payload);
        return helper is not null;
    }

    /// <summary>
    /// Hands the relaunch of the app in <paramref name="target"/> to a helper that waits for this
    /// process to exit first; true once it started.
    /// </summary>
    internal static bool SpawnHandoff(string target)
    {
        var job = new Supervisor.RelaunchJob(target, [Environment.ProcessId], null, null, 0, 0);
        using var helper = StartHelper(Path.Combine(target, InstallLayout.ExecutableName), Supervisor.Arguments(job), target);
        return helper is not null;
    }

    private static ProcessStartInfo Start(string executable, string workingDirectory)
        => new(executable) { UseShellExecute = false, WorkingDirectory = workingDirectory };
}
