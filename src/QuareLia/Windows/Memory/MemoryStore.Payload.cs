/*
 * Gathers, under the store's gate lock, what a reply request needs about a conversation: the
 * user's card and own texts to the other person, example reply pairs, recent edits, phrases, open
 * loops, earlier lines and usual answers. It also judges afterwards how a request used the stored
 * examples. Each entry point first resolves the conversation and its other person, and returns
 * null or an empty source when that fails. The person's conversations then serve as the id set for
 * the later queries. Ranking uses cosine scores over stored vectors when the latest text has one,
 * and text matching otherwise. An optional trace collects skip reasons and per-step timings.
 */
using System.Diagnostics;

namespace QuareLia.Windows.Memory;

internal sealed partial class MemoryStore : IDisposable
{
    /// <summary>
    /// The user's card for a fresh request, together with the user's own texts
    /// to the other person when the card asks for diacritics and names no
    /// language. Null when the conversation is skipped, has no other person or
    /// the person has no row.
    /// </summary>
    internal (Dictionary<string, string> Card, List<string> ReplyShape)?
        RequestCard(MemoryPayloadQuery query)
    {
        lock (gate)
        {
            // Any failed step gives null: no usable request, no other person, or no people row.
            // The list pattern also requires the row to have exactly one column.
            if (RequestConversationLocked(query, out _, null, 0) is not { } request
                || OtherPersonLocked(query.ConversationId) is not { } person
                || Query("SELECT card_user FROM people WHERE id = $1", person).FirstOrDefault()
                    is not [var cardRaw])
            {
                return null;
            }
            // A card_user value that is not a string reaches CardObject as null.
            var card = CardObject(cardRaw as string);
            // Own texts are gathered only when the card sets diacritics and leaves language unset.
            // They come from the person's conversations, minus the places the request left out
            // (its third item). Otherwise the shape is an empty list.
            var shape = MemoryText.CardValue("diacritics",
                        card.GetValueOrDefault("diacritics")) is not null
                    && MemoryText.CardValue("language",
                        card.GetValueOrDefault("language")) is null
                ? OwnTextsToLocked(PersonConversations(person, query.ConversationId,
                    request.Item3, false), 60)
                : new List<string>();
            return (card, shape);
        }
    }

    /// <summary>
    /// How the last request used the stored examples, judged against the
    /// stored keys of the conversation and the turns that were shown.
    /// Nothing is written here.
    /// </summary>
    internal MemoryText.RequestUseKind RequestUse(long conversationId,
        IReadOnlyList<MemoryTurn> shown, bool refused)
    {
        lock (gate)
        {
            // A conversation with no row yields None before any key work is done.
            if (Query("SELECT place_id, account FROM conversations WHERE id = $1",
                    conversationId).FirstOrDefault() is not [var placeRaw, var accountRaw])
            {
                return MemoryText.RequestUseKind.None;
            }
            var placeId = L(placeRaw);
            var labels = LabelsOf(conversationId, placeId);
            var (stored, _, _) = StoredKeys(conversationId, labels);
            var shownKeys = VisibleKeys(shown, stored, labels);
            var person = OtherPersonLocked(conversationId);
            // All is true on an empty set, so turns with no other sender still match whenever a
            // person is known.
            var senderMatches = person is not null
                && OtherSenders(shown).Keys.All(sender =>
                    KnownPerson(sender, placeId) == person);
            // The && chain short-circuits, so the RunElsewhere queries run only for an unrefused
            // request whose senders match and whose shown turns do not already show the stored
            // keys.
            var anchor = !refused && senderMatches
                && !MemoryText.ShowsStored(stored, shownKeys)
                && RunElsewhere(conversationId, placeId, S(accountRaw), shown);
            return MemoryText.RequestUse(stored, shownKeys, refused,
                person is not null, senderMatches, anchor);
        }
    }

    /// <summary>
    /// Whether another conversation of the same place and account holds the
    /// same run of turns as the visible ones.
    /// </summary>
    private bool RunElsewhere(long conversationId, long placeId, string account,
        IReadOnlyList<MemoryTurn> turns)
    {
        // Keys here combine sender and text, so a run must match both; fewer than three turns
        // never counts as a run.
        var keys = turns.Select(t => MemoryText.TurnKey(t.Sender, t.Text)).ToList();
        if (keys.Count < 3)
        {
            return false;
        }
        // Candidate lookup uses text-only keys, with empty keys dropped, duplicates removed and
        // the count capped at RepairCharacters.
        var texts = turns.Select(t => MemoryText.Key(t.Text)).Where(k => k.Length > 0)
            .Distinct().Take(RepairCharacters).ToList();
        if (texts.Count == 0)
        {
            return false;
        }
        // The order of args matters: place, account and own id fill $1 to $3, and the texts follow
        // from $4, matching Marks(texts.Count, 4).
        var args = new List<object?> { placeId, account, conversationId };
        args.AddRange(texts);
        // At most ten other conversations sharing any text key are checked; Any stops at the first
        // whose stored keys share the run.
        return Query(
            "SELECT DISTINCT m.conversation_id FROM messages m JOIN conversations c " +
            "ON c.id = m.conversation_id WHERE c.place_id = $1 AND c.account = $2 " +
            "AND m.conversation_id <> $3 AND m.text_key IN (" +
            Marks(texts.Count, 4) + ") LIMIT 10", args.ToArray()).Any(r =>
                    SharesRun(StoredKeys(L(r[0]), null).Item1, keys));
    }

    /// <summary>
    /// The card source for a conversation: the user's card and own texts to
    /// the other person, under the same left-out place checks as the payload.
    /// </summary>
    internal MemoryPayloadSource CardSource(long conversationId, MemoryPayloadTrace? trace = null)
    {
        // A skip records its reason with a zero time and returns an empty source.
        MemoryPayloadSource skip(string? reason)
        {
            trace?.Steps.Add(($"skipped: {reason}", 0));
            return new MemoryPayloadSource();
        }
        lock (gate)
        {
            if (Query("SELECT 1 FROM conversations WHERE id = $1", conversationId).Count == 0)
            {
                return skip("the conversation is gone");
            }
            // The left-out places are read once and used both for the conversation check and to
            // filter the person's conversations.
            var left = LeftOutPlacesLocked();
            if (LeftOutLocked(conversationId, left))
            {
                return skip("a place of the conversation is left out");
            }
            if (OtherPersonLocked(conversationId) is not { } person)
            {
                return skip("nothing applies");
            }
            // With no people row the card is built from null.
            var cardRows = Query("SELECT card_user FROM people WHERE id = $1", person);
            return new MemoryPayloadSource
            {
                PersonId = person,
                UserCard = CardObject(cardRows.FirstOrDefault() is { } c ? c[0] as string : null),
                OwnTexts = OwnTextsToLocked(
                    PersonConversations(person, conversationId, left, false), 60),
            };
        }
    }

    /// <summary>
    /// Builds the full payload source for a request, filling the trace with lock wait, step times
    /// and query time when one is given.
    /// </summary>
    internal MemoryPayloadSource PayloadSource(MemoryPayloadQuery query,
        MemoryPayloadTrace? trace = null)
    {
        MemoryPayloadSource skip(string? reason)
        {
            trace?.Steps.Add(($"skipped: {reason}", 0));
            return new MemoryPayloadSource();
        }
        // Taken before the lock so that LockWaitMs measures only the wait to enter it.
        var askStarted = Stopwatch.GetTimestamp();
        lock (gate)
        {
            var entered = Stopwatch.GetTimestamp();
            if (trace is not null)
            {
                trace.LockWaitMs = Stopwatch.GetElapsedTime(askStarted, entered)
                    .TotalMilliseconds;
            }
            // Each mark stores the milliseconds since the lock was entered, so step times are
            // cumulative, not per step.
            void mark(string step)
            {
                if (trace is not null)
                {
                    trace.Steps.Add((step, Stopwatch.GetElapsedTime(entered).TotalMilliseconds));
                }
            }
            if (RequestConversationLocked(query, out var skipped, trace, entered) is not { } request)
            {
                return skip(skipped);
            }
            var (questionId, question, requestLeftOut) = request;
            var source = new MemoryPayloadSource
            {
                PersonId = OtherPersonLocked(query.ConversationId),
            };
            // Without another person only the current conversation is searched.
            var inPerson = source.PersonId is { } personId
                    ? PersonConversations(personId, query.ConversationId, requestLeftOut, false)
                    : [query.ConversationId];
            // The placeholders start at $1 and args holds the same ids in the same order; the
            // edits query and the count query both reuse them.
            var placeholders = Marks(inPerson.Count, 1);
            var args = inPerson.Cast<object>().ToArray();
            mark("style");
            var queryVector = query.Latest.Length == 0
                ? null
                : LatestVectorLocked(query.ConversationId, query.Latest);
            source.UsedVectors = queryVector is not null;
            mark("latest vector");
            var pairs = ReplyPairs(inPerson);
            var pairTuples = pairs.Select(p => (p.Incoming, p.Reply)).ToList();
            List<int> picked;
            if (queryVector is not null)
            {
                // Vectors are looked up only for pairs with an incoming message, keyed by the
                // pair's first message id. Pairs without a stored vector score 0 against the 0.5
                // cutoff.
                var stored = VectorsLocked(pairs.Where(p => p.Incoming is not null)
                        .Select(p => p.MessageIds[0]).ToList());
                var scores = pairs.Select(p =>
                    stored.TryGetValue(p.MessageIds[0], out var v)
                        ? MemoryText.Cosine(v.Values, v.Scale, queryVector.Values, queryVector.Scale)
                        : 0).ToList();
                picked = MemoryText.SelectExamples(pairTuples, scores,
                    query.Visible, 0.5);
            }
            else
            {
                picked = MemoryText.SelectExamples(pairTuples, query.Latest, query.Visible);
            }
            source.Examples = picked.Select(i => pairs[i]).ToList();
            mark("examples");
            // The query takes the three newest edited suggestions with sent text; Reverse then
            // puts them oldest first.
            source.Edits = Query(
                $"SELECT id, suggested, sent_text FROM suggestions WHERE conversation_id IN ({placeholders}) AND edit = 'edited' AND sent_text IS NOT NULL ORDER BY shown_at DESC, id DESC LIMIT {3}", args)
                .Select(r => new MemoryPayloadSource.Edit(S(r[1]), S(r[2]), L(r[0])))
                .ToList();
            source.Edits.Reverse();
            source.OwnTexts = OwnTextsToLocked(inPerson, 60);
            if (source.PersonId is { } person)
            {
                source.Expressions = Query(
                        "SELECT phrase FROM expressions WHERE person_id = $1 ORDER BY score DESC, phrase LIMIT $2",
                        person, 12)
                    .Select(r => S(r[0])).ToList();
                // Basis, build time and card are set only when the people row exists; otherwise
                // they keep their defaults.
                if (Query("SELECT expressions_basis, expressions_built, card_user FROM people WHERE id = $1", person).FirstOrDefault() is { } basisRow)
                {
                    source.ExpressionsBasis = (int)L(basisRow[0]);
                    source.ExpressionsBuilt = D(basisRow[1]);
                    source.UserCard = CardObject(basisRow[2] as string);
                }
                // Counts every user-sent message across the person's conversations, not only the
                // current one.
                source.MessagesToPerson = (int)L(Query(
                    $"SELECT count(*) FROM messages WHERE conversation_id IN ({placeholders}) AND from_user = 1",
                    args)[0][0]);
            }
            mark("edits, own texts, phrases");
            source.OpenLoops = OpenLoops(query);
            mark("open loops");
            // Earlier lines and usual answers are built only for proactive requests.
            if (query.Proactive)
            {
                source.Earlier = Earlier(query, queryVector);
                mark("earlier");
                source.UsualAnswers = UsualAnswers(query, questionId, question, queryVector, mark);
                mark("usual answers");
            }
            source.Contacts = ContactIdentifiersLocked();
            mark("contacts");
            if (trace is not null)
            {
                // GapCheckMs is subtracted from the time since lock entry, so QueriesMs leaves the
                // gap check out.
                trace.QueriesMs =
                    Stopwatch.GetElapsedTime(entered).TotalMilliseconds - trace.GapCheckMs;
            }
            return source;
        }
    }

    private List<MemoryPayloadSource.Loop> OpenLoops(MemoryPayloadQuery query)
    {
        // Sequence number of the user's latest message, or null when the user has sent none.
        var latestSeq = Query("SELECT seq FROM messages WHERE conversation_id = $1 AND +from_user = 1 ORDER BY seq DESC LIMIT 1", query.ConversationId).FirstOrDefault()?[0];
        // Takes up to ten loop rows, newest first, skipping rows whose tags share any bit with 24.
        var rows = Query("SELECT id, text, tags, first_seen, from_user, seq FROM messages WHERE conversation_id = $1 AND loop = 1 AND (tags & 24) = 0 ORDER BY seq DESC LIMIT 10", query.ConversationId);
        var list = new List<MemoryPayloadSource.Loop>();
        foreach (var row in rows)
        {
            var text = S(row[1]);
            // Loops already on screen are skipped.
            if (query.Visible.Contains(MemoryText.Key(text)))
            {
                continue;
            }
            // A missing first_seen counts as now, giving zero days.
            var (tags, first, fromUser, seq) = (L(row[2]), row[3] is null ? query.Now : D(row[3]), L(row[4]) == 1, L(row[5]));
            // Whole days, rounded down: Now minus first of 200000 seconds gives 2.31, so 2.
            var days = (int)Math.Floor((query.Now - first) / 86400.0);
            // A promise is a user message with tag bit 2 no older than PromiseDays. A question is
            // the other side's message with tag bit 4 sent after the user's latest message, or at
            // any time when the user has none.
            if (fromUser && (tags & 2) != 0 && days <= PromiseDays)
            {
                list.Add(new MemoryPayloadSource.Loop("promise", text, Math.Max(0, days), L(row[0])));
            }
            else if (!fromUser && (tags & 4) != 0 &&
                     (latestSeq is null || L(latestSeq) < seq))
            {
                list.Add(new MemoryPayloadSource.Loop("question", text, Math.Max(0, days), L(row[0])));
            }
            // At most three loops are kept, the newest ones.
            if (list.Count == 3)
            {
                break;
            }
        }
        // Puts the loops oldest first.
        list.Reverse();
        return list;
    }

    private List<MemoryPayloadSource.Line> Earlier(MemoryPayloadQuery query, Vector? latest)
    {
        // Without a latest text there is nothing to relate to, so nothing is returned.
        if (query.Latest.Length == 0)
        {
            return [];
        }
        // The last 300 messages are reversed into chronological order.
        var rows = Query("SELECT id, from_user, sender, text FROM messages WHERE conversation_id = $1 AND (tags & 24) = 0 ORDER BY seq DESC LIMIT 300", query.ConversationId);
        rows.Reverse();
        // Filtering happens before scoring because the picked indices refer to this filtered list.
        rows = rows.Where(r =>
        {
            var key = MemoryText.Key(S(r[3]));
            return key is not null && key.Length > 0 && !query.Visible.Contains(key);
        }).ToList();
        var texts = rows.Select(r => S(r[3])).ToList();
        List<int> picked;
        if (latest is not null)
        {
            var stored = VectorsLocked(rows.Select(r => L(r[0])).ToList());
            var scores = rows.Select(r => stored.TryGetValue(L(r[0]), out var v)
                    ? MemoryText.Cosine(v.Values, v.Scale, latest.Values, latest.Scale) : 0).ToList();
            // With vectors, up to four lines scoring above 0.55 are picked.
            picked = MemoryText.SelectScored(scores, 4, 0.55);
        }
        else
        {
            // Without vectors, up to four lines are picked by text relation, with threshold 0.1.
            picked = MemoryText.SelectRelated(texts, query.Latest, 4, 0.1);
        }
        return picked.Select(i =>
        {
            var row = rows[i];
            var line = S(row[3]);
            var sender = S(row[2]);
            // User lines become "[USER]|text", others "sender|text", or bare text when the sender
            // is empty; each line carries its message id.
            return new MemoryPayloadSource.Line(L(row[1]) == 1 ? $"[USER]|{line}"
                : sender.Length == 0 ? line : $"{sender}|{line}", L(row[0]));
        }).ToList();
    }
}
