/*
 * Names and deletes per-account key files memory-<hash>.key, the hash being the first eight bytes
 * of SHA-256 of the UTF-8 user id as 16 lowercase hex characters. Deletion ignores IO and
 * permission errors.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace QuareLia.Windows.Memory;

internal static class MemoryKey
{
    internal static string AccountHash(string userId) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(userId)).AsSpan(0, 8)).ToLowerInvariant();

    internal static string KeyPath(string folder, string accountHash) =>
        Path.Combine(folder, "memory-" + accountHash + ".key");

    internal static void Delete(string folder, string accountHash)
    {
        try { File.Delete(KeyPath(folder, accountHash)); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    internal static void DeleteAll(string folder)
    {
        if (!Directory.Exists(folder)) return;
        // The listing is copied first, so no file is deleted mid-enumeration.
        foreach (var path in Directory.EnumerateFiles(folder, "memory-*.key").ToList())
        {
            try { File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
