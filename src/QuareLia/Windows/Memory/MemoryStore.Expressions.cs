/*
 * Finds past exchanges that resemble the latest message and returns the user's own replies to
 * them. It also builds and saves each contact's expression bank, and answers smaller lookups about
 * tags, suggestions, message summaries and frequently repeated own texts. The public entry points
 * take `gate` before touching the database; the `…Locked` helpers and `UsualAnswers` take no lock
 * themselves. `ExpressionCandidates` hands out `bankEpoch` with its result, and `SaveExpressions`
 * writes only if `bankEpoch` still holds that value, so a bank computed before a change is
 * dropped.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace QuareLia.Windows.Memory;

// The SQLite bank.  messages is the true, whole transcript: the latest
// PAGE of messages from Messenger only ever grows it, and nothing is
// ever deleted, so history survives Messenger's two-thousand-message
// retention.  places keyed by the opaque id from the page ::view URL;
// display names are stored as last seen but never used for identity.
// Everything synchronous under one lock; the connection is
// SQLITE_OPEN_FULLMUTEX anyway.
internal sealed partial class MemoryStore : System.IDisposable
{
    /// <summary>
    /// Uses the vector path when `latest` is given and the keyword path otherwise. Both paths keep
    /// at most `OwnTextCount` close hits and turn each into a Pair of `hit.Item4`, the following
    /// reply run, and the ids of the hit and its run. `MemoryText.SelectScored` then picks from
    /// their scores. `mark`, when given, receives progress notes with counts.
    /// </summary>
    private List<MemoryPayloadSource.Pair> UsualAnswers(
        MemoryPayloadQuery query, long placeId, string account,
        MemoryStore.Vector? latest, System.Action<string> mark = null)
    {
        if (latest is { } q)
        {
            // `Scored` is a lazy iterator, but `ToList` on its return runs it straight away, so
            // every query finishes before this method returns.
            IEnumerable<MemoryPayloadSource.Pair> Scored()
            {
                var spaces = SpaceVectorsLocked(
                        placeId, account, query.ConversationId,
                        MemoryStore.SpaceWindow);
                mark?.Invoke($"space vectors ({spaces.Count})");
                // Drops hits whose cosine score is under 0.85, keeps the best `OwnTextCount`
                // (higher `hit.Item1` wins ties), and then re-sorts them by `Item1` ascending. For
                // example, with a limit of two and scores 0.90 at `Item1` 5, 0.90 at 8 and 0.86 at
                // 2, it keeps 8 and 5 and returns them as 5, 8.
                var nearest = (from hit in spaces
                    let v = hit.Item5
                    select (hit,
                        score: MemoryText.Cosine(v.Values, v.Scale,
                            q.Values, q.Scale))
                    into x where x.score >= 0.85 select x)
                    .OrderByDescending(x => x.score)
                    .ThenByDescending(x => x.hit.Item1).Take(OwnTextCount)
                    .OrderBy(x => x.hit.Item1).ToList();
                mark?.Invoke($"likeness ({nearest.Count} near)");
                var scored = new List<(MemoryPayloadSource.Pair Pair, double score)>();
                var seen = new HashSet<string>(System.StringComparer.Ordinal);
                foreach (var (m, score) in nearest)
                {
                    // A hit is skipped when no reply run follows it, or when an earlier hit in
                    // `Item1` order already gave a reply with the same `MemoryText.Key`.
                    if (ReplyRun(m.Item2, m.Item3) is not var (reply, ids)
                        || !seen.Add(MemoryText.Key(reply)))
                        continue;
                    scored.Add((new MemoryPayloadSource.Pair(m.Item4, reply,
                        [m.Item1, .. ids]), score));
                }
                // `SelectScored` returns positions in the score list, and these are mapped back to
                // their Pairs.
                return from i in MemoryText.SelectScored(
                        scored.Select(c => c.score).ToList(),
                        2, 0.85)
                       select scored[i].Pair;
            }
            return Scored().ToList();
        }

        // With no content keys in the latest text, the method returns an empty list without
        // querying.
        var latestKeys = MemoryText.ContentKeys(query.Latest);
        if (latestKeys.Count == 0) return [];
        var introduced = SpaceMessagesLocked(placeId, account,
            query.ConversationId, MemoryStore.SpaceWindow);
        mark?.Invoke($"space messages ({introduced.Count})");
        // A span passes only when its `Item5` contains at least one key as an ordinal substring
        // and `Similarity(Item4, Latest)` is at least 0.4.
        var likenessGate = (from span in introduced
            where latestKeys.Any(k => span.Item5.Contains(k, System.StringComparison.Ordinal))
            select (hit: span,
                score: MemoryText.Similarity(span.Item4, query.Latest))
            into x where x.score > 0 && x.score >= 0.4 select x).ToList();
        // Applies the same top-N choice and chronological re-sort as the vector path.
        var nearest1 = likenessGate.OrderByDescending(x => x.score)
                        .ThenByDescending(x => x.hit.Item1).Take(OwnTextCount)
                        .OrderBy(x => x.hit.Item1).ToList();
        mark?.Invoke($"keyword likeness ({nearest1.Count} close)");
        var candidates = new List<(
            MemoryPayloadSource.Pair Pair,
            double Score)>();
        var rep = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var (m, score) in nearest1)
        {
            if (ReplyRun(m.Item2, m.Item3) is not var (reply, ids))
                continue;
            if (!rep.Add(MemoryText.Key(reply))) continue;
            candidates.Add((new MemoryPayloadSource.Pair(m.Item4, reply,
                [m.Item1, .. ids]), score));
        }
        var scores = new List<double>();
        scores.AddRange(candidates.Select(c => c.Score));
        // Selection here uses the 0.4 threshold instead of 0.85.
        return (from i in MemoryText.SelectScored(scores, 2, 0.4)
                select candidates[i].Pair).ToList();
    }

    // The reply run right after the message at seq: the user's own
    // messages that follow it without a gap, at most six, else null.
    // Null too when any of them is flagged NeverUsed.
    private (string Text, List<long> Ids)? ReplyRun(long conversationId, long seq)
    {
        // `TakeWhile` stops at the first row that is not from the user or whose seq breaks the
        // chain. For example, with `seq` 10 and rows at 11 (user), 12 (user), 14, the run is 11
        // and 12. If 11 is from someone else, the run is empty and the method returns null.
        var run = Query(
                "SELECT id, from_user, text, tags, seq FROM messages WHERE conversation_id = $1 AND seq > $2 ORDER BY seq LIMIT 6",
                conversationId, seq).TakeWhile((r, i) =>
                L(r[1]) == 1 && L(r[4]) == seq + 1 + i).ToList();
        if (run.Count == 0
            || run.Any(r => (L(r[3]) & MemoryStore.NeverUsed) != 0))
            return null;
        // The texts are joined with newlines in seq order, and the ids are listed in the same
        // order.
        return (string.Join("\n", run.Select(r => S(r[2]))),
            run.Select(r => L(r[0])).ToList());
    }

    internal List<string> ContactIdentifiers()
        { lock (this.gate) return ContactIdentifiersLocked(); }
    /// <summary>
    /// Returns the raw alias label, not the value `ContactLabel` produced. Duplicates are removed
    /// only where labels are textually identical.
    /// </summary>
    private List<string> ContactIdentifiersLocked() => (from r in
        Query("SELECT DISTINCT label FROM aliases")
        where MemoryText.ContactLabel(S(r[0])) is not null
        select S(r[0])).ToList();

    // The contact's own expressions, counted from what she sent in her
    // conversations against the rest of the bank.  Null while nothing
    // is due (no conversations, no such contact, or the saved basis
    // still current).  Otherwise the candidates without her blocked
    // phrases, the message total to save as the new basis, and the
    // bank epoch.  now is the wall clock on the scheduled refresh
    // only, which limits both sides to the recent window; every
    // correction passes null.
    internal (List<MemoryText.Expression> Bank, int Total, long Epoch)? ExpressionCandidates(long personId, long conversationId, double? now)
        { lock (this.gate) return ExpressionCandidatesLocked(personId, conversationId, now); }
    private (List<MemoryText.Expression> Bank, int Total, long Epoch)? ExpressionCandidatesLocked(long personId, long conversationId, double? now)
    {
        // The open conversation counts too when it is hers and not
        // left out.
        var left = LeftOutPlacesLocked();
        // The open conversation is passed to `PersonConversations` only when it is not left out
        // and `OtherPersonLocked` returns this person for it.
        var allow = !LeftOutLocked(conversationId, left)
                    && OtherPersonLocked(conversationId) == personId ? conversationId : (long?)null;
        var mine = PersonConversations(personId, allow, left, false);
        if (mine.Count == 0) return null;
        // `total` counts every `from_user = 1` row in those conversations, with no recency limit.
        // That count is what gets saved as the basis.
        var total = SentToLocked(mine);
        // The person must exist as a non-user row, otherwise the method returns null.
        var have = Query("SELECT expressions_basis, expressions_built FROM people WHERE id = $1 AND is_user = 0",
            personId).FirstOrDefault();
        if (have is null) return null;
        var basis = (int)L(have[0]);
        // A correction checks only whether the count is due. A scheduled refresh also passes the
        // saved build time and the current time to `ExpressionsStale`.
        if (now is null ? !MemoryText.ExpressionsDueByCount(total, basis)
                        : !MemoryText.ExpressionsStale(total, basis, D(have[1]), now.Value)) return null;
        var inIn = Marks(mine.Count, 1);
        // The cutoff parameter is numbered one past the conversation ids: with three ids at
        // `$1`..`$3`, the cutoff is `$4`. The recent clause also requires tag bit 1.
        var recent = now is null ? ""
                   : $" AND (tags & 1) = 1 AND first_seen >= ${mine.Count + 1}";
        var args = now is null ? mine.Cast<object>().ToArray()
                               : mine.Cast<object>().Append<object>(now.Value - 15_811_200).ToArray();
        // Takes the 500 newest qualifying texts, newest first. The comparison query takes up to
        // 1000, and the reversals below put both lists oldest first.
        var text = (from r in Query(
                $"SELECT text FROM messages WHERE conversation_id IN ({inIn}) AND from_user = 1 AND (tags & {MemoryStore.NeverUsed}) = 0{recent}\r\nORDER BY first_seen DESC, id DESC LIMIT 500",
                args) select S(r[0])).ToList();
        // The rest of the bank to compare against, once there are at
        // least ten of her own messages.
        var compare = text.Count < 10 ? new List<string>()
            : (from r in Query(
                $"SELECT text FROM messages WHERE conversation_id NOT IN ({inIn}) AND {InUse(left, "conversation_id")}\r\nAND from_user = 1 AND (tags & {MemoryStore.NeverUsed}) = 0{recent} ORDER BY first_seen DESC, id DESC LIMIT 1000",
                args) select S(r[0])).ToList();
        text.Reverse();
        compare.Reverse();
        var blocked = Query("SELECT phrase_key FROM phrase_blocks WHERE person_id = $1",
            personId).Select(r => S(r[0])).ToHashSet(System.StringComparer.Ordinal);
        // Blocked phrases are matched by `MemoryText.Key` of the phrase. The current `bankEpoch`
        // is returned so the later save can detect a change.
        return (MemoryText.ExpressionBank(text, compare)
                    .Where(e => !blocked.Contains(MemoryText.Key(e.Phrase))).ToList(), total, bankEpoch);
    }

    internal bool SaveExpressions(long personId,
        IReadOnlyList<MemoryText.Expression> kept, int total,
        double built, long epoch)
        { lock (this.gate) return SaveExpressionsLocked(personId, kept, total, built, epoch); }
    /// <summary>
    /// Inside one transaction it returns false without writing if the epoch moved or the person is
    /// gone. Otherwise it replaces all of the person's expressions and records the new basis and
    /// build time.
    /// </summary>
    private bool SaveExpressionsLocked(long personId, IReadOnlyList<MemoryText.Expression> kept, int total, double built, long epoch) => Transaction(() =>
    {
        if (epoch != bankEpoch || Query("SELECT 1 FROM people WHERE id = $1",
            personId).Count == 0)
            return false;
        Query("DELETE FROM expressions WHERE person_id = $1", personId);
        foreach (var e in kept)
            Query("INSERT OR REPLACE INTO expressions(person_id, phrase, score, count) VALUES ($1, $2, $3, $4)",
                personId, e.Phrase, e.Score, e.Count);
        Query("UPDATE people SET expressions_basis = $1, expressions_built = $2 WHERE id = $3",
            total, built, personId);
        return true;
    });

    /// <summary>
    /// Gives Unix time in seconds, with a fractional millisecond part.
    /// </summary>
    private static double WallClock()
        => System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>
    /// Passes null for `now`, so only the count test decides whether a rebuild happens. Computing
    /// and saving both run under one hold of `gate`.
    /// </summary>
    internal void RefreshExpressions(long personId, long conversationId)
    {
        lock (this.gate)
        {
            if (ExpressionCandidatesLocked(personId, conversationId, null) is not var (bank, total, epoch))
                return;
            SaveExpressionsLocked(personId, bank, total, WallClock(), epoch);
        }
    }

    internal void RefreshExpressionsIfDue(long personId)
    {
        lock (this.gate)
        {
            // Uses the first conversation `PersonConversations` lists as the open conversation. It
            // returns quietly if there is none or nothing is due.
            if (NewestPrivateConversationLocked(personId) is not { } cid
                || ExpressionCandidatesLocked(personId, cid, null) is not var (bank, total, epoch))
                return;
            SaveExpressionsLocked(personId, bank, total, WallClock(), epoch);
        }
    }

    internal long? NewestPrivateConversation(long personId)
        { lock (this.gate) return NewestPrivateConversationLocked(personId); }

    private long? NewestPrivateConversationLocked(long personId)
    {
        var conversations = PersonConversations(personId, null, LeftOutPlacesLocked(), false);
        // Returns the first id `PersonConversations` returns, or null when it returns none.
        return conversations is { Count: > 0 } ? conversations[0] : null;
    }

    /// <summary>
    /// An empty list returns 0 without running a query with an empty IN list.
    /// </summary>
    private int SentToLocked(IReadOnlyList<long> conversations) => conversations.Count == 0 ? 0 : (int)L(Query(
        "SELECT count(*) FROM messages WHERE conversation_id IN ("
        + Marks(conversations.Count, 1) + ") AND from_user = 1",
        conversations.Cast<object>().ToArray())[0][0]);

    /// <summary>
    /// Untagged means bit 1 of tags is clear. Results come newest id first, up to `limit`.
    /// </summary>
    internal List<(long Id, bool FromUser, string Text)> Untagged(int limit)
        { lock (this.gate) return (from r in Query(
            "SELECT id, from_user, text FROM messages WHERE (tags & 1) = 0 ORDER BY id DESC LIMIT $1",
            limit) select (L(r[0]), L(r[1]) == 1, S(r[2]))).ToList(); }

    /// <summary>
    /// Bit 1 is always set, so the message no longer appears in `Untagged`.
    /// </summary>
    internal void SetTags(long messageId, long tags, long loop)
        { lock (this.gate) Query("UPDATE messages SET tags = $1, loop = $2 WHERE id = $3",
            tags | 1, loop, messageId); }

    internal string? Used(long suggestionId)
    {
        lock (this.gate)
        {
            // Returns null when no suggestion row exists, otherwise the stored `used` text.
            if (Query("SELECT used FROM suggestions WHERE id = $1", suggestionId).FirstOrDefault() is not { } r)
                return null;
            return S(r[0]);
        }
    }

    internal List<MemoryMessageSummary> Messages(IReadOnlyList<long> ids)
    {
        // An empty id list returns an empty list without querying.
        if (ids.Count == 0) return [];
        // The place shows its name, falling back to its key when the name is empty. Rows are
        // ordered by `first_seen`, then by id.
        lock (this.gate) return (from r in Query(
                "SELECT m.id, m.sender, m.text, m.from_user, p.name, p.key, c.title, m.first_seen FROM messages m\r\nJOIN conversations c ON c.id = m.conversation_id JOIN places p ON p.id = c.place_id\r\nWHERE m.id IN (" + Marks(ids.Count, 1)
                + ") ORDER BY m.first_seen, m.id", ids.Cast<object>().ToArray())
            select new MemoryMessageSummary(L(r[0]), S(r[1]), S(r[2]), L(r[3]) == 1,
                S(r[4]).Length > 0 ? S(r[4]) : S(r[5]), S(r[6]), D(r[7]))).ToList();
    }

    internal List<(long Id, string Suggested, string Sent)> Edits(IReadOnlyList<long> ids)
    {
        if (ids.Count == 0) return [];
        // Only suggestions whose edit column is 'edited' are returned.
        lock (this.gate) return (from r in Query(
                "SELECT id, suggested, sent_text FROM suggestions WHERE id IN (" + Marks(ids.Count, 1)
                + ") AND edit = 'edited' ORDER BY id", ids.Cast<object>().ToArray())
            select (L(r[0]), S(r[1]), S(r[2]))).ToList();
    }

    // The user's own texts sent at least three times, each at least
    // OwnTextCount characters long, with their counts; most frequent
    // first, ties most recent first.  A text carrying tag 8 is kept
    // only when it was sent in the given conversation or in another
    // one with the same remote.
    internal List<(string Text, int Count)> OwnTextCandidates(long? conversationId)
    {
        lock (this.gate)
        {
            // Left-out conversations do not teach this either.
            var raw = Query("SELECT text_key, count(*) AS n, max(id) AS last, max(tags & 8), group_concat(DISTINCT conversation_id)\r\nFROM messages WHERE person_id = $1 AND from_user = 1 AND text <> '' AND length(text) >= $2\r\nAND " + InUse(LeftOutPlacesLocked(), "conversation_id") + "\r\nGROUP BY text_key HAVING n >= $3 ORDER BY n DESC, last DESC LIMIT 200",
                UserPersonId, OwnTextCount, 3);
            // With no `conversationId`, this stays empty, so every tag-8 group is dropped.
            var allowed = new HashSet<long> { };
            if (conversationId is { } cid)
            {
                allowed.Add(cid);
                // Adds every conversation the remote person takes part in.
                if (OtherPersonLocked(cid) is { } remote) allowed.UnionWith(Query(
                    "SELECT conversation_id FROM participants WHERE person_id = $1",
                    remote).Select(r => L(r[0])));
            }
            var result = new List<(string, int)>();
            foreach (var r in raw)
            {
                // A tag-8 group survives only if one of its conversation ids is allowed.
                if (L(r[3]) == 8 && !S(r[4]).Split(',', System.StringSplitOptions.RemoveEmptyEntries)
                        .Select(long.Parse).Any(allowed.Contains)) continue;
                // The text returned is the one from the group's newest message, paired with the
                // group's count.
                if (Query("SELECT text FROM messages WHERE id = $1", L(r[2]))
                        .FirstOrDefault() is { } t)
                    result.Add((S(t[0]), (int)L(r[1])));
            }
            return result;
        }
    }
}
