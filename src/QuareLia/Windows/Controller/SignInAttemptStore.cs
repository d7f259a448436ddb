/*
 * Stores the pending sign-in attempts as JSON, encrypted through DataProtection, in a .bin file
 * named per URL scheme. Load returns an empty list when the file is missing or when reading,
 * decrypting or deserializing fails. It also drops attempts that lack PKCE state or a verifier.
 * Save deletes the file for an empty collection; otherwise it writes the encrypted bytes to a
 * temporary file and moves it over the target.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuareLia.Windows.Controller;

/// <summary>
/// Persists pending sign-in attempts in a protected file. PKCE state is
/// transient, and its verifier is also a secret.
/// </summary>
internal sealed class SignInAttemptStore
{
    private readonly string path;

    public SignInAttemptStore(string? path = null)
    {
        this.path = path
            ?? AppPaths.Combine($"sign-in.{AppURLScheme.Current}.bin");
    }

    internal IReadOnlyList<AuthSession.SignInAttempt> Load()
    {
        try
        {
            if (!File.Exists(path))
            {
                return Array.Empty<AuthSession.SignInAttempt>();
            }

            byte[] encrypted = File.ReadAllBytes(path);
            byte[] plaintext = DataProtection.Unprotect(encrypted);
            string json = System.Text.Encoding.UTF8.GetString(plaintext);
            List<AuthSession.SignInAttempt> attempts = JsonSerializer.Deserialize<List<AuthSession.SignInAttempt>>(json)
                ?? new List<AuthSession.SignInAttempt>();
            // Removes null attempts and any whose Pkce, State or Verifier is null, so callers only
            // see attempts that can complete the exchange.
            return attempts.Where(attempt =>
                attempt?.Pkce is { State: not null, Verifier: not null }).ToList();
        }
        catch (Exception exception)
            when (exception is IOException
                or UnauthorizedAccessException
                or JsonException
                or CryptographicException)
        {
            return Array.Empty<AuthSession.SignInAttempt>();
        }
    }

    internal void Save(IReadOnlyCollection<AuthSession.SignInAttempt> attempts)
    {
        string temporary = null;
        try
        {
            // An empty collection deletes the file instead of writing an empty list. File.Delete
            // does not throw when the file is already gone.
            if (attempts.Count == 0)
            {
                File.Delete(path);
                return;
            }

            string directory = Path.GetDirectoryName(path);
            // GetDirectoryName returns null for a root path; nothing is written in that case.
            if (directory is null)
            {
                return;
            }

            Directory.CreateDirectory(directory);
            byte[] plaintext = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(attempts));
            temporary = path + ".tmp";
            File.WriteAllBytes(temporary, DataProtection.Protect(plaintext));
            File.Move(temporary, path, overwrite: true);
            // Cleared after a successful move so the finally block deletes only a leftover from a
            // failed write or move.
            temporary = null;
        }
        catch (Exception exception)
            when (exception is IOException
                or UnauthorizedAccessException
                or CryptographicException)
        {
            // Only the exception type name is logged, keeping attempt contents out of diagnostics.
            DevelopmentDiagnostics.Error(
                "auth.sign_in_store",
                "save_failed",
                "error=" + exception.GetType().Name);
        }
        finally
        {
            if (temporary is not null)
            {
                try
                {
                    // A failed cleanup is ignored, so the original outcome stands.
                    File.Delete(temporary);
                }
                catch (Exception exception)
                    when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
