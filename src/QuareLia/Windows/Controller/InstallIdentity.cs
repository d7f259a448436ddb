namespace QuareLia.Windows.Controller;

using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

// The install's opaque identity: an id of 16-64 chars of [A-Za-z0-9-], generated and stored once
// on first use.
internal sealed class InstallIdentity
{
    private static readonly Regex ValidId = new("^[A-Za-z0-9-]{16,64}$", RegexOptions.CultureInvariant);
    private readonly ITokenStore store;

    internal const string Platform = "windows";

    public InstallIdentity(ITokenStore store)
    {
        this.store = store;
    }

    internal static InstallIdentity CreateDefault()
        => new(new RegistryValueStore(AppPaths.SettingsKeyForScheme(AppURLScheme.Current), "InstallId"));

    internal static bool IsValid(string id) => ValidId.IsMatch(id);

    // The current install id, generating and persisting one on first use; null while the store
    // is unavailable.
    internal string? Current()
    {
        var read = store.Read();
        // A stored value that fails the pattern is replaced by a fresh id, just as an empty store
        // would be.
        if (read.Kind == TokenReadKind.Found && read.Value is { } value && IsValid(value))
            return value;
        // An unavailable store returns null and leaves nothing written. Generating an id here
        // could give each launch a different identity.
        if (read.Kind == TokenReadKind.Unavailable)
            return null;
        // The hyphenated 36-character GUID form matches the id pattern.
        var id = Guid.NewGuid().ToString("D");
        store.Save(id);
        return id;
    }

    // The computer's host name, falling back to the machine name, capped at 100 characters;
    // null when neither is available.
    internal static string? ComputerName
    {
        get
        {
            string name;
            // If the host name lookup throws a socket error, the machine name is used instead.
            try { name = Dns.GetHostName(); }
            catch (SocketException) { name = Environment.MachineName; }
            // An empty name yields null. Longer names are truncated to their first 100 characters.
            return string.IsNullOrEmpty(name) ? null : name.Length <= 100 ? name : name[..100];
        }
    }
}
