using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuareLia.Windows.Controller;

/// <summary>
/// The names last loaded for each account, per backend, so a restored session can show who is
/// signed in before its profile loads again. Protected before storage.
/// </summary>
internal sealed class ProfileNameStore
{
    internal sealed record Names(string? FirstName, string? LastName);

    private readonly string path;
    private readonly object sync = new();
    private Dictionary<string, Names>? entries;

    public ProfileNameStore(string? path = null)
    {
        this.path = path ?? AppPaths.Combine($"profile-names.{AppURLScheme.Current}.bin");
    }

    internal Names? For(string environment, string userId)
    {
        lock (sync)
            return Entries().GetValueOrDefault(Key(environment, userId));
    }

    internal void Record(string environment, string userId, string? firstName, string? lastName)
    {
        lock (sync)
        {
            var names = new Names(firstName, lastName);
            if (Entries().GetValueOrDefault(Key(environment, userId)) == names) return;
            Entries()[Key(environment, userId)] = names;
            Persist();
        }
    }

    internal void Remove(string environment, string? userId)
    {
        if (userId is null) return;
        lock (sync)
        {
            if (Entries().Remove(Key(environment, userId))) Persist();
        }
    }

    private static string Key(string environment, string userId) => environment + "\n" + userId;

    private Dictionary<string, Names> Entries()
    {
        if (entries is not null) return entries;
        try
        {
            byte[] plaintext = DataProtection.Unprotect(File.ReadAllBytes(path));
            entries = JsonSerializer.Deserialize<Dictionary<string, Names>>(Encoding.UTF8.GetString(plaintext));
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or JsonException or CryptographicException)
        {
            // A missing or unreadable record starts empty and is overwritten by the next write.
        }
        return entries ??= new Dictionary<string, Names>(StringComparer.Ordinal);
    }

    private void Persist()
    {
        string temporary = path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            byte[] plaintext = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(entries));
            File.WriteAllBytes(temporary, DataProtection.Protect(plaintext));
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // The names are a convenience; the profile loads again after sign-in.
            try { File.Delete(temporary); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
        }
    }
}
