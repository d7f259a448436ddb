using System.IO;
using Microsoft.Data.Sqlite;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Memory;

/// <summary>
/// The process's local memory: the signed-in account's <see cref="MemoryStore"/>, opened while memory
/// is on, and what the settings window, the controller and the suggestion engine ask of it. Every call
/// is safe without a store: it then does nothing, or answers empty.
/// </summary>
internal sealed partial class LocalMemory
{
    internal static LocalMemory Shared { get; } = new(AppPaths.Combine("memory"));

    /// <summary>One listed person, for the settings list.</summary>
    internal sealed record PersonRow(long PersonId, string Name, string Summary);

    /// <summary>One person's card: the places they are known at, what memory learned and what the user set.</summary>
    internal sealed record PersonCard(
        long PersonId,
        string Name,
        IReadOnlyList<string> Places,
        IReadOnlyDictionary<string, string> Learned,
        IReadOnlyDictionary<string, string> User)
    {
        /// <summary>What the card's language calls its diacritics; null hides the row.</summary>
        internal string? DiacriticsLabel =>
            MemoryText.DiacriticsLabel(MemoryText.PersonCard(Learned, User).GetValueOrDefault("language"));
    }

    private readonly string folder;
    private readonly object sync = new();
    private readonly LanguageDecision languages = new(LanguageRecognizers.Default);
    private MemoryStore? store;
    private string? account;

    // What the captures told: the conversation each surface shows and the latest one read; the draft in
    // each surface's field, the surfaces whose draft left the field unread since, and the suggestion each
    // surface accepted last.
    private readonly Dictionary<string, long> surfaces = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> drafts = new(StringComparer.Ordinal);
    private readonly HashSet<string> sending = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> accepted = new(StringComparer.Ordinal);
    private long? current;

    // The shown suggestions by the server's id, and what memory gave the request shown last.
    private readonly Dictionary<string, (long Row, string Text)> shown = new(StringComparer.Ordinal);
    private MemoryUsed? lastUsed;

    /// <summary>Raised after a store opens, so open views read it again.</summary>
    internal event Action? StoreOpened;

    internal LocalMemory(string folder) => this.folder = folder;

    /// <summary>Whether an exception came from the store's file rather than from a mistake in the code.</summary>
    internal static bool IsStoreError(Exception error) =>
        error is SqliteException or MemoryStore.NewerSchemaException or IOException or UnauthorizedAccessException
            or ObjectDisposedException;

    private static double Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    private string PathFor(string userId) => Path.Combine(folder, "memory-" + MemoryKey.AccountHash(userId) + ".sqlite");

    /// <summary>The signed-in account changed: its own store opens, the last one's closes.</summary>
    internal void AccountChanged(string? userId)
    {
        lock (sync)
        {
            if (userId == account && (store is not null || !MemoryPreferences.Enabled))
                return;
            account = userId;
            CloseLocked();
        }
        Open();
    }

    /// <summary>Memory turned on or off; off closes the store and keeps the file.</summary>
    internal void SetEnabled(bool value)
    {
        MemoryPreferences.Enabled = value;
        if (value)
        {
            Open();
            return;
        }
        lock (sync)
            CloseLocked();
    }

    private void Open()
    {
        lock (sync)
        {
            if (store is not null || !MemoryPreferences.Enabled || account is not { Length: > 0 } userId)
                return;
            try
            {
                store = new MemoryStore(PathFor(userId));
            }
            catch (Exception error) when (IsStoreError(error))
            {
                DevelopmentDiagnostics.Error("memory", "store_open_failed", "error=" + error.GetType().Name);
                return;
            }
            StartedLocked();
        }
        StoreOpened?.Invoke();
    }

    private void CloseLocked()
    {
        StoppedLocked();
        store?.Dispose();
        store = null;
        surfaces.Clear();
        drafts.Clear();
        sending.Clear();
        accepted.Clear();
        shown.Clear();
        current = null;
        lastUsed = null;
    }

    /// <summary>The open store began: the background passes over it start.</summary>
    partial void StartedLocked();

    /// <summary>The open store is closing: the background passes stop.</summary>
    partial void StoppedLocked();

    /// <summary>
    /// Runs <paramref name="read"/> on the open store, here and now; <paramref name="none"/> without one, on a
    /// store error, or when the store closed under it.
    /// </summary>
    private T Read<T>(Func<MemoryStore, T> read, T none)
    {
        var open = store;
        if (open is null)
            return none;
        try
        {
            return read(open);
        }
        catch (Exception error) when (IsStoreError(error) || store != open)
        {
            DevelopmentDiagnostics.Error("memory", "store_failed", "error=" + error.GetType().Name);
            return none;
        }
    }

    private void WithStore(Action<MemoryStore> work) => Read(s => { work(s); return true; }, false);

    /// <summary><see cref="Read"/> off the caller's thread.</summary>
    private Task<T> OnStore<T>(Func<MemoryStore, T> read, T none) => Task.Run(() => Read(read, none));

    /// <summary>A suggestion was painted on a surface: it is remembered as shown, with what memory gave it.</summary>
    internal void SuggestionShown(string? suggestionId, string surfaceKey, string type, string text) => WithStore(s =>
    {
        var conversation = ConversationOf(surfaceKey);
        var row = s.RecordShown(conversation, type, text, Now(), lastUsed?.ToJson() ?? "");
        if (suggestionId is { Length: > 0 })
            lock (sync)
                shown[suggestionId] = (row, text);
    });

    /// <summary>
    /// What became of a shown suggestion: accepted, dismissed, … An accepted one waits for the capture that
    /// shows what the user sent after it.
    /// </summary>
    internal void SuggestionOutcome(string? suggestionId, string surfaceKey, string outcome) => WithStore(s =>
    {
        (long Row, string Text) suggestion;
        lock (sync)
        {
            if (suggestionId is null || !shown.Remove(suggestionId, out suggestion))
                return;
            if (outcome == "accepted")
                accepted[surfaceKey] = suggestion.Text;
        }
        s.RecordOutcome(suggestion.Row, outcome);
    });

    /// <summary>The draft in a surface's field now; an empty one clears it.</summary>
    internal void Draft(string fieldKey, string surfaceKey, string draft, bool detached = false)
    {
        lock (sync)
            if (draft.Length > 0)
                drafts[surfaceKey] = draft;
            else
                drafts.Remove(surfaceKey);
    }

    /// <summary>Whether the conversation a surface shows is off Quick Reply.</summary>
    internal bool IsQuiet(string surfaceKey)
    {
        return ConversationOf(surfaceKey) is { } conversation && Read(s => s.Quiet(conversation), false);
    }

    private long? ConversationOf(string surfaceKey)
    {
        lock (sync)
            return surfaces.TryGetValue(surfaceKey, out var conversation) ? conversation : null;
    }

    /// <summary>Erases the account's memory file (every account's when none is given) and starts it afresh.</summary>
    internal Task DeleteAll(string? userId) => Task.Run(() =>
    {
        lock (sync)
        {
            CloseLocked();
            if (userId is { Length: > 0 })
            {
                MemoryStore.Remove(PathFor(userId));
                MemoryKey.Delete(folder, MemoryKey.AccountHash(userId));
            }
            else if (Directory.Exists(folder))
            {
                foreach (var file in Directory.EnumerateFiles(folder, "memory-*.sqlite").ToList())
                    MemoryStore.Remove(file);
                MemoryKey.DeleteAll(folder);
            }
        }
        Open();
    });

    internal Task<(int Conversations, int Messages, int People, int Listed)?> Counts() =>
        OnStore(s => ((int, int, int, int)?)s.Counts(), null);

    /// <summary>The people the user writes to in private, most recent first, each with the summary of their card.</summary>
    internal Task<List<PersonRow>> PeopleRows() =>
        OnStore(s => s.PeopleList().Where(p => MemoryText.PersonListed(p.PrivateConversations))
            .Select(p => new PersonRow(p.PersonId, p.Name, MemoryText.PersonSummary(
                MemoryText.PersonCard(Learned(p.OwnTexts), p.User)))).ToList(), []);

    internal Task<PersonCard?> PersonCardFor(long personId) =>
        OnStore(s => s.PersonCard(personId) is { } card
            ? new PersonCard(card.PersonId, card.Name ?? "", card.Aliases.Select(a => a.PlaceName).Distinct().ToList(),
                Learned(card.OwnTexts), card.User)
            : null, null);

    internal Task SetCardValue(long personId, string field, string? value) =>
        OnStore(s => { s.SetCardValue(personId, field, value); return true; }, false);

    /// <summary>What memory reads off the user's own texts to someone: their language and how often they use emoji.</summary>
    private Dictionary<string, string> Learned(IReadOnlyList<string> ownTexts)
    {
        var learned = new Dictionary<string, string>(StringComparer.Ordinal);
        if (languages.DetectLanguage(string.Join("\n", ownTexts)) is { } language)
            learned["language"] = language;
        if (MemoryText.Style(ownTexts) is { } style)
            learned["emoji"] = style.Emoji;
        return learned;
    }

    /// <summary>The user's latest texts on a website, for telling their own lines from others'.</summary>
    internal IReadOnlyList<string> OwnTextsForHost(string host) =>
        host.Length == 0 ? [] : Read(s => s.OwnTextsAt("web:" + host.ToLowerInvariant()), []);
}
