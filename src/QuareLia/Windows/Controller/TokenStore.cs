using System.Security.Cryptography;
using System.Text;

namespace QuareLia.Windows.Controller;

/// <summary>
/// Where a single secret (a refresh token, an install id) is kept between launches.
/// </summary>
internal interface ITokenStore
{
    TokenRead Read();

    void Save(string token);

    void Clear();
}

/// <summary>How a read of a token store came out.</summary>
internal enum TokenReadKind
{
    /// <summary>Nothing is stored.</summary>
    Absent,
    /// <summary>A token was read.</summary>
    Found,
    /// <summary>The store could not be read; whether a token is stored is unknown.</summary>
    Unavailable,
}

/// <summary>
/// One read of a token store. An unreadable store is its own answer, never taken for an
/// absent one.
/// </summary>
internal readonly record struct TokenRead(TokenReadKind Kind, string? Value = null)
{
    internal static TokenRead Absent { get; } = new(TokenReadKind.Absent);

    internal static TokenRead Unavailable { get; } = new(TokenReadKind.Unavailable);

    internal static TokenRead Token(string value) => new(TokenReadKind.Found, value);
}

internal static class TokenStoreExtensions
{
    /// <summary>The stored token, or null when none was read.</summary>
    internal static string? Load(this ITokenStore store)
        => store.Read() is { Kind: TokenReadKind.Found, Value: { } token } ? token : null;
}

/// <summary>
/// The refresh token in a file under the data root, encrypted for the current Windows user.
/// </summary>
internal sealed class DpapiTokenStore : ITokenStore
{
    private readonly string path;

    public DpapiTokenStore(string? path = null)
    {
        this.path = path ?? AppPaths.Combine($"refresh-token.{AppURLScheme.Current}.bin");
    }

    public TokenRead Read()
    {
        try
        {
            if (!File.Exists(path))
            {
                return TokenRead.Absent;
            }

            string token = Encoding.UTF8.GetString(DataProtection.Unprotect(File.ReadAllBytes(path)));
            // An empty file counts as absent, as an empty registry value does.
            return token.Length > 0 ? TokenRead.Token(token) : TokenRead.Absent;
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return TokenRead.Unavailable;
        }
    }

    public void Save(string token)
    {
        string temporary = path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Only the protected bytes touch the disk, through a side file and an atomic move.
            File.WriteAllBytes(temporary, DataProtection.Protect(Encoding.UTF8.GetBytes(token)));
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // The session goes on in memory; AuthSession sees the store read back as absent.
            try { File.Delete(temporary); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
        }
    }

    public void Clear()
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>DPAPI for the current Windows user, with no extra entropy.</summary>
internal static class DataProtection
{
    internal static byte[] Protect(byte[] plaintext)
        => ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);

    internal static byte[] Unprotect(byte[] encrypted)
        => ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
}
