using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace QuareLia.Windows.Controller;

/// <summary>
/// Bytes is checked on adoption and before hashing; Sha256 is compared as lowercase-insensitive
/// hex.
/// </summary>
internal sealed record JudgeModelPin(string Version, string FileName, string Sha256, long Bytes)
{
    /// <summary>
    /// The only approved local-model release for this app. Replacing a model is a new pinned
    /// version, never a floating download name.
    /// </summary>
    internal static JudgeModelPin Current { get; } = new(
        Version: "2026.10.1",
        FileName: "judge-qwen3.5-2b-2026.10.1-b541fcd48902.gguf",
        Sha256: "b541fcd48902ff3a131daa0a35eb061ce6e0494d0fa0ea9852cd8f6bd8c79f62",
        Bytes: 1_212_464_800);

    /// <summary>
    /// The pinned file under the configured base address. Name and SHA are pinned above, so a
    /// renamed or altered asset cannot change the approved model.
    /// </summary>
    internal static Uri SourceUri =>
        BackendConfig.Current.JudgeModelBaseUri is { } baseUri
            ? new Uri(baseUri, Current.FileName)
            : null;
}

/// <summary>
/// Source is a function so the base address is read when the plan is used, not when it is built.
/// </summary>
internal sealed record JudgeInstallPlan(string Root, JudgeModelPin Pin, Func<Uri> Source)
{
    internal static JudgeInstallPlan Production() => new(
        JudgeModelStore.InstallRoot,
        JudgeModelPin.Current,
        () => JudgeModelPin.SourceUri);

    /// <summary>
    /// Missing means no file of the pinned size under Root/Version; content is not rehashed here.
    /// </summary>
    internal bool IsMissing => JudgeModelStore.InstalledModelPath(Root, Pin) is null;
}

internal sealed class InstallLayout
{
    internal const string ExecutableName = "QuareLia.exe";
    internal const string AssemblyFileName = "QuareLia.dll";
    private const string CurrentDirectoryName = "current";
    private const string UpdaterName = "Update.exe";
    private const string PayloadName = "rollback";
    internal const string StagedPackagePrefix = "staged-";

    // Directories on Windows, unlike files, must be opened with this flag to use `CreateFile`.
    private const uint BackupSemantics = 0x0200_0000u;

    /// <summary>The layout for the running process; `AppContext.BaseDirectory` is the executable's directory.</summary>
    internal static InstallLayout Current { get; } = new(AppContext.BaseDirectory);

    /// <summary>
    /// The name of an update directory: a leading dot, a name, and `-update`.
    /// </summary>
    private static readonly Regex UpdateDirectoryName =
        new("^\\..+-update$", RegexOptions.CultureInvariant);

    internal InstallLayout(string appDirectory)
    {
        // Normalizing once here lets Root and IsPayloadCopy compare plain file names without a
        // trailing separator.
        AppDirectory = Normalize(appDirectory);
    }

    /// <summary>The running app's own directory, as given and without a trailing separator.</summary>
    internal string AppDirectory { get; }

    /// <summary>The running app's executable.</summary>
    internal string Executable => System.IO.Path.Combine(AppDirectory, ExecutableName);

    /// <summary>The version marker for the running build, inside its own directory.</summary>
    internal string InstalledManifest => System.IO.Path.Combine(AppDirectory, "sq.version");

    /// <summary>The Velopack root that owns both `current` and the updater.</summary>
    internal string Root => IsNamed(AppDirectory, CurrentDirectoryName)
        ? System.IO.Path.GetDirectoryName(AppDirectory)
        : null;

    /// <summary>The Velopack updater's path.</summary>
    internal string Updater => Root is { } root ? System.IO.Path.Combine(root, UpdaterName) : null;

    /// <summary>Whether the running app lives under a _Velopack_ root, i.e. is actually installed.</summary>
    internal bool IsInstalled => Updater is { } path && System.IO.File.Exists(path);

    /// <summary>
    /// The Velopack staging directory: a sibling of the root.
    /// </summary>
    internal string UpdateDirectory => Root is { } root && System.IO.Path.GetDirectoryName(root) is { Length: > 0 } parent
        ? System.IO.Path.Combine(parent, "." + System.IO.Path.GetFileName(root) + "-update")
        : null;

    /// <summary>Where Velopack keeps the previous build for rollback.</summary>
    internal string Payload => UpdateDirectory is { } directory
        ? System.IO.Path.Combine(directory, PayloadName)
        : null;

    /// <summary>
    /// With no Velopack root this is null, so callers must handle a non-installed layout.
    /// </summary>
    internal string StagedPackage(int build)
        => UpdateDirectory is { } directory
            ? System.IO.Path.Combine(directory, $"{StagedPackagePrefix}{build}.nupkg")
            : null;

    /// <summary>True if this _is_ the rollback copy inside an update directory.</summary>
    internal bool IsPayloadCopy => IsNamed(AppDirectory, PayloadName)
        && System.IO.Path.GetDirectoryName(AppDirectory) is { } parent
        && UpdateDirectoryName.IsMatch(System.IO.Path.GetFileName(parent));

    /// <summary>True if both paths name the same directory, ignoring a trailing separator or case.</summary>
    internal static bool SamePath(string a, string b)
    {
        // A null on either side is never the same path, including two nulls.
        if (a is null || b is null)
        {
            return false;
        }

        try
        {
            // Normalize resolves relative parts and trims the separator; case differences are
            // ignored since Windows paths compare that way.
            return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or System.IO.PathTooLongException)
        {
            // A path that cannot be spelled fully compares as different rather than throwing.
            return false;
        }
    }

    /// <summary>Whether `path` is spelled as a local drive path.</summary>
    internal static bool IsLocalAbsolute(string path)
    {
        // Only a drive letter, colon and separator pass: "C:\x" and "C:/x" yes, "C:x", UNC and
        // device paths no.
        var spelled = path is { Length: >= 3 } && char.IsAsciiLetter(path[0]) && path[1] == ':'
            && path[2] is '\\' or '/';
        return spelled;
    }

    /// <summary>
    /// Whether a helper may be run from this location: a local drive path, or a fully qualified
    /// path on the same root as the running app.
    /// </summary>
    internal static bool IsHelperLocation(string path, string runningFrom = null)
    {
        if (IsLocalAbsolute(path))
        {
            return true;
        }
        // Rejects relative and drive-relative paths before their root is taken.
        if (path is null || !System.IO.Path.IsPathFullyQualified(path))
        {
            return false;
        }
        try
        {
            // Both roots come from normalized full paths, so a share like "\\server\share" matches
            // only the same share.
            var root = System.IO.Path.GetPathRoot(Normalize(path));
            return root is { Length: > 0 } &&
                string.Equals(
                    root,
                    System.IO.Path.GetPathRoot(Normalize(runningFrom ?? AppContext.BaseDirectory)),
                    StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or System.IO.PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// The directory's real location after every junction and mount point in its path has been
    /// followed, returned without the `\\?\` prefix; null if it cannot be opened or resolved.
    /// </summary>
    internal static string Resolved(string directory)
    {
        using var handle = NativeMethods.CreateFileW(
            directory, 0, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete,
            IntPtr.Zero, System.IO.FileMode.Open, BackupSemantics, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            return null;
        }

        // 32768 chars covers the longest extended-length path Windows allows.
        var buffer = new char[32768];
        // Flags 0 asks for the normalized DOS-style name, which carries the \\?\ prefix stripped
        // below.
        var length = NativeMethods.GetFinalPathNameByHandleW(
            handle, buffer, (uint)buffer.Length, 0);
        // Zero is Windows' failure; at the bound it says nothing about where the directory
        // is, and truncation there must not yield half of a spelling.
        return length is 0 || length >= (uint)buffer.Length
            ? null
            : WithoutDevicePrefix(new string(buffer, 0, (int)length));
    }

    /// <summary>
    /// "\\?\UNC\server\share" becomes "\\server\share"; "\\?\C:\x" becomes "C:\x"; other paths pass
    /// unchanged.
    /// </summary>
    internal static string WithoutDevicePrefix(string path)
        => path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)
            ? @"\\" + path[8..]
            : path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path[4..] : path;

    private static class NativeMethods
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(
            string name, uint access, System.IO.FileShare share, nint security,
            System.IO.FileMode mode, uint flags, nint template);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern uint GetFinalPathNameByHandleW(
            Microsoft.Win32.SafeHandles.SafeFileHandle file, char[] path, uint length, uint flags);
    }

    /// <summary>Strips a trailing separator. `Path.GetFullPath` resolves dots but not case.</summary>
    internal static string Normalize(string path)
        => System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(path));

    /// <summary>Case-insensitively, since directory names follow the process's own casing.</summary>
    private static bool IsNamed(string directory, string name)
        => string.Equals(
            System.IO.Path.GetFileName(directory),
            name,
            StringComparison.OrdinalIgnoreCase);
}
