/*
 * Reads, writes and clears one token value under a full registry key path such as
 * `HKEY_CURRENT_USER\...`. Registry access errors never escape: Read turns them into
 * TokenRead.Unavailable, while Save and Clear only log them or ignore them.
 */
using System;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace QuareLia.Windows.Controller;

/// <summary>
/// A token kept as a single registry value.
/// </summary>
internal sealed class RegistryValueStore : ITokenStore
{
    private readonly string key;
    private readonly string valueName;

    public RegistryValueStore(string key, string valueName)
    {
        this.key = key;
        this.valueName = valueName;
    }

    public TokenRead Read()
    {
        try
        {
            // A missing value, an empty string and a non-string value all count as Absent.
            return Registry.GetValue(key, valueName, null) is string token && token.Length > 0
                ? TokenRead.Token(token)
                : TokenRead.Absent;
        }
        catch (Exception error) when (error is SecurityException or UnauthorizedAccessException or IOException)
        {
            DevelopmentDiagnostics.Error("auth.install_id", "read_failed", "error=" + error.GetType().Name);
            // Unavailable lets callers tell a failed read apart from a token that is not there.
            return TokenRead.Unavailable;
        }
    }

    public void Save(string token)
    {
        try
        {
            Registry.SetValue(key, valueName, token);
        }
        catch (Exception error) when (error is SecurityException or UnauthorizedAccessException or IOException)
        {
            // The caller is not told that the save failed; a later Read returns Absent or the old
            // value.
            DevelopmentDiagnostics.Error("auth.install_id", "save_failed", "error=" + error.GetType().Name);
        }
    }

    public void Clear()
    {
        try
        {
            // The hive prefix is removed so the rest can be opened relative to CurrentUser. If the
            // key does not exist, subKey is null and nothing happens.
            using var subKey = Registry.CurrentUser.OpenSubKey(key.Replace("HKEY_CURRENT_USER\\", "", StringComparison.Ordinal), writable: true);
            subKey?.DeleteValue(valueName, throwOnMissingValue: false);
        }
        catch (Exception error) when (error is SecurityException or UnauthorizedAccessException or IOException)
        {
        }
    }
}
