using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace QuareLia.Windows.Controller;

/// <summary>
/// The processes the update and watchdog helpers reason about: whether one still exists, which run
/// from a directory, and a handle on the watched app that outlives its exit.
/// </summary>
internal static class ProcessTable
{
    /// <summary>One running process and the executable it runs from; Path is null when it cannot be read.</summary>
    internal sealed record Entry(int Pid, string? Path);

    internal static bool Exists(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>The processes of one executable name, without its extension.</summary>
    internal static IReadOnlyList<Entry> Snapshot(string name) => Entries(Process.GetProcessesByName(name));

    internal static IReadOnlyList<Entry> SnapshotAll() => Entries(Process.GetProcesses());

    /// <summary>Whether an instance of the app in this directory runs, other than the excluded processes.</summary>
    internal static bool InstanceIsRunning(IEnumerable<Entry> snapshot, string app, IReadOnlyCollection<int> excluding)
        => snapshot.Any(entry => !excluding.Contains(entry.Pid) && entry.Path is { } path
            && InstallLayout.SamePath(System.IO.Path.GetDirectoryName(path), app));

    /// <summary>Whether any process but the excluded ones runs an executable from inside the directory.</summary>
    internal static bool AnyRunningFrom(IEnumerable<Entry> snapshot, string directory, params int[] excluding)
    {
        var inside = InstallLayout.Normalize(directory) + System.IO.Path.DirectorySeparatorChar;
        return snapshot.Any(entry => !excluding.Contains(entry.Pid) && entry.Path is { } path
            && path.StartsWith(inside, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>This process's start time as UTC ticks, which tells it apart from a later process reusing its id.</summary>
    internal static long CurrentStartTime()
    {
        using var self = Process.GetCurrentProcess();
        return StartTime(self);
    }

    private static long StartTime(Process process) => process.StartTime.ToUniversalTime().Ticks;

    private static IReadOnlyList<Entry> Entries(Process[] processes)
    {
        var entries = new List<Entry>(processes.Length);
        foreach (var process in processes)
        {
            using (process)
            {
                string? path;
                try
                {
                    path = process.MainModule?.FileName;
                }
                catch (Exception exception) when (exception is Win32Exception or InvalidOperationException
                    or NotSupportedException)
                {
                    // Another user's or an elevated process: its path stays unknown.
                    path = null;
                }

                entries.Add(new Entry(process.Id, path));
            }
        }

        return entries;
    }

    /// <summary>The watched app, held open so its exit code can still be read after it ends.</summary>
    internal sealed class Watched : IDisposable
    {
        private readonly Process process;

        private Watched(Process process) => this.process = process;

        /// <summary>
        /// The process with this id, or null when it has gone or the id now names a process started
        /// at another time. A start time of 0 is not compared.
        /// </summary>
        internal static Watched? Open(int pid, long started)
        {
            Process process;
            try
            {
                process = Process.GetProcessById(pid);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
            {
                return null;
            }

            try
            {
                if (started == 0 || StartTime(process) == started)
                {
                    return new Watched(process);
                }
            }
            catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
            {
            }

            process.Dispose();
            return null;
        }

        internal bool WaitForExit(TimeSpan timeout) => process.WaitForExit(timeout);

        /// <summary>The exit code once the process has ended; null while it runs or when it cannot be read.</summary>
        internal uint? ExitCode
        {
            get
            {
                try
                {
                    return process.HasExited ? unchecked((uint)process.ExitCode) : null;
                }
                catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>Ends the process with the given exit code, so whoever reads it can tell why it ended.</summary>
        internal void Terminate(uint exitCode)
        {
            try
            {
                NativeMethods.TerminateProcess(process.SafeHandle, exitCode);
            }
            catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
            {
                // Already gone: the wait that follows sees the exit.
            }
        }

        public void Dispose() => process.Dispose();
    }

    private static class NativeMethods
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool TerminateProcess(SafeProcessHandle process, uint exitCode);
    }
}
