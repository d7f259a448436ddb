using System;
using System.Security.Cryptography;
using System.Text;

namespace QuareLia.Windows.Controller;

/// <summary>Verifier, SHA256/base64url challenge, and CSRF state for the sign-in handshake.</summary>
public sealed record PkcePair(string Verifier, string Challenge, string State);

/// <summary>Generates the single-use login handshake material.</summary>
public static class PKCE
{
    /// <summary>Create a verifier, S256 challenge, and state for one sign-in attempt.</summary>
    public static PkcePair Make()
    {
        // 32 random bytes give a 43-character verifier after padding is removed.
        var verifier = RandomBase64Url(32);
        var challenge = Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(verifier)));
        // State is independent randomness, 16 bytes giving 22 characters.
        return new PkcePair(verifier, challenge, RandomBase64Url(16));
    }

    private static string RandomBase64Url(int byteCount) => Base64Url(RandomNumberGenerator.GetBytes(byteCount));

    private static string Base64Url(byte[] value)
    {
        // Strips padding and swaps '+' and '/' so the value is URL-safe base64url.
        return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
