using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace QuareLia.Windows;

/// <summary>
/// Where this build stores its writable state. Every path it produces is under
/// <see cref="DataRoot"/>. That is the root recorded in the HKCU settings key
/// when it is usable, and <c>%LOCALAPPDATA%\QuareLia</c> otherwise.
/// </summary>
internal static class AppPaths
{
    internal const string FolderName = "QuareLia";

    internal const string ProductSettingsKey = @"HKEY_CURRENT_USER\Software\QuareLia";
    private const string DataRootValue = "DataRoot";

    /// <summary>
    /// Only the default scheme, compared case-insensitively, maps to the product key itself; any
    /// other scheme gets a subkey, e.g. "beta" gives ...\QuareLia\beta.
    /// </summary>
    internal static string SettingsKeyForScheme(string scheme) =>
        string.Equals(
            scheme, "quarelia", StringComparison.OrdinalIgnoreCase)
            ? ProductSettingsKey
            : $@"HKEY_CURRENT_USER\Software\QuareLia\{scheme}";

    /// <summary>
    /// The scheme whose HKCU settings key owns
    /// <paramref name="fileName"/>, or null if
    /// the name is not one of the data files. The first prefix that matches decides.
    /// </summary>
    internal static string? StoreOwner(string fileName)
    {
        // Order matters only if one prefix begins another; none here does, so at most one can
        // match.
        foreach (var prefix in DataFilePrefixes)
        {
            if (!fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // The scheme group is greedy but must be followed by .json or .bin, so
            // "sign-in.my.app.json.tmp" yields "my.app".
            var match = StoreName.Match(fileName[prefix.Length..]);
            // The tail after the prefix must match StoreName in full; a prefixed name with any
            // other tail yields null without trying later prefixes.
            return match.Success ? match.Groups["scheme"].Value : null;
        }
        return null;
    }

    /// <summary>
    /// Computed once on first use of the class; a root written later takes effect only on the next
    /// launch.
    /// </summary>
    internal static string DataRoot { get; } = Resolve(
        ReadConfiguredRoot(),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

    internal static string Combine(params string[] parts) => Path.Combine(DataRoot, Path.Combine(parts));

    private static string? ReadConfiguredRoot() =>
        ReadConfiguredRoot(SettingsKeyForScheme(Controller.AppURLScheme.Current));

    /// <summary>
    /// What the entry says, when the entry may be read.
    /// </summary>
    /// <remarks>
    /// Resolve decides what to *use*; this returns the recorded value as it is.
    /// Any failure reading the entry is treated as absent.
    /// </remarks>
    internal static string? ReadConfiguredRoot(string settingsKey)
    {
        try
        {
            // A non-string value, such as a DWORD, becomes null through the cast and so counts as
            // absent.
            return Registry.GetValue(
                settingsKey,
                DataRootValue,
                null) as string;
        }
        catch (Exception exception) when (
            exception is System.Security.SecurityException or UnauthorizedAccessException or IOException
            or PlatformNotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Remove the value when <paramref name="root"/> is null, so the next launch falls back to LOCALAPPDATA.</summary>
    internal static void WriteConfiguredRoot(string settingsKey, string? root)
    {
        if (root is null)
        {
            // Delete only the value and leave the key itself in place.
            string path = settingsKey.Replace(@"HKEY_CURRENT_USER\", "", StringComparison.Ordinal);
            // OpenSubKey returns null when the key does not exist, so clearing an unset root does
            // nothing.
            using var key = Registry.CurrentUser.OpenSubKey(path, writable: true);
            key?.DeleteValue(DataRootValue, throwOnMissingValue: false);
        }
        else
        {
            // SetValue creates the key if it is missing and stores the string as given; Resolve
            // checks it on read.
            Registry.SetValue(settingsKey, DataRootValue, root);
        }
    }

    /// <summary>Side effect free. A missing or unusable <paramref name="configuredRoot"/> falls back to <paramref name="localApplicationData"/>.</summary>
    internal static string Resolve(string? configuredRoot, string localApplicationData) =>
        !string.IsNullOrWhiteSpace(configuredRoot) && IsUsableRoot(configuredRoot)
            ? Path.TrimEndingDirectorySeparator(Path.GetFullPath(configuredRoot))
            : Path.Combine(localApplicationData, FolderName);

    /// <summary>
    /// Whether a configured (or candidate) root is usable at all: fully qualified, e.g.
    /// <c>C:\ProgramData\QuareLia\QuareLia</c>, and free of invalid path characters. Anything else -
    /// a relative path, a rooted-no-drive path (<c>\Temp\X</c>) - is rejected, and the callers
    /// fall back to %LOCALAPPDATA%.
    /// </summary>
    private static bool IsUsableRoot(string candidate)
    {
        try
        {
            // IsPathFullyQualified rejects "\Temp\X" and "C:Temp", which are rooted or
            // drive-relative but depend on the current drive or directory.
            return Path.IsPathFullyQualified(candidate)
                && candidate.IndexOfAny(Path.GetInvalidPathChars()) < 0;
        }
        catch (ArgumentException)
        {
            // A control character or a null byte: not a path anything can use.
            return false;
        }
    }

    /// <summary>
    /// The Application's root, given the directory the build runs from.
    /// </summary>
    /// <remarks>
    /// The root is the sibling <c>QuareLia</c> folder next to the install
    /// directory; when the install directory itself is named <c>QuareLia</c>,
    /// it is <c>QuareLia Data</c> beside it instead. An unusable or rootless
    /// install directory falls back to LOCALAPPDATA. Side effect free.
    /// </remarks>
    internal static string DataRootFor(string installDirectory, string localApplicationData)
    {
        if (string.IsNullOrWhiteSpace(installDirectory) || !IsUsableRoot(installDirectory))
        {
            return Path.Combine(localApplicationData, FolderName);
        }
        // Trimming the separator makes GetDirectoryName return the real parent: "D:\Apps\Editor\"
        // gives "D:\Apps", not "D:\Apps\Editor".
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory));
        string? parent = Path.GetDirectoryName(full);
        // A drive root such as "D:\" has no parent, so no sibling can be formed.
        if (string.IsNullOrEmpty(parent))
        {
            return Path.Combine(localApplicationData, FolderName);
        }
        string sibling = Path.Combine(parent, FolderName);
        // With "D:\Apps\QuareLia" the sibling would be the install directory itself, so
        // "D:\Apps\QuareLia Data" is used instead.
        return !string.Equals(sibling, full, StringComparison.OrdinalIgnoreCase)
            ? sibling
            : Path.Combine(parent, FolderName + " Data");
    }

    /// <summary>
    /// The Application's own subfolders under the root.
    /// </summary>
    internal static IReadOnlyList<string> DataDirectories { get; } = new[]
    {
        "models", "cache", "Logs", "Quota",
    };

    /// <summary>
    /// Prefixes of the data files at the root. Names are matched case-insensitively.
    /// </summary>
    internal static IReadOnlyList<string> DataFilePrefixes { get; } = new[]
    {
        "refresh-token.", "sign-in.", "signed-in-identities.", "gating.", "llm-cap.", "setup.", "update.", "shortcuts.",
    };

    /// <summary>
    /// A data file's tail after its prefix: a scheme, then .json or .bin, and optionally the .tmp of an
    /// unfinished write. The scheme must start with a letter.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex StoreName =
        new(@"^(?<scheme>[A-Za-z][A-Za-z0-9+.-]*)\.(json|bin)(\.tmp)?$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant
                | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
}
