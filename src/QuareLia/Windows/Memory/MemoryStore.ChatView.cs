using System.Globalization;
using Microsoft.Data.Sqlite;

namespace QuareLia.Windows.Memory;

internal sealed partial class MemoryStore : IDisposable
{
    /// <summary>Reads the corpus on demand, a chat's or a chart's worth at a time.</summary>
    /// <remarks>
    /// Two views, two reads: <see cref="ChatView.All" /> once per listing,
    /// over the whole directory — a listing wants every chat, so one
    /// query per chat would be worse than this. <see cref="ChatView.Of" />
    /// once per source chat, over its conversations only.
    /// </remarks>
    private sealed partial class ChatView(MemoryStore store)
    {
        readonly MemoryStore store = store;

        /// <summary>
        /// Keyed by place, account and the plain chat key; a chat's per-kind split lines are folded
        /// onto this same key in LoadChats, so one entry stands for the whole chat.
        /// </summary>
        internal readonly Dictionary<(long Place, string Account, string Key), ChatRow> Chats = new();
        internal readonly Dictionary<long, Conversation> Conversations = new();

        readonly Dictionary<(long Place, string Account, string Key), List<long>> conversationsOf = new();
        readonly Dictionary<(long Place, string Account, string Key), List<Twin>> twins = new();
        readonly Dictionary<(long Place, string LabelKey), long?> knownPersons = new();
        readonly Dictionary<long, List<(long Place, string Account, string Key)>> chatsOf = new();
        readonly HashSet<(long Place, string Account, string Key)> loadedChats = new();
        readonly HashSet<long> keysLoaded = new();

        // Longer than this and the values copy into the statement
        // itself (below), well past the driver's bind ceiling; shorter
        // and the per-statement fixed cost dominates.
        const int ChatBatch = 300;

        T Locked<T>(Func<T> query)
        {
            // Every store read goes through the store's gate, so a view built on one thread does
            // not interleave statements with other readers of the same store.
            lock (store.gate)
            {
                return query();
            }
        }

        List<object[]> Query(string sql, params object[] values) =>
            Locked(() => store.Query(sql, values));

        /// <summary>
        /// Only conversations whose keys were read and whose row was loaded count as complete; keys
        /// read for a conversation absent from conversations are left out.
        /// </summary>
        internal IEnumerable<long> Complete =>
            keysLoaded.Where(Conversations.ContainsKey);

        internal static ChatView All(MemoryStore store)
        {
            var view = new ChatView(store);
            foreach (var row in view.Query("SELECT place_id, account, key, kind, kind_source, person, person_id, self, bot, conflict FROM chats"))
            {
                var chat = MemoryStore.ChatRowOf(row);
                view.Chats[(chat.PlaceId, chat.Account, chat.Key)] = chat;
                view.loadedChats.Add((chat.PlaceId, chat.Account, chat.Key));
            }
            foreach (var row in view.Query("SELECT conversation_id, place_id, account, key FROM conversation_keys"))
            {
                view.Link(L(row[0]), (L(row[1]), S(row[2]), PlainKey(S(row[3]))));
            }
            // Marks every linked conversation as having its keys, so a later level or Complete
            // treats the directory read as full.
            view.keysLoaded.UnionWith(view.chatsOf.Keys);
            view.LoadConversations(all: true);
            return view;
        }

        /// <summary>One source chat's charts, with every participant.</summary>
        internal static ChatView Of(MemoryStore store, IEnumerable<(long Place, string Account, string Key)> chats)
        {
            var view = new ChatView(store);
            view.LoadChats([.. chats]);
            view.LoadConversations(all: false);
            return view;
        }

        /// <summary>
        /// The chats in and around a chat list's first fold —
        /// reached by conversation link alone, one more level per step,
        /// never the directory. One level is alternate conversations;
        /// two reach the chart on the other side of a twin, which is
        /// the only reason <see cref="TwinsOf" /> needs a graph at all.
        /// Levels beyond that belong on scroll, not in a first read.
        /// </summary>
        internal static ChatView Around(MemoryStore store, IEnumerable<long> seed, int levels)
        {
            var view = new ChatView(store);
            var wanted = seed.ToHashSet();
            // The loop stops early once a level adds no new conversation, so levels is only an
            // upper bound.
            for (var level = 0; level < levels && wanted.Count > 0; level++)
            {
                var next = new HashSet<long>();
                var found = view.LoadKeys(wanted);
                view.LoadChats([.. found]);
                foreach (var chat in found)
                {
                    // Chats with keys but no row in chats are not followed further.
                    if (!view.Chats.ContainsKey(chat))
                    {
                        continue;
                    }
                    foreach (var conversation in view.conversationsOf.GetValueOrDefault(chat) ?? [])
                    {
                        if (!view.keysLoaded.Contains(conversation))
                        {
                            next.Add(conversation);
                        }
                    }
                }
                wanted = next;
            }
            view.LoadConversations(all: false);
            return view;
        }

        void Link(long conversation, (long Place, string Account, string Key) chat)
        {
            // Both directions of the graph are kept, with duplicates dropped, so Link can be
            // called again for the same pair from the directory read and a per-level read.
            if (!conversationsOf.TryGetValue(chat, out var linked))
            {
                conversationsOf[chat] = linked = [];
            }
            if (!linked.Contains(conversation))
            {
                linked.Add(conversation);
            }
            if (!chatsOf.TryGetValue(conversation, out var keys))
            {
                chatsOf[conversation] = keys = [];
            }
            if (!keys.Contains(chat))
            {
                keys.Add(chat);
            }
        }

        /// <summary>
        /// The keys of one level's conversations — one query however
        /// many participants each has, which is the point: a chat is
        /// every key of the conversation it labels, so the
        /// keys matter while the chats they name can wait.
        /// </summary>
        HashSet<(long Place, string Account, string Key)> LoadKeys(IReadOnlyCollection<long> conversations)
        {
            var found = new HashSet<(long Place, string Account, string Key)>();
            // Ids whose keys are already loaded are skipped, and the ids go into the SQL as
            // literal longs, so no parameter limit applies here; each batch holds at most 400 ids.
            foreach (var batch in conversations.Where(id => !keysLoaded.Contains(id)).Chunk(400))
            {
                foreach (var key in Query(
                    "SELECT conversation_id, place_id, account, key FROM conversation_keys\r\n" +
                    "WHERE conversation_id IN (" + string.Join(",", batch) + ")"))
                {
                    var chat = (L(key[1]), S(key[2]), PlainKey(S(key[3])));
                    Link(L(key[0]), chat);
                    found.Add(chat);
                }
                // A batch is marked loaded even when it returned no keys, so an empty conversation
                // is not queried again on the next level.
                keysLoaded.UnionWith(batch);
            }
            return found;
        }

        void LoadChats(IReadOnlyList<(long Place, string Account, string Key)> chats)
        {
            var wanted = chats.Where(chat => !loadedChats.Contains(chat)).Distinct().ToList();
            if (wanted.Count == 0)
            {
                return;
            }
            // A wanted chat the corpus has never seen gets no row and
            // no conversation — `All` simply lacks it too, and the
            // reader finds nothing to show, which is what empty means.
            var found = new Dictionary<(long, string, string), ChatRow>();
            var linked = new Dictionary<(long, string, string), SortedSet<long>>();
            var columns = string.Join(", ", ChatColumns.Split(", ").Select(column => "c." + column));
            foreach (var batch in wanted.Chunk(ChatBatch))
            {
                // One statement per lookup, not a union: SQLite flattens
                // a compound SELECT (a view over triples included) into
                // one query it instructs as it pleases, and that flat
                // query's sort spills to a temp btree whose write fails
                // on a full volume the keyed lookup never touches.
                var paths = string.Join(", ", batch.Select((_, i) => $"(${3 * i + 1}, ${3 * i + 2}, ${3 * i + 3})"));
                // Three parameters per chat, in the same order as the numbered placeholders in
                // paths, so 300 chats bind $1 through $900.
                var wantedParams = batch.SelectMany(chat => new object[] { chat.Place, chat.Account, chat.Key }).ToArray();
                foreach (var row in Query(
                    $"WITH wanted(place_id, account, key) AS (VALUES {paths})\r\n" +
                    $"SELECT {columns} FROM wanted w JOIN chats c\r\n" +
                    "ON c.place_id = w.place_id AND c.account = w.account AND c.key = w.key", wantedParams))
                {
                    var chat = MemoryStore.ChatRowOf(row);
                    found[(chat.PlaceId, chat.Account, chat.Key)] = chat;
                }
                foreach (var row in Query(
                    $"WITH wanted(place_id, account, key) AS (VALUES {paths})\r\n" +
                    "SELECT k.conversation_id, w.place_id, w.account, w.key FROM wanted w JOIN conversation_keys k\r\n" +
                    "ON k.place_id = w.place_id AND k.account = w.account " +
                    // The exact chat, or its own per-kind split: a 1:1's
                    // conversation is reached as the base key, its
                    // group's line, and the 1:1 line written below.
                    "AND k.key IN (w.key, w.key || '|group', w.key || '|oneToOne')", wantedParams))
                {
                    // The key is taken from the wanted side, not from conversation_keys, so a
                    // '|group' or '|oneToOne' line is linked back under the plain chat key that
                    // was asked for.
                    var chat = (L(row[1]), S(row[2]), S(row[3]));
                    if (!linked.TryGetValue(chat, out var conversations))
                    {
                        linked[chat] = conversations = [];
                    }
                    conversations.Add(L(row[0]));
                }
            }

            // Every wanted chat is marked loaded even when no row came back, so a chat missing
            // from the corpus is never queried again by a later level.
            foreach (var chat in wanted)
            {
                loadedChats.Add(chat);
                if (found.TryGetValue(chat, out var row))
                {
                    Chats[chat] = row;
                    // Links are added only for chats that have a row; conversation keys of an
                    // unknown chat stay out of the graph.
                    foreach (var conversation in linked.GetValueOrDefault(chat) ?? [])
                    {
                        Link(conversation, chat);
                    }
                }
            }
        }

        void LoadKnownPersons()
        {
            // A label's `Person` is its display text, never an identity
            // — the member's name is the one text that is. Mapped here
            // to a loaded person, so reaching a source chat's
            // conversation needs no read the listing doesn't already have.
            var labels = Chats.Values.Where(row => row.Record.Person != null)
                .Select(row => (row.PlaceId, LabelKey: MemoryText.Key(row.Record.Person!)))
                .Distinct().Where(pair => !knownPersons.ContainsKey(pair)).ToList();
            foreach (var batch in labels.Chunk(400))
            {
                foreach (var pair in batch)
                {
                    // Every label in the batch is first set to null, so a label with no alias is
                    // remembered as unknown and never queried again.
                    knownPersons[pair] = null;
                }
                var paths = string.Join(", ", batch.Select((_, i) => $"(${2 * i + 1}, ${2 * i + 2})"));
                var values = batch.SelectMany(pair => new object[] { pair.PlaceId, pair.LabelKey }).ToArray();
                foreach (var row in Query(
                    $"WITH wanted(place_id, label_key) AS (VALUES {paths})\r\n" +
                    "SELECT a.place_id, a.label_key, a.person_id FROM wanted w JOIN aliases a\r\n" +
                    "ON a.place_id = w.place_id AND a.label_key = w.label_key", values))
                {
                    knownPersons[(L(row[0]), S(row[1]))] = L(row[2]);
                }
            }
        }

        void LoadConversations(bool all)
        {
            LoadKnownPersons();
            // The one-to-one check only ever looks at a group's lines,
            // and at most two of a 1:1's — so answer it for the
            // conversations the loaded chats reach, once, here, rather
            // than in a scan that grows with every conversation more.
            var wanted = all ? null : Chats.Keys.SelectMany(chat => conversationsOf.GetValueOrDefault(chat) ?? []).Distinct().ToList();
            // A scoped read that reaches no conversation stops here; with all set, wanted stays
            // null and every conversation is read.
            if (wanted is { Count: 0 })
            {
                return;
            }
            var lines = new Dictionary<long, List<long>>();
            foreach (var scope in ChatView.Fragments("pa.conversation_id", wanted))
            {
                foreach (var row in Query(
                    "SELECT pa.conversation_id, pa.person_id FROM participants pa JOIN people x ON x.id = pa.person_id\r\n" +
                    "WHERE x.is_user = 0" + scope + " ORDER BY pa.conversation_id, pa.person_id"))
                {
                    if (!lines.TryGetValue(L(row[0]), out var pair))
                    {
                        lines[L(row[0])] = pair = [];
                    }
                    pair.Add(L(row[1]));
                }
            }
            foreach (var scope in ChatView.Fragments("c.id", wanted))
            {
                foreach (var row in Query(
                    "SELECT c.id, c.is_group, c.last_seen, c.quiet,\r\n" +
                    "EXISTS (SELECT 1 FROM messages m WHERE m.conversation_id = c.id AND m.from_user = 1 AND m.text <> '')\r\n" +
                    "FROM conversations c WHERE 1" + scope))
                {
                    var conversation = L(row[0]);
                    // is_group may be null, which is kept as unknown rather than read as false;
                    // TwinsOf then never takes such a conversation as a 1:1.
                    Conversations[conversation] = new Conversation(conversation, row[1] is null ? null : L(row[1]) == 1, D(row[2]),
                        L(row[3]) == 1, L(row[4]) == 1, lines.GetValueOrDefault(conversation) ?? []);
                }
            }
        }

        /// <summary>
        /// A chat split (<see cref="SplitKey" />) is one chat — the same
        /// chart half under two conversations — so writer and twin
        /// queries take every conversation a chat reaches: its own and
        /// both per-kind halves.
        /// </summary>
        IEnumerable<Conversation> ConversationsOf((long Place, string Account, string Key) chat) =>
            (conversationsOf.GetValueOrDefault(chat) ?? []).Where(Conversations.ContainsKey)
                .Select(id => Conversations[id]);

        internal List<long> WritersOf((long Place, string Account, string Key) chat) =>
            [.. ConversationsOf(chat).SelectMany(c => c.Others).Distinct().Order()];

        internal List<Twin> TwinsOf((long Place, string Account, string Key) chat)
        {
            if (twins.TryGetValue(chat, out var memo))
            {
                return memo;
            }
            // The label's own name, resolved from the `Chats` mirror —
            // no store query unless the label was never loaded above.
            var person = Chats[chat].Record.Person;
            // When the label's name resolves to no person the lookup yields null, and -1 takes its
            // place so the filter below rejects every conversation rather than accepting any
            // writer; only an absent label leaves named null and accepts all.
            long? named = person is null ? null : (knownPersons.TryGetValue((chat.Place, MemoryText.Key(person)), out var known)
                ? known
                : Locked(() => store.KnownPerson(MemoryText.Key(person), chat.Place))) ?? -1;
            var found = ConversationsOf(chat)
                .Where(c => c.IsGroup == false && c.Others.Count == 1 && (named is null || c.Others[0] == named))
                .Select(c => new Twin(c.Id, c.Others[0], c.UserLine)).ToList();
            // Distinct persons are counted, not conversations, so one person reached under several
            // 1:1 conversations still gives one twin set.
            var distinct = found.Select(t => t.Person).Distinct().Count();
            // More than one distinct twin person is not one person's
            // other chat.
            return twins[chat] = distinct == 1 ? found : [];
        }

        long? DirectPerson((long Place, string Account, string Key) chat, ChatRow row)
        {
            // A 1:1 labelled by the writer rather than the contact
            // must not route the contact's own messages onto the
            // writer: the person is whoever writes there alone, or nobody.
            if (row.Record.Person is not null)
            {
                // A labelled direct chat takes its stored person id as is; only an unlabelled one
                // falls back to writers.
                return row.PersonId;
            }
            var writers = WritersOf(chat);
            // Exactly one writer across all the chat's conversations gives that person; none or
            // several give null.
            return writers is [var only] ? only : null;
        }

        internal long? PersonOf(long conversation)
        {
            long? person = null;
            foreach (var chat in chatsOf.GetValueOrDefault(conversation) ?? [])
            {
                if (!Chats.TryGetValue(chat, out var row))
                {
                    continue;
                }
                var record = row.Record;
                // One self, bot or conflicted chat on the conversation makes the whole
                // conversation belong to nobody.
                if (record.Self || record.Bot || record.Conflict)
                {
                    return null;
                }
                var of = record.Kind switch
                {
                    "direct" => DirectPerson(chat, row),
                    // A group's one thread is the twin's; every other
                    // thread is the group's own line.
                    "group" => TwinsOf(chat).FirstOrDefault(t => t.Conversation == conversation)?.Person,
                    _ => null,
                };
                if (of is { } found)
                {
                    // Two chats on the same conversation naming different persons cancel each
                    // other out; chats that name nobody do not count against the rest.
                    if (person is not null && person != found)
                    {
                        return null;
                    }
                    person = found;
                }
            }
            return person;
        }

        internal string Reason((long Place, string Account, string Key) chat)
        {
            // Throws when the chat has no row, so callers pass only keys present in Chats.
            var record = Chats[chat].Record;
            var conversations = ConversationsOf(chat).ToList();
            return MemoryText.ListingReason(
                record,
                [.. WritersOf(chat).Select(id => id.ToString(CultureInfo.InvariantCulture))],
                conversations.Any(c => c.UserLine || c.Quiet),
                [.. TwinsOf(chat).Select(t => new MemoryText.ChatTwin(
                    [record.Person ?? "#" + t.Person.ToString(CultureInfo.InvariantCulture)], t.UserLine))]);
        }
    }
}
