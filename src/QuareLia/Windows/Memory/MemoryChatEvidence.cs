using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using QuareLia.Windows.Context;

namespace QuareLia.Windows.Memory;

/// What a provider's read says about who a chat or a mail thread is with, for memory.
internal static class MemoryChatEvidence
{
    private static readonly Regex Address = new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}");

    /// The mail address in a label such as "Ada <ada@example.com>" or "ada@example.com"; null when
    /// the label holds none.
    internal static string? BareAddress(string raw) =>
        Address.Match(raw) is { Success: true } match ? match.Value : null;

    /// The text with every run of whitespace as one space and nothing at either end.
    internal static string Collapsed(string text) =>
        string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// A name as two readings of it are compared: format characters dropped, collapsed, lower case.
    internal static string Comparable(string text)
    {
        var visible = new StringBuilder(text.Length);
        foreach (var rune in text.EnumerateRunes())
            if (Rune.GetUnicodeCategory(rune) != UnicodeCategory.Format) visible.Append(rune.ToString());
        return Collapsed(visible.ToString()).ToLowerInvariant();
    }

    /// The name, or null when it is missing or only names the application itself (a window
    /// titled "Slack" names no chat).
    internal static string? UnlessAppName(string? name, ProviderRead read, IReadOnlyList<string> appNames)
    {
        if (name is null || Comparable(name) is not { Length: > 0 } key) return null;
        return appNames.Append(read.Field.Application.Name).Any(app => Comparable(app) == key) ? null : name;
    }

    /// One party of a mail thread: a shown name, a bare address, or both.
    internal sealed record MailParty(string? Name, string? Address)
    {
        /// Null when neither a name nor an address is left.
        internal static MailParty? Of(string? name, string? address)
        {
            var shown = name is null ? null : Collapsed(name) is { Length: > 0 } collapsed ? collapsed : null;
            var bare = address is null ? null : BareAddress(address);
            return shown is null && bare is null ? null : new MailParty(shown, bare);
        }
    }

    /// The kind and the sole correspondent one mail read gives.
    internal sealed record MailRead(ChatKind? Kind, string? Person)
    {
        internal static MailRead None { get; } = new(null, null);
    }

    /// Whether two parties are one person: the addresses decide when both have one, the names
    /// otherwise; null when they share neither.
    internal static bool? SameMailParty(MailParty a, MailParty b)
    {
        if (a.Address is { } left && b.Address is { } right)
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        if (a.Name is { } first && b.Name is { } second)
            return Comparable(first) == Comparable(second);
        return null;
    }

    /// The kind of a mail thread from the reply's recipients, the thread's other senders, the
    /// number of messages read and the user's own parties. Null unless the user is known and a
    /// message was read, or when two parties cannot be told apart.
    internal static ChatKind? MailKind(IReadOnlyList<MailParty> to, IReadOnlyList<MailParty> from, int count,
        bool knowsUser, IReadOnlyList<MailParty> self)
    {
        if (!knowsUser || count == 0) return null;
        var others = new List<MailParty>();
        foreach (var party in to.Concat(from))
        {
            if (self.Any(own => SameMailParty(own, party) == true)) continue;
            var same = others.Select(other => SameMailParty(other, party)).ToList();
            if (same.Contains(true)) continue;
            if (same.Contains(null)) return null;
            others.Add(party);
        }
        return others.Count switch
        {
            0 => null,
            1 => ChatKind.OneToOne,
            _ => ChatKind.Group,
        };
    }

    /// The sole correspondent's name, or bare address when no name is shown; null unless the
    /// reply goes to exactly one party.
    internal static string? MailPerson(IReadOnlyList<(string? Name, string? Address)> recipients)
    {
        if (recipients is not [var (name, address)]) return null;
        return name is not null && Collapsed(name) is { Length: > 0 } shown ? shown : address;
    }
}
