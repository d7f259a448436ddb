using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace QuareLia.Windows.Memory;

internal sealed partial class MemoryStore : IDisposable
{
    internal void RecordOutcome(long suggestionId, string outcome)
    {
        lock (gate)
            Transaction(() =>
            {
                var row = Query("SELECT conversation_id, request_type, outcome FROM suggestions WHERE id = $1", suggestionId).FirstOrDefault();
                // An outcome is recorded only once, on a row still marked "shown". Later calls for
                // the same id change nothing, so the proactive counters are never counted twice.
                if (row is null || S(row[2]) != "shown")
                    return;
                Query("UPDATE suggestions SET outcome = $1 WHERE id = $2", outcome, suggestionId);
                // Only proactive suggestions that belong to a conversation feed its proactive
                // counters.
                if (S(row[1]) != "proactive" || row[0] is null)
                    return;
                // Every outcome other than "accepted" counts as dismissed. The column name is
                // chosen from two fixed strings, which is why it can be placed into the SQL text
                // directly.
                var column = outcome == "accepted" ? "proactive_accepted" : "proactive_dismissed";
                Query($"UPDATE conversations SET {column} = {column} + 1 WHERE id = $1", L(row[0]));
            });
    }

    internal void RecordSentSuggestion(long conversationId, string suggested, string sent, MemoryText.EditKind edit)
    {
        lock (gate)
        {
            // When the same text was suggested more than once, the most recently shown suggestion
            // takes the sent text. If no suggestion matches, the call does nothing.
            var row = Query("SELECT id FROM suggestions WHERE conversation_id = $1 AND suggested = $2 ORDER BY shown_at DESC LIMIT 1",
                conversationId, suggested).FirstOrDefault();
            if (row is null)
                return;
            Query("UPDATE suggestions SET outcome = 'sent', sent_text = $1, edit = $2 WHERE id = $3",
                sent, MemoryText.Name(edit), L(row[0]));
        }
    }

    /// <summary>A conversation off the list, and a chat task either way: text still sends.</summary>
    internal bool Quiet(long conversationId)
    {
        lock (gate)
            return QuietLocked(conversationId);
    }

    private bool QuietLocked(long conversationId) =>
        L(Query("SELECT quiet FROM conversations WHERE id = $1", conversationId).FirstOrDefault()?[0]) == 1;

    /// <summary>
    /// Which `place account key` are marked out of Quick Reply, and the conversation
    /// each still maps to, for the expression pass: it reads bank conversations, and
    /// a key edited to the opposite does relabel the one that was read.
    /// </summary>
    internal Dictionary<string, long> QuietCandidates()
    {
        lock (gate)
        {
            // A disconnected account forgets the conversation without telling the store, so
            // a warmup built from the flag alone relabelled conversations the place no
            // longer held.
            var away = InUse(LeftOutPlacesLocked(), "c.id");
            var result = new Dictionary<string, long>(System.StringComparer.Ordinal);
            foreach (var row in Query($"""
                SELECT p.key, k.account, k.key, c.id
                FROM conversation_keys k JOIN conversations c ON c.id = k.conversation_id JOIN places p ON p.id = k.place_id
                WHERE c.quiet = 1 AND {away}
                """))
                result[string.Join('\u001F', S(row[0]), S(row[1]), S(row[2]))] = L(row[3]);
            return result;
        }
    }

    /// <summary>
    /// Sets a conversation's expression mode. The expression counts fed by the editor
    /// restart with it: only counts from the next answer on reach the expressions.
    /// </summary>
    internal void SetQuietMode(long conversationId, int mode, double now)
    {
        lock (gate)
        {
            // Resetting the proactive counters and counts_since together means the counts from
            // before the mode change never mix with counts taken under the new mode.
            Query("""
                UPDATE conversations SET quiet = $1, proactive_shown = 0, proactive_accepted = 0, proactive_dismissed = 0,
                counts_since = $2 WHERE id = $3
                """, mode, now, conversationId);
            RefreshReasonsOf(conversationId);
        }
    }

    /// <summary>A page the model read before. Free, so it reads the full window too.</summary>
    internal (string Kind, double Confidence, double Updated)? PageKind(string pageKey)
    {
        lock (gate)
        {
            var row = Query("SELECT kind, confidence, updated FROM page_kinds WHERE page_key = $1", pageKey).FirstOrDefault();
            if (row is null)
                return null;
            // Each read of a known page kind bumps its use count. A page that has never been seen
            // returns null and leaves no row.
            Query("UPDATE page_kinds SET uses = uses + 1 WHERE page_key = $1", pageKey);
            return (S(row[0]), D(row[1]), D(row[2]));
        }
    }

    internal void SetPageKind(string pageKey, string kind, double confidence, double time)
    {
        lock (gate)
            Query("""
                INSERT INTO page_kinds(page_key, kind, confidence, updated) VALUES ($1, $2, $3, $4)
                ON CONFLICT(page_key) DO UPDATE SET kind = excluded.kind, confidence = excluded.confidence, updated = excluded.updated
                """, pageKey, kind, confidence, time);
    }

    // -- Remembered page lines ------------------------------------------------

    /// <summary>Records lines a capture just read from one surface, evicting the surface's own rows past the cap.</summary>
    internal void RecordPageLines(string surfaceKey, IReadOnlyCollection<string> lineKeys, double time)
    {
        // An empty batch returns before taking the lock, so the cap is not enforced on that call.
        if (lineKeys.Count == 0)
            return;
        lock (gate)
            Transaction(() =>
            {
                // Empty keys are skipped and duplicates are merged, so each line is upserted once.
                // A line seen again only has its seen time refreshed.
                foreach (var lk in lineKeys.Where(k => k.Length > 0).Distinct())
                    Query("""
                        INSERT INTO page_lines(surface_key, line_key, seen) VALUES ($1, $2, $3)
                        ON CONFLICT(surface_key, line_key) DO UPDATE SET seen = excluded.seen
                        """, surfaceKey, lk, time);
                // The cap caps each surface, not the bank: chats share the place key, so a bank-wide
                // cap let one busy chat evict the rows a per-page recall needs.
                Query("""
                    DELETE FROM page_lines WHERE surface_key = $1 AND line_key NOT IN
                    (SELECT line_key FROM page_lines WHERE surface_key = $1 ORDER BY seen DESC LIMIT $2)
                    """, surfaceKey, PageLinesPerSurface);
            });
    }

    internal HashSet<string> PageLineKeys(string surfaceKey)
    {
        lock (gate)
            return Query("SELECT line_key FROM page_lines WHERE surface_key = $1", surfaceKey)
                .Select(r => S(r[0])).ToHashSet(System.StringComparer.Ordinal);
    }

    // -- Browsing -------------------------------------------------------------

    private static string Listed(IReadOnlySet<long> leftOut, string c) =>
        $"{InUse(leftOut, c + ".id")} AND ({c}.quiet = 1 OR EXISTS (SELECT 1 FROM messages own " +
        $"WHERE own.conversation_id = {c}.id AND own.from_user = 1 AND own.text <> ''))";

    internal List<MemoryConversationSummary> Conversations()
    {
        lock (gate)
            return Query($"""
                SELECT c.id, p.key, p.name, c.title, c.kind, (SELECT count(*) FROM messages m WHERE m.conversation_id = c.id),
                c.last_seen, c.quiet, c.is_group FROM conversations c JOIN places p ON p.id = c.place_id
                WHERE {Listed(LeftOutPlacesLocked(), "c")} ORDER BY c.last_seen DESC
                """)
                .Select(r => new MemoryConversationSummary(L(r[0]), S(r[1]), S(r[2]),
                    ShownTitle(L(r[0]), S(r[3]), r[8] is not null && L(r[8]) == 0), S(r[4]), (int)L(r[5]),
                    D(r[6]), L(r[7]) == 1, (int)L(r[7])))
                .ToList();
    }

    /// <summary>The other person's name stands in for a title that was never given.</summary>
    private string ShownTitle(long conversationId, string title, bool oneToOne)
    {
        var others = Query("""
            SELECT x.name FROM participants pa JOIN people x ON x.id = pa.person_id
            WHERE pa.conversation_id = $1 AND x.is_user = 0 ORDER BY x.id
            """, conversationId).Select(r => S(r[0])).ToList();
        // A name that is empty after MemoryText.Strip does not count as the other person's name,
        // so the stored title or the name list is used instead.
        if (oneToOne && others.Count == 1 && MemoryText.Strip(others[0]).Length > 0)
            return others[0];
        return title.Length > 0 ? title : MemoryText.NameList(others);
    }

    internal List<MemoryPersonSummary> People()
    {
        lock (gate)
            return Query("""
                SELECT p.id, p.name, (SELECT count(*) FROM messages m WHERE m.person_id = p.id)
                FROM people p WHERE p.is_user = 0 ORDER BY p.name COLLATE NOCASE
                """)
                .Select(r => new MemoryPersonSummary(L(r[0]), S(r[1]), (int)L(r[2]), AliasesLocked(L(r[0]), null)))
                .ToList();
    }

    // -- Deletion -------------------------------------------------------------

    internal void DeleteConversation(long id)
    {
        lock (gate)
        {
            // The raw chat keys the conversation remembered: erasure is the user's right, sibling
            // or not, and every store that copies text out of them goes in the same transaction.
            var chats = ChatsOfConversationLocked(id);
            Transaction(() =>
            {
                var people = Query("""
                    SELECT person_id FROM participants WHERE conversation_id = $1
                    UNION SELECT person_id FROM messages WHERE conversation_id = $1 AND person_id IS NOT NULL
                    """, id).Select(r => L(r[0])).ToHashSet();
                // People linked only through a chat handle also lose their expressions, not just
                // the participants and senders.
                foreach (var (place, account, key) in chats)
                    if (ChatRowLocked(place, account, key) is { } chat && chat.PersonId is { } chatPerson)
                        people.Add(chatPerson);
                // bankEpoch moves inside the transaction, before any rows go, so that readers can
                // tell the bank changed.
                bankEpoch++;
                foreach (var person in people)
                {
                    Query("DELETE FROM expressions WHERE person_id = $1", person);
                    Query("UPDATE people SET expressions_basis = 0 WHERE is_user = 0 AND id = $1", person);
                }
                Query("DELETE FROM conversations WHERE id = $1", id);
                // No conversation left for the contact: its handle goes. People are never erased.
                foreach (var (place, account, key) in chats)
                    if (ChatConversationsLocked(place, account, key).Count == 0)
                        Query("DELETE FROM chats WHERE place_id = $1 AND account = $2 AND key = $3", place, account, key);
                // Only people left with no participants, messages or chats are removed. The user's
                // own row is never removed here.
                foreach (var person in people)
                    Query("""
                        DELETE FROM people WHERE id = $1 AND is_user = 0
                        AND NOT EXISTS (SELECT 1 FROM participants WHERE person_id = $1)
                        AND NOT EXISTS (SELECT 1 FROM messages WHERE person_id = $1)
                        AND NOT EXISTS (SELECT 1 FROM chats WHERE person_id = $1)
                        """, person);
                DropEmptyPeople();
            });
            // Reasons are refreshed after the transaction has committed, using the chat keys
            // captured at the start.
            RefreshReasons(chats);
        }
    }

    /// <summary>
    /// The user erased a sent reply in the Messages app: the surface's gap gate, its
    /// sign-run and its chat standing follow, so the next memorized read re-judges the
    /// doorway instead of deducing against a gate keyed on the erased message.
    /// <paramref name="turns"/> is the page the erasure left standing (the Messages
    /// composer clears its chained transcripts); absent, the surface resets.
    /// </summary>
    internal void ReadWithoutKey(string placeKey, string account, IReadOnlyList<string> turns = null, double time = 0)
    {
        var key = placeKey + '\u001F' + account;
        lock (gate)
        {
            // A hold kept for this place and account is dropped before the standing resets, so
            // nothing keyed on the erased message survives.
            if (holds.TryGetValue(key, out var held))
                held.Drop();
            standing.Reset(key);
            if (!chatStands.TryGetValue(key, out var stand))
                return;
            // Without turns the chat stand is forgotten completely. With turns it is stepped once
            // against the page that remains.
            if (turns is null)
                chatStands.Remove(key);
            else
                stand.Step(new MemoryText.ChatSignRead(null, time, turns, null, null, null, false, false));
        }
    }

    internal void DeletePerson(long id)
    {
        // The user's own person row can never be deleted.
        if (id == UserPersonId)
            return;
        lock (gate)
        {
            Transaction(() =>
            {
                bankEpoch++;
                var touched = Query("SELECT DISTINCT conversation_id FROM messages WHERE person_id = $1", id)
                    .Select(r => L(r[0])).ToList();
                Query("DELETE FROM messages WHERE person_id = $1", id);
                Query("DELETE FROM chats WHERE person_id = $1", id);
                Query("DELETE FROM people WHERE id = $1", id);
                // The conversations the person left empty are removed too, with their chats.
                var emptied = touched.Where(c => Query("SELECT 1 FROM messages WHERE conversation_id = $1 LIMIT 1", c).Count == 0).ToList();
                var orphaned = emptied.SelectMany(ChatsOfConversationLocked).Distinct().ToList();
                foreach (var c in emptied)
                    Query("DELETE FROM conversations WHERE id = $1", c);
                foreach (var (place, account, key) in orphaned)
                    if (ChatConversationsLocked(place, account, key).Count == 0)
                        Query("DELETE FROM chats WHERE place_id = $1 AND account = $2 AND key = $3", place, account, key);
            });
            RefreshAllReasons();
        }
    }

    /// <summary>The stand-in text a forgotten message keeps, derived from the erased text key.</summary>
    internal static string Tombstone(string textKey) =>
        ForgottenPrefix + System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(textKey))).ToLowerInvariant();

    /// <summary>
    /// The user marked a passage mistaken: its text leaves the store while the row keeps
    /// its place as remembered history. Only this row's chunks go, because erasing the
    /// phrases memory owns belongs to the writing surface, which knows their own words.
    /// </summary>
    internal void ForgetMessage(long id)
    {
        lock (gate)
        {
            var conversation = Transaction(() =>
            {
                var row = Query("SELECT conversation_id, seq, text_key FROM messages WHERE id = $1", id).FirstOrDefault();
                if (row is null)
                    return (long?)null;
                bankEpoch++;
                // Only the chunks whose seq range covers this message are deleted.
                Query("DELETE FROM chunks WHERE conversation_id = $1 AND first_seq <= $2 AND last_seq >= $2",
                    L(row[0]), L(row[1]));
                var key = S(row[2]);
                // A message that was already forgotten keeps its tombstone, which makes forgetting
                // the same message again idempotent.
                var stand = key.StartsWith(ForgottenPrefix, System.StringComparison.Ordinal) ? key : Tombstone(key);
                // The text goes, but the row and its seq stay so the history keeps its shape. Bit
                // 1 and ForgottenTag are added to the existing tags.
                Query("UPDATE messages SET text = '', text_key = $1, tags = tags | 1 | $2, loop = 0, embedded = '' WHERE id = $3",
                    stand, ForgottenTag, id);
                return L(row[0]);
            });
            if (conversation is { } c)
                RefreshReasonsOf(c);
        }
    }

    internal byte[] Export()
    {
        lock (gate)
        {
            var conversations = Query("""
                SELECT c.id, p.key, p.name, c.title, c.kind, c.first_seen, c.last_seen FROM conversations c
                JOIN places p ON p.id = c.place_id ORDER BY c.id
                """)
                .Select(c => new Dictionary<string, object?>
                {
                    ["place"] = S(c[1]), ["placeName"] = S(c[2]),
                    ["title"] = S(c[3]), ["kind"] = S(c[4]), ["firstSeen"] = D(c[5]), ["lastSeen"] = D(c[6]),
                    ["messages"] = Query("""
                        SELECT m.seq, m.sender, m.from_user, m.text, m.first_seen, COALESCE(p.name, '') FROM messages m
                        LEFT JOIN people p ON p.id = m.person_id WHERE m.conversation_id = $1 AND m.text <> '' ORDER BY m.seq
                        """, L(c[0]))
                        .Select(m => new Dictionary<string, object?>
                        {
                            ["seq"] = L(m[0]), ["sender"] = S(m[1]), ["fromUser"] = L(m[2]) == 1,
                            ["text"] = S(m[3]), ["firstSeen"] = D(m[4]), ["person"] = S(m[5])
                        }).ToList()
                }).ToList();
            return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                new Dictionary<string, object?> { ["version"] = 4, ["conversations"] = conversations },
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        }
    }

    internal (int Conversations, int Messages, int People, int Listed) Counts()
    {
        lock (gate)
        {
            var r = Query($"""
                SELECT (SELECT count(*) FROM conversations), (SELECT count(*) FROM messages),
                (SELECT count(*) FROM people WHERE is_user = 0),
                (SELECT count(*) FROM conversations c WHERE {Listed(LeftOutPlacesLocked(), "c")})
                """)[0];
            return ((int)L(r[0]), (int)L(r[1]), (int)L(r[2]), (int)L(r[3]));
        }
    }

    internal static void Remove(string path)
    {
        // The SQLite sidecar files go along with the database. A file that is locked or missing is
        // skipped without an error.
        foreach (var suffix in new[] { "", "-wal", "-shm", "-journal" })
            try { File.Delete(path + suffix); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private static string Marks(int count, int first = 1) =>
        string.Join(",", Enumerable.Range(first, count).Select(i => "$" + i));

    /// <summary>
    /// The conversations that describe someone: the reply over the contact's chat
    /// keys, verified against the message participants, plus every conversation they
    /// join. The current conversation roots the view alone: contact chats merge by
    /// sender, and a conversation merging into it through a shared place key is
    /// not its partner just because the merge moved its chat key.
    /// </summary>
    private List<long> PersonConversations(long personId, long? current, IReadOnlySet<long> leftOut, bool listed = false)
    {
        var conversations = Query("""
            SELECT DISTINCT k.conversation_id FROM chats ch JOIN conversation_keys k ON k.place_id = ch.place_id
            AND k.account = ch.account AND k.key IN (ch.key, ch.key || '|group', ch.key || '|oneToOne') WHERE ch.person_id = $1
            UNION SELECT conversation_id FROM participants WHERE person_id = $1
            """, personId).Select(r => L(r[0])).ToList();
        // The chat store places chains by key: a drifted handle leaves chats with no
        // conversation of their own before the cleanup reaches them, and the conversation
        // they chain to is still the one the partner wrote in.
        var view = ChatView.Around(this, conversations, 2);
        var blocked = LeftOutConversationsLocked(leftOut);
        var extra = view.Complete.Where(id => !blocked.Contains(id) && view.PersonOf(id) == personId &&
            (!listed || view.Conversations[id] is { } c && (c.UserLine || c.Quiet))).OrderByDescending(id => view.Conversations[id].LastSeen)
            .ThenByDescending(id => id).Take(8).ToList();
        if (current is not { } c0 || extra.Contains(c0))
            return extra;
        // The current conversation always comes first. The list is then trimmed to seven extras so
        // the total stays at eight.
        return [c0, .. extra.Take(7)];
    }

    private HashSet<long> LeftOutConversationsLocked(IReadOnlySet<long> leftOut)
    {
        // With no places left out, no query runs and the result is empty.
        if (leftOut.Count == 0)
            return [];
        // The ids are longs and are joined into the IN list directly. Ordering them keeps the SQL
        // text stable.
        var ids = string.Join(",", leftOut.Order());
        // Every conversation of a left-out place is named by its key rows; the
        // conversations.place_id copy drifts after a reassignment, and the subsystems that
        // already read the keys (consolidation, the view, identity) keep the two apart.
        return Query($"SELECT id FROM conversations WHERE place_id IN ({ids}) UNION SELECT conversation_id FROM conversation_keys WHERE place_id IN ({ids})")
            .Select(r => L(r[0])).ToHashSet();
    }

    internal long? OtherPerson(long conversationId)
    {
        lock (gate)
            return OtherPersonLocked(conversationId);
    }

    // The keyed history across the reply chain: one-to-one reads place, account and
    // handle, merging by sender, and the conversation switcher follows account pairs,
    // so one pair may chain several conversations. Discovery follows the chain whole.
    private long? OtherPersonLocked(long conversationId) =>
        ChatView.Around(this, [conversationId], 1).PersonOf(conversationId);

    private List<MemoryPayloadSource.Pair> ReplyPairs(IReadOnlyList<long> conversations)
    {
        // Every build reports the newest link of an old reply, so one sent message is
        // remembered once however many reads see it; the cap keeps the most recent.
        var found = new List<(double When, long Seq, MemoryPayloadSource.Pair Pair)>();
        foreach (var conversation in conversations)
        {
            // History may be chunk-consolidated: a run with no rows is inside a chunk
            // and proves nothing, so pairs never bridge a gap and rows carry their seq
            // for the run check.
            var rows = Query("""
                SELECT id, from_user, text, tags, first_seen, seq FROM messages WHERE conversation_id = $1
                ORDER BY seq DESC LIMIT $2
                """, conversation, PairWindow);
            // Two rows pair only when their seq values are consecutive. A missing seq means the
            // run sits inside a consolidated chunk, so nothing is deduced across the gap.
            bool Follows(int index) => index > 0 && L(rows[index][5]) == L(rows[index - 1][5]) + 1;
            // The query reads newest first so that LIMIT keeps the latest PairWindow rows.
            // Reversing puts them in ascending seq order, which the run scan and Follows rely on.
            rows.Reverse();
            for (var i = 0; i < rows.Count;)
            {
                if (L(rows[i][1]) != 1)
                {
                    i++;
                    continue;
                }
                var end = i + 1;
                // A run of the user's own messages extends only while the seq values stay
                // consecutive. For seqs 10, 11, 13 from the user, 10–11 is one run and 13 starts
                // another.
                while (end < rows.Count && L(rows[end][1]) == 1 && Follows(end))
                    end++;
                // A consecutive adjacent message is the one that verifies the reply: the
                // seq distance makes the request-window overlap hold by construction.
                var sent = Enumerable.Skip(rows, i).Take(end - i).ToList();
                // The message that answers the run is the single row just before it, and only when
                // that row is not from the user and its seq is exactly one lower.
                var adjacent = Follows(i) && L(rows[i - 1][1]) != 1 ? rows[i - 1] : null;
                List<object[]> checkedRows = adjacent is null ? sent : [.. sent, adjacent];
                // A pair is dropped whole when any of its rows, the answered message included,
                // carries a NeverUsed bit.
                if (!checkedRows.Any(r => (L(r[3]) & NeverUsed) != 0))
                {
                    string? shown = adjacent is null ? null : S(adjacent[2]);
                    var said = string.Join("\n", sent.Select(r => S(r[2])));
                    var pair = new MemoryPayloadSource.Pair(shown, said,
                        ((adjacent is null ? [] : new long[] { L(adjacent[0]) }).Concat(sent.Select(r => L(r[0]))).ToList()));
                    // Pairs are dated by the last sent message of the run. That time and id give a
                    // stable order across conversations.
                    found.Add((D(sent[^1][4]), L(sent[^1][0]), pair));
                }
                i = end;
            }
        }
        // This keeps the PairCap most recent pairs in oldest-first order. With 30 found and a cap
        // of 20, the first 10 are skipped. Math.Max keeps the skip count at zero when fewer pairs
        // are found than the cap allows.
        return found.OrderBy(t => t.When).ThenBy(t => t.Seq).Select(t => t.Pair).Skip(System.Math.Max(0, found.Count - PairCap)).ToList();
    }

    // -- Observations ---------------------------------------------------------

    /// <summary>
    /// The chat a payload request keyed, read back once against its discovery.
    /// The optimistic lock checks the sale slot only; the conversation may have
    /// been erased or marked out of Quick Reply while the model generated, and a
    /// request must never land in a conversation that is no longer the one it saw.
    /// </summary>
    private (long Place, string Account, HashSet<long> LeftOutPlaces)? RequestConversationLocked(
        MemoryPayloadQuery query, out string skipped, MemoryPayloadTrace trace = null, long entered = 0)
    {
        skipped = null;
        var row = Query("SELECT place_id, account FROM conversations WHERE id = $1", query.ConversationId).FirstOrDefault();
        if (row is null)
        {
            skipped = "the conversation is gone";
            return null;
        }
        // The gap check runs only when the request saw lines. An empty or null Shown list skips
        // it.
        if (query.Shown is { Count: > 0 } shown)
        {
            var labels = LabelsOf(query.ConversationId, L(row[0]));
            var (stored, _, keys) = StoredKeys(query.ConversationId, labels);
            var plan = MemoryText.PlanMerge(stored, VisibleKeys(shown, stored, labels), true, Gaps(keys));
            if (trace is not null)
                trace.GapCheckMs = System.Diagnostics.Stopwatch.GetElapsedTime(entered).TotalMilliseconds;
            // A window that shares nothing with the stored history counts as a different
            // conversation, and the request is dropped.
            if (plan.Action == MemoryText.MergeAction.Gap)
            {
                skipped = "the window shares nothing with the stored conversation";
                return null;
            }
        }
        // The left-out places are returned to the caller so it does not have to read them again
        // under the same lock.
        var away = LeftOutPlacesLocked();
        if (LeftOutLocked(query.ConversationId, away))
        {
            skipped = "a place of the conversation is left out";
            return null;
        }
        return (L(row[0]), S(row[1]), away);
    }
}
