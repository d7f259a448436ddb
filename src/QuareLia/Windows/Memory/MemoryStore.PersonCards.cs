/*
 * Stores and reads people's cards, phrases, suggestion summaries and per-message embedding vectors
 * in the SQLite memory store. Internal entry points take the gate lock themselves and then call
 * the Locked helpers, which expect the caller to hold it already. Embedding runs in a loop:
 * Unembedded lists messages not yet stamped with the current model tag, SaveVector writes the
 * chunk row and the stamp together, and Vectors, LatestVector and SpaceVectorsLocked read chunks
 * back by matching conversation, seq and that same tag. Cards live in people.card_user as a JSON
 * object of string pairs; CardObject parses it, CardText writes it, and SetCardValue round-trips
 * one field.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using QuareLia.Windows.Context;
using Microsoft.Data.Sqlite;

namespace QuareLia.Windows.Memory;

internal sealed partial class MemoryStore : IDisposable
{
    /// <summary>
    /// Carries a fixed message saying the memory file came from a newer QuareLia.
    /// </summary>
    internal sealed class NewerSchemaException : Exception
    {
        public NewerSchemaException()
            : base("A newer QuareLia made this memory file.") { }
    }
    private sealed record PersonLabels(long Person, string Key, IReadOnlySet<string> Labels);
    /// <summary>
    /// Rows with an empty used column are dropped in SQL, and rows whose used JSON parses to null
    /// or empty are dropped afterwards. Because LIMIT applies before that second filter, asking for
    /// 10 when 3 of them parse empty returns 7. The place shown is its stored name, or its key when
    /// the name is empty.
    /// </summary>
    internal List<MemorySuggestionSummary> RecentSuggestions(int limit)
    {
        lock (gate)
            return [.. Query("SELECT s.id, s.suggested, s.shown_at, s.outcome, s.used, COALESCE(c.title, ''), COALESCE(p.name, ''),\r\nCOALESCE(p.key, '') FROM suggestions s LEFT JOIN conversations c ON c.id = s.conversation_id\r\nLEFT JOIN places p ON p.id = c.place_id WHERE s.used <> '' ORDER BY s.shown_at DESC, s.id DESC LIMIT $1", limit).Select(r => (r, used: MemoryUsed.FromJson(S(r[4])))).Where(x => x.used?.IsEmpty == false).Select(x => new MemorySuggestionSummary(L(x.r[0]), S(x.r[1]), D(x.r[2]), S(x.r[3]), S(x.r[5]), S(x.r[6]).Length == 0 ? S(x.r[7]) : S(x.r[6]), x.used))];
    }
    internal void ForgetEdit(long suggestionId)
    {
        // An id with no matching row updates nothing and raises no error.
        lock (gate) Query("UPDATE suggestions SET edit = 'forgotten' WHERE id = $1", suggestionId);
    }
    static Vector? VectorOf(object?blob, object?scale)
    {
        // Returns null unless the blob is a byte array of exactly 1024 bytes and a scale is
        // present. The copy reinterprets each byte as signed, so 255 becomes -1.
        if (blob is not byte[] b || b.Length != 1024 || scale is null) return null;
        var s = new sbyte[b.Length];Buffer.BlockCopy(b, 0, s, 0, b.Length);return new(s, D(scale));
    }
    internal List<(long id, string text)> Unembedded(int limit)
    {
        // Lists newest first. Each call to SaveVector stamps its message with the same tag used
        // here, so that message drops out of later calls. Messages with empty text or any tag bit
        // in the mask are skipped.
        lock (gate) return [.. Query(
            "SELECT id, text FROM messages WHERE embedded <> $1 AND text <> '' AND (tags & 24) = 0 ORDER BY id DESC LIMIT $2",
            "2026.10.1", limit).Select(r => (L(r[0]), S(r[1])))];
    }
    internal void SaveVector(long messageId, sbyte[] values, double scale)
    {
        // The chunk upsert and the message stamp share one transaction, so a message is never
        // stamped without its vector. A missing message writes nothing. The unchecked cast maps -1
        // back to 255, the reverse of VectorOf. Re-embedding the same message overwrites its chunk
        // through the conflict clause.
        lock (gate) Transaction(() =>
        {
            var row = Query("SELECT conversation_id, seq FROM messages WHERE id = $1", messageId).FirstOrDefault();
            if (row is null) return;
            var blob = values.Select(v => unchecked((byte)v)).ToArray();
            Query("INSERT INTO chunks(conversation_id, kind, first_seq, last_seq, model, scale, vector) VALUES ($1, 1, $2, $2, $3, $4, $5)\r\nON CONFLICT(conversation_id, kind, first_seq, last_seq) DO UPDATE SET model = excluded.model,\r\nscale = excluded.scale, vector = excluded.vector",
                L(row[0]), L(row[1]), "2026.10.1", scale, blob);
            Query("UPDATE messages SET embedded = $1 WHERE id = $2", "2026.10.1", messageId);
        });
    }
    internal Dictionary<long, Vector> Vectors(IReadOnlyList<long> messageIds)
    {
        lock (gate) return VectorsLocked(messageIds);
    }
    Dictionary<long, Vector> VectorsLocked(IReadOnlyList<long> messageIds)
    {
        // Ids are read in batches of ReadWindow, so if ReadWindow were 100, 250 ids would take
        // three queries of 100, 100 and 50. The id parameters follow the model tag at $1, which is
        // why they are numbered from 2. Ids with no chunk for this model, or with a malformed
        // blob, are absent from the result, and duplicate ids collapse to one entry.
        var result = new Dictionary<long, Vector>();
        for (var offset = 0; offset < messageIds.Count; offset += ReadWindow)
        {
            var id = messageIds.Skip(offset).Take(ReadWindow).ToList();
            var sql = "SELECT m.id, c.vector, c.scale FROM messages m JOIN chunks c ON c.conversation_id = m.conversation_id\r\nAND c.kind = 1 AND c.first_seq = m.seq AND c.model = $1 WHERE m.id IN (" + Marks(id.Count, 2) + ")";
            var args = new List<object?> { "2026.10.1" }; args.AddRange(id.Cast<object?>());
            foreach (var row in Query(sql, args.ToArray()))
                if (VectorOf(row[1], row[2]) is { } vector) result[L(row[0])] = vector;
        }
        return result;
    }
    internal Vector? LatestVector(long conversationId, string text)
    {
        lock (gate) return LatestVectorLocked(conversationId, text);
    }
    Vector? LatestVectorLocked(long conversationId, string text)
    {
        // Picks the non-user message in the conversation with the highest seq whose text_key
        // matches the key of the given text and that has a chunk for this model. The unary plus
        // keeps SQLite from using an index for those two terms. Returns null when nothing matches.
        var row = Query(
            "SELECT c.vector, c.scale FROM messages m CROSS JOIN chunks c\r\nWHERE +m.conversation_id = $2 AND m.text_key = $3 AND +m.from_user = 0\r\nAND c.conversation_id = m.conversation_id AND c.kind = 1 AND c.first_seq = m.seq AND c.model = $1\r\nORDER BY m.seq DESC LIMIT 1",
            "2026.10.1", conversationId, MemoryText.Key(text)).FirstOrDefault();
        return row is null ? null : VectorOf(row[0], row[1]);
    }
    List<(long id, long conversation, long seq, string text, Vector vector)> SpaceVectorsLocked(long placeId, string account, long excluding, int limit = 1_000)
    {
        // Draws on non-user messages from other conversations in the same place and account,
        // newest id first. LIMIT applies before rows with unusable vectors are dropped, so fewer
        // than limit may come back.
        return [.. Query(
            "SELECT m.id, m.conversation_id, m.seq, m.text, c.vector, c.scale\r\nFROM messages m CROSS JOIN conversations v CROSS JOIN chunks c\r\nWHERE v.id = m.conversation_id AND v.place_id = $2 AND v.account = $3\r\nAND m.conversation_id <> $4 AND m.from_user = 0 AND (m.tags & 24) = 0\r\nAND c.conversation_id = m.conversation_id AND c.kind = 1 AND c.first_seq = m.seq AND c.model = $1\r\nORDER BY m.id DESC LIMIT $5",
            "2026.10.1", placeId, account, excluding, limit).Select(r => (r, vector: VectorOf(r[4], r[5]))).Where(x => x.vector != null)
            .Select(x => (L(x.r[0]), L(x.r[1]), L(x.r[2]), S(x.r[3]), x.vector!))];
    }
    /// <summary>
    /// Uses the same filter as SpaceVectorsLocked without requiring a chunk, and returns the text
    /// key instead of a vector.
    /// </summary>
    List<(long id, long conversation, long seq, string text, string key)> SpaceMessagesLocked(long placeId, string account, long excluding, int limit = 1_000)
        => [.. Query(
            "SELECT m.id, m.conversation_id, m.seq, m.text, m.text_key FROM messages m CROSS JOIN conversations v\r\nWHERE v.id = m.conversation_id AND v.place_id = $1 AND v.account = $2 AND m.conversation_id <> $3\r\nAND m.from_user = 0 AND (m.tags & 24) = 0 ORDER BY m.id DESC LIMIT $4",
            placeId, account, excluding, limit).Select(r => (L(r[0]), L(r[1]), L(r[2]), S(r[3]), S(r[4])))];
    internal static string? CardText(SortedDictionary<string, string> card)
    {
        // An empty card gives null, so the column is cleared rather than set to an empty object.
        // The sorted keys keep the JSON in a stable order.
        return card.Count == 0 ? null : JsonSerializer.Serialize(card);
    }
    internal static Dictionary<string, string> CardObject(string? text)
    {
        // Parsing is lenient. Null, empty, malformed or non-object JSON gives an empty map, and
        // non-string values are dropped, so {"a":"x","b":2} yields only a=x.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(text)) return values;
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return values;
            foreach (var property in document.RootElement.EnumerateObject())
                if (property.Value.ValueKind == JsonValueKind.String) values[property.Name] = property.Value.GetString()!;
        }
        catch (JsonException) { }
        return values;
    }
    static string PlaceShown(string key, string storedName)
    {
        // Returns the registry's name for the place if it is non-empty, and otherwise the key. The
        // stored name is only passed through to the registry.
        var renamed = AppContextRegistry.PlaceName(key, storedName);
        return renamed is { Length: > 0 } ? renamed : key;
    }
    List<MemoryAlias> AliasesLocked(long personId, IReadOnlySet<long>? leftOut = null)
    {
        // Left-out place ids are long values joined into the SQL text in sorted order. A null or
        // empty set adds no filter. An alias counts as linked unless its link is exactly
        // "unlinked". Rows are ordered by the stored place name, which may differ from the name
        // shown.
        return [.. Query(
            "SELECT a.id, pl.name, pl.key, a.label, a.link FROM aliases a JOIN places pl ON pl.id = a.place_id\r\nWHERE a.person_id = $1 " + (leftOut is { Count: > 0 } ? "AND pl.id NOT IN (" + string.Join(",", leftOut.Order()) + ")\r\n" : "") + "ORDER BY pl.name",
            personId).Select(a => new MemoryAlias(L(a[0]), PlaceShown(S(a[2]), S(a[1])), S(a[3]), S(a[4]) != "unlinked"))];
    }
    internal MemoryPersonCardSource? PersonCard(long personId)
    {
        lock (gate)
        {
            // Returns null for an unknown id or for the user's own row. The message count,
            // conversations and aliases all leave out places from LeftOutPlacesLocked. At most 12
            // phrases are returned, highest score first with ties broken by phrase.
            var row = Query("SELECT name, card_user FROM people WHERE id = $1 AND is_user = 0", personId).FirstOrDefault();
            if (row is null) return null;
            var left = LeftOutPlacesLocked();
            var conversations = PersonConversations(personId, null, left, false);
            var texts = OwnTextsToLocked(conversations);
            var phrases = Query("SELECT phrase FROM expressions WHERE person_id = $1 ORDER BY score DESC, phrase LIMIT $2",
                personId, 12).Select(r => S(r[0])).ToList();
            var messages = (int)L(Query("SELECT count(*) FROM messages WHERE person_id = $1 AND " + InUse(left, "conversation_id"), personId)[0][0]);
            return new MemoryPersonCardSource(personId, S(row[0]), AliasesLocked(personId, left), messages, conversations.Count,
                CardObject(row[1] as string), texts, phrases);
        }
    }
    internal List<long> PeopleWithPrivateConversations()
    {
        lock (gate)
            return PeopleWithPrivateConversationsLocked(LeftOutPlacesLocked());
    }
    List<long> PeopleWithPrivateConversationsLocked(IReadOnlySet<long> leftOut)
    {
        return ChatView.All(this).Listed(LeftOutConversationsLocked(leftOut));
    }
    internal List<MemoryPersonListSource> PeopleList()
    {
        // The gate is held only while computing left-out conversations and while reading each
        // person, and ChatView does its work outside it. Data can therefore change between steps:
        // people deleted in the meantime are skipped, and people with no written conversations get
        // zero messages and no texts.
        HashSet<long> left;
        List<long> conversations;
        Dictionary<long, (int messages, List<long> conversations)> writes;
        lock (gate)
        {
            left = LeftOutConversationsLocked(LeftOutPlacesLocked());
        }
        var view = ChatView.All(this);
        conversations = view.Listed(left);
        writes = view.WrittenConversationsByPerson(left, 8);
        var result = new List<MemoryPersonListSource>(conversations.Count);
        foreach (var id in conversations)
            lock (gate)
            {
                var row = Query("SELECT name, card_user FROM people WHERE id = $1 AND is_user = 0", id).FirstOrDefault();
                if (row is null) continue;
                var shown = writes.TryGetValue(id, out var hit) ? hit : (messages: 0, conversations: []);
                result.Add(new MemoryPersonListSource(id, S(row[0]), shown.messages, CardObject(row[1] as string),
                    OwnTextsToLocked(shown.conversations)));
            }
        return result;
    }
    List<string> OwnTextsToLocked(IReadOnlyList<long> conversations, int limit = 60)
    {
        // Each conversation contributes up to limit of the user's own messages, and the merged
        // rows are then cut back to limit overall. With 3 conversations and a limit of 60, up to
        // 180 rows are fetched and 60 are kept, newest first with ties broken by id.
        var rows = new List<(double first, long id, string text)>();
        foreach (var conversation in conversations)
            rows.AddRange(Query(
                "SELECT first_seen, id, text FROM messages WHERE conversation_id = $1 AND from_user = 1 AND (tags & 24) = 0\r\nORDER BY first_seen DESC, id DESC LIMIT $2",
                conversation, limit).Select(r => (D(r[0]), L(r[1]), S(r[2]))));
        return [.. rows.OrderByDescending(r => r.first).ThenByDescending(r => r.id).Take(limit).Select(r => r.text)];
    }
    internal void SetCardValue(long personId, string field, string? value)
    {
        // Fields outside MemoryText.CardFields are ignored silently. A null result from CardValue
        // removes the field, and removing the last field stores null through CardText.
        if (!MemoryText.CardFields.Contains(field)) return;
        lock (gate)
        {
            var row = Query("SELECT card_user FROM people WHERE id = $1 AND is_user = 0", personId).FirstOrDefault();
            if (row is null) return;
            var card = new SortedDictionary<string, string>(CardObject(row[0] as string), StringComparer.Ordinal);
            var stored = MemoryText.CardValue(field, value);
            if (stored == null)
                card.Remove(field);
            else
                card[field] = stored;
            Query("UPDATE people SET card_user = $1 WHERE id = $2", CardText(card), personId);
        }
    }
    internal void RemovePhrase(long personId, string phrase)
    {
        // A phrase whose key is empty does nothing. bankEpoch is raised inside the transaction.
        // The block row is insert-or-ignore, so repeating the call is harmless. Each stored phrase
        // whose key equals the expected one is deleted, even if its raw text differs. The phrase
        // list is fully read into memory before any delete runs.
        var expected = MemoryText.Key(phrase);
        if (expected.Length == 0) return;
        lock (gate)
            Transaction(() =>
            {
                bankEpoch++;
                Query("INSERT OR IGNORE INTO phrase_blocks(person_id, phrase_key) VALUES ($1, $2)", personId, expected);
                foreach (var text in Query("SELECT phrase FROM expressions WHERE person_id = $1", personId).Select(r => S(r[0])).ToList())
                    if (MemoryText.Key(text) == expected)
                        Query("DELETE FROM expressions WHERE person_id = $1 AND phrase = $2", personId, text);
            });
    }

    readonly record struct Checked(bool Held = false, string? Refusal = null, string? Renamed = null);
    /// <summary>
    /// Counts the values in reasons that equal the given reason exactly.
    /// </summary>
    int CountReasons(string reason) =>
        reasons.Values.Count(r => r == reason);
    /// <summary>
    /// Records why on the state's trace when a trace exists and always returns null, so a caller
    /// can return the result directly.
    /// </summary>
    static MemoryPayloadSource? Skip(string why, ref mu state)
    {
        if (state.trace is not null) state.trace.Skipped = why;
        return null;
    }
    private sealed partial record ChatRow(long PlaceId, string Account, string Key, MemoryText.ChatRecord Record, long? PersonId);
}
