using Microsoft.Data.Sqlite;

namespace QuareLia.Windows.Memory;

internal sealed partial class MemoryStore : IDisposable
{
    /// <summary>The schema this build writes; a file stamped higher was made by a newer QuareLia.</summary>
    internal const int SchemaVersion = 4;

    /// <summary>The user's own row in people, made with the file.</summary>
    internal const long UserPersonId = 1;

    internal const string ForgottenPrefix = MemoryText.ForgottenPrefix;

    /// <summary>The tag a forgotten message carries.</summary>
    internal const long ForgottenTag = 16;

    /// <summary>Tags that keep a message out of every example: sensitive (8) and forgotten (16).</summary>
    internal const long NeverUsed = 8 | ForgottenTag;

    internal const int OwnTextCount = MemoryText.OwnMinChars;
    internal const int RepairCharacters = MemoryText.RepairCharacters;
    internal const int PageLinesPerSurface = 400;
    internal const int PairCap = 20;
    internal const int PairWindow = 200;
    internal const int PromiseDays = 14;
    internal const int ReadWindow = 500;
    internal const int SpaceWindow = 1_000;

    private const string ChatColumns = "place_id, account, key, kind, kind_source, person, person_id, self, bot, conflict";

    private static readonly string[] Schema =
    [
        "CREATE TABLE places(id INTEGER PRIMARY KEY, key TEXT NOT NULL UNIQUE, name TEXT NOT NULL DEFAULT '')",
        """
        CREATE TABLE conversations(id INTEGER PRIMARY KEY, place_id INTEGER NOT NULL REFERENCES places(id),
        account TEXT NOT NULL DEFAULT '', title TEXT NOT NULL DEFAULT '', kind TEXT NOT NULL DEFAULT '', is_group INTEGER,
        first_seen REAL NOT NULL, last_seen REAL NOT NULL, quiet INTEGER NOT NULL DEFAULT 0,
        proactive_shown INTEGER NOT NULL DEFAULT 0, proactive_accepted INTEGER NOT NULL DEFAULT 0,
        proactive_dismissed INTEGER NOT NULL DEFAULT 0, counts_since REAL NOT NULL DEFAULT 0)
        """,
        """
        CREATE TABLE conversation_keys(conversation_id INTEGER NOT NULL REFERENCES conversations(id) ON DELETE CASCADE,
        place_id INTEGER NOT NULL, account TEXT NOT NULL, key TEXT NOT NULL, PRIMARY KEY(place_id, account, key))
        """,
        """
        CREATE TABLE people(id INTEGER PRIMARY KEY, name TEXT NOT NULL DEFAULT '', is_user INTEGER NOT NULL DEFAULT 0,
        card_user TEXT, expressions_basis INTEGER NOT NULL DEFAULT 0, expressions_built REAL NOT NULL DEFAULT 0)
        """,
        """
        CREATE TABLE messages(id INTEGER PRIMARY KEY, conversation_id INTEGER NOT NULL REFERENCES conversations(id) ON DELETE CASCADE,
        seq INTEGER NOT NULL, sender TEXT NOT NULL DEFAULT '', from_user INTEGER NOT NULL, text TEXT NOT NULL,
        text_key TEXT NOT NULL, first_seen REAL NOT NULL, person_id INTEGER REFERENCES people(id) ON DELETE SET NULL,
        tags INTEGER NOT NULL DEFAULT 0, loop INTEGER NOT NULL DEFAULT 0, embedded TEXT NOT NULL DEFAULT '',
        UNIQUE(conversation_id, seq))
        """,
        """
        CREATE TABLE participants(conversation_id INTEGER NOT NULL REFERENCES conversations(id) ON DELETE CASCADE,
        person_id INTEGER NOT NULL REFERENCES people(id) ON DELETE CASCADE, PRIMARY KEY(conversation_id, person_id))
        """,
        """
        CREATE TABLE chats(place_id INTEGER NOT NULL, account TEXT NOT NULL, key TEXT NOT NULL, kind TEXT, kind_source TEXT,
        person TEXT, person_id INTEGER REFERENCES people(id) ON DELETE SET NULL, self INTEGER NOT NULL DEFAULT 0,
        bot INTEGER NOT NULL DEFAULT 0, conflict INTEGER NOT NULL DEFAULT 0, PRIMARY KEY(place_id, account, key))
        """,
        """
        CREATE TABLE aliases(id INTEGER PRIMARY KEY, person_id INTEGER NOT NULL REFERENCES people(id) ON DELETE CASCADE,
        place_id INTEGER NOT NULL REFERENCES places(id), label TEXT NOT NULL, label_key TEXT NOT NULL,
        link TEXT NOT NULL DEFAULT '', UNIQUE(place_id, label_key))
        """,
        """
        CREATE TABLE suggestions(id INTEGER PRIMARY KEY, conversation_id INTEGER REFERENCES conversations(id) ON DELETE CASCADE,
        request_type TEXT NOT NULL, suggested TEXT NOT NULL, shown_at REAL NOT NULL, outcome TEXT NOT NULL DEFAULT 'shown',
        used TEXT NOT NULL DEFAULT '', sent_text TEXT, edit TEXT)
        """,
        """
        CREATE TABLE expressions(person_id INTEGER NOT NULL REFERENCES people(id) ON DELETE CASCADE, phrase TEXT NOT NULL,
        score REAL NOT NULL, count INTEGER NOT NULL, PRIMARY KEY(person_id, phrase))
        """,
        """
        CREATE TABLE phrase_blocks(person_id INTEGER NOT NULL REFERENCES people(id) ON DELETE CASCADE,
        phrase_key TEXT NOT NULL, PRIMARY KEY(person_id, phrase_key))
        """,
        """
        CREATE TABLE chunks(conversation_id INTEGER NOT NULL REFERENCES conversations(id) ON DELETE CASCADE,
        kind INTEGER NOT NULL, first_seq INTEGER NOT NULL, last_seq INTEGER NOT NULL, model TEXT NOT NULL,
        scale REAL NOT NULL, vector BLOB NOT NULL, UNIQUE(conversation_id, kind, first_seq, last_seq))
        """,
        "CREATE TABLE page_kinds(page_key TEXT PRIMARY KEY, kind TEXT NOT NULL, confidence REAL NOT NULL, updated REAL NOT NULL, uses INTEGER NOT NULL DEFAULT 0)",
        "CREATE TABLE page_lines(surface_key TEXT NOT NULL, line_key TEXT NOT NULL, seen REAL NOT NULL, UNIQUE(surface_key, line_key))",
        "CREATE INDEX messages_text ON messages(conversation_id, text_key)",
        "CREATE INDEX messages_person ON messages(person_id)",
        "CREATE INDEX conversation_keys_conversation ON conversation_keys(conversation_id)",
        "CREATE INDEX aliases_person ON aliases(person_id)",
        "CREATE INDEX suggestions_conversation ON suggestions(conversation_id)",
        "INSERT INTO people(id, name, is_user) VALUES (1, '', 1)",
    ];

    /// <summary>What a payload build carries while it runs: where its trace goes.</summary>
    private struct mu
    {
        internal MemoryPayloadTrace? trace;
    }

    private readonly object gate = new();
    private readonly SqliteConnection connection;
    private SqliteTransaction? transaction;
    private long bankEpoch;
    private readonly MemoryText.Standing standing = new();
    private readonly Dictionary<string, MemoryText.GapGate> holds = new(StringComparer.Ordinal);
    private readonly Dictionary<string, MemoryText.ChatStand> chatStands = new(StringComparer.Ordinal);
    private readonly Dictionary<(long Place, string Account, string Key), string> reasons = new();

    /// <summary>Places whose conversations memory leaves out, by place key (see <see cref="MemoryText.PlaceExcluded"/>).</summary>
    internal IReadOnlyCollection<string> LeftOut { get; set; } = [];

    /// <summary>Opens, or makes, the memory file at <paramref name="path"/>.</summary>
    /// <exception cref="NewerSchemaException">The file was made by a newer QuareLia.</exception>
    internal MemoryStore(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        }.ToString());
        try
        {
            connection.Open();
            Query("PRAGMA foreign_keys = ON");
            Query("PRAGMA journal_mode = WAL");
            var version = L(Query("PRAGMA user_version")[0][0]);
            if (version > SchemaVersion)
                throw new NewerSchemaException();
            if (version == 0)
                Transaction(() =>
                {
                    foreach (var statement in Schema)
                        Query(statement);
                    Query($"PRAGMA user_version = {SchemaVersion}");
                });
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        lock (gate)
            connection.Dispose();
    }

    // -- Statements -----------------------------------------------------------

    /// <summary>Runs one statement with its values bound as <c>$1</c>, <c>$2</c>, …; every row it returns, NULL as null.</summary>
    private List<object[]> Query(string sql, params object?[] values)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = transaction;
        for (var i = 0; i < values.Length; i++)
            command.Parameters.AddWithValue("$" + (i + 1), values[i] ?? DBNull.Value);
        var rows = new List<object[]>();
        using var reader = command.ExecuteReader();
        do
        {
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                for (var i = 0; i < row.Length; i++)
                    if (row[i] is DBNull) row[i] = null!;
                rows.Add(row);
            }
        } while (reader.NextResult());
        return rows;
    }

    /// <summary>Runs <paramref name="work"/> in one transaction: all of it is written, or none. Inside another, it joins that one.</summary>
    private T Transaction<T>(Func<T> work)
    {
        if (transaction is not null)
            return work();
        transaction = connection.BeginTransaction();
        try
        {
            var result = work();
            transaction.Commit();
            return result;
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
        finally
        {
            transaction.Dispose();
            transaction = null;
        }
    }

    private void Transaction(Action work) => Transaction(() => { work(); return 0; });

    private static long L(object? value) => value is null ? 0 : Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);

    private static string S(object? value) => value is null ? "" : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";

    private static double D(object? value) => value is null ? 0 : Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A conversation key without the per-kind split a chat key may carry (<c>|group</c>, <c>|oneToOne</c>).</summary>
    private static string PlainKey(string key)
    {
        foreach (var split in new[] { "|group", "|oneToOne" })
            if (key.EndsWith(split, StringComparison.Ordinal))
                return key[..^split.Length];
        return key;
    }

    // -- Places left out --------------------------------------------------------

    private HashSet<long> LeftOutPlacesLocked() =>
        LeftOut.Count == 0
            ? []
            : Query("SELECT id, key FROM places").Where(r => MemoryText.PlaceExcluded(S(r[1]), LeftOut)).Select(r => L(r[0])).ToHashSet();

    /// <summary>The SQL condition that the conversation id in <paramref name="column"/> is of no left-out place.</summary>
    private static string InUse(IReadOnlySet<long> leftOut, string column)
    {
        if (leftOut.Count == 0)
            return "1";
        var ids = string.Join(",", leftOut.Order());
        return $"{column} NOT IN (SELECT id FROM conversations WHERE place_id IN ({ids}) " +
            $"UNION SELECT conversation_id FROM conversation_keys WHERE place_id IN ({ids}))";
    }

    private bool LeftOutLocked(long conversationId, IReadOnlySet<long> leftOut) =>
        leftOut.Count > 0 && LeftOutConversationsLocked(leftOut).Contains(conversationId);

    // -- Chats ------------------------------------------------------------------

    private static ChatRow ChatRowOf(object[] row) =>
        new(L(row[0]), S(row[1]), S(row[2]),
            new MemoryText.ChatRecord(row[3] as string, row[4] as string, row[5] as string, L(row[7]) == 1, L(row[8]) == 1, L(row[9]) == 1),
            row[6] is null ? null : L(row[6]));

    private ChatRow? ChatRowLocked(long place, string account, string key) =>
        Query($"SELECT {ChatColumns} FROM chats WHERE place_id = $1 AND account = $2 AND key = $3", place, account, key)
            .Select(ChatRowOf).FirstOrDefault();

    /// <summary>The conversations a chat reaches: under its own key and both per-kind halves.</summary>
    private List<long> ChatConversationsLocked(long place, string account, string key) =>
        Query("""
            SELECT DISTINCT conversation_id FROM conversation_keys WHERE place_id = $1 AND account = $2
            AND key IN ($3, $3 || '|group', $3 || '|oneToOne')
            """, place, account, key).Select(r => L(r[0])).ToList();

    /// <summary>The chats a conversation is keyed under, each once.</summary>
    private List<(long Place, string Account, string Key)> ChatsOfConversationLocked(long conversationId) =>
        Query("SELECT place_id, account, key FROM conversation_keys WHERE conversation_id = $1", conversationId)
            .Select(r => (L(r[0]), S(r[1]), PlainKey(S(r[2])))).Distinct().ToList();

    /// <summary>The person a label names at a place, through the aliases.</summary>
    internal long? KnownPerson(string labelKey, long placeId) =>
        Query("SELECT person_id FROM aliases WHERE place_id = $1 AND label_key = $2", placeId, labelKey)
            .Select(r => (long?)L(r[0])).FirstOrDefault();

    /// <summary>People no conversation, message or chat holds any more; the user's own row stays.</summary>
    private void DropEmptyPeople() =>
        Query("""
            DELETE FROM people WHERE is_user = 0
            AND NOT EXISTS (SELECT 1 FROM participants WHERE person_id = people.id)
            AND NOT EXISTS (SELECT 1 FROM messages WHERE person_id = people.id)
            AND NOT EXISTS (SELECT 1 FROM chats WHERE person_id = people.id)
            """);

    // -- Listing reasons ----------------------------------------------------------

    private void RefreshReasons(IEnumerable<(long Place, string Account, string Key)> chats)
    {
        var wanted = chats.Distinct().ToList();
        var view = ChatView.Of(this, wanted);
        foreach (var chat in wanted)
            if (view.Chats.ContainsKey(chat))
                reasons[chat] = view.Reason(chat);
            else
                reasons.Remove(chat);
    }

    private void RefreshReasonsOf(long conversationId) => RefreshReasons(ChatsOfConversationLocked(conversationId));

    private void RefreshAllReasons()
    {
        reasons.Clear();
        var view = ChatView.All(this);
        foreach (var chat in view.Chats.Keys)
            reasons[chat] = view.Reason(chat);
    }

    // -- Turn keys ----------------------------------------------------------------

    /// <summary>The people of a conversation with the label keys they go by at its place.</summary>
    private List<PersonLabels> LabelsOf(long conversationId, long placeId) =>
        Query("""
            SELECT x.id, x.name, a.label_key FROM participants pa JOIN people x ON x.id = pa.person_id
            LEFT JOIN aliases a ON a.person_id = x.id AND a.place_id = $2 WHERE pa.conversation_id = $1 AND x.is_user = 0
            """, conversationId, placeId)
            .GroupBy(r => L(r[0]))
            .Select(g => new PersonLabels(g.Key, MemoryText.Key(S(g.First()[1])),
                g.Where(r => r[2] is not null).Select(r => S(r[2])).ToHashSet(StringComparer.Ordinal)))
            .ToList();

    /// <summary>The sender part of a turn key: the user's own, the person a label names, or the label.</summary>
    private static string SenderKey(string sender, bool fromUser, IReadOnlyList<PersonLabels>? labels)
    {
        if (fromUser)
            return MemoryValues.YouSender;
        var key = MemoryText.IsPlaceholderSender(sender) ? "" : MemoryText.Key(sender);
        return labels?.FirstOrDefault(p => p.Labels.Contains(key))?.Key ?? key;
    }

    /// <summary>The stored turns of a conversation in order: their keys, message ids and positions.</summary>
    private (List<string> Keys, List<long> Ids, List<long> Seqs) StoredKeys(long conversationId, IReadOnlyList<PersonLabels>? labels)
    {
        var rows = Query("SELECT id, seq, sender, from_user, text_key FROM messages WHERE conversation_id = $1 ORDER BY seq", conversationId);
        return (rows.Select(r => SenderKey(S(r[2]), L(r[3]) == 1, labels) + MemoryText.Unit + S(r[4])).ToList(),
            rows.Select(r => L(r[0])).ToList(), rows.Select(r => L(r[1])).ToList());
    }

    /// <summary>
    /// The keys of turns on screen, as <see cref="StoredKeys"/> writes them. A turn with no sender
    /// takes the sender of the stored turn with the same text, when there is one.
    /// </summary>
    private static List<string> VisibleKeys(IReadOnlyList<MemoryTurn> turns, IReadOnlyList<string> stored, IReadOnlyList<PersonLabels>? labels) =>
        turns.Select(t =>
        {
            var key = SenderKey(t.Sender, t.FromUser, labels) + MemoryText.Unit + MemoryText.Key(t.Text);
            return key.StartsWith(MemoryText.Unit, StringComparison.Ordinal)
                ? stored.LastOrDefault(s => s.EndsWith(key, StringComparison.Ordinal)) ?? key
                : key;
        }).ToList();

    /// <summary>The positions in the stored turns where a run of seqs breaks: nothing is known between them.</summary>
    private static List<int> Gaps(IReadOnlyList<long> seqs) =>
        Enumerable.Range(1, Math.Max(0, seqs.Count - 1)).Where(i => seqs[i] != seqs[i - 1] + 1).ToList();

    /// <summary>The other senders on screen by label key, with how many turns each wrote; placeholders left out.</summary>
    private static Dictionary<string, int> OtherSenders(IReadOnlyList<MemoryTurn> turns) =>
        turns.Where(t => !t.FromUser && !MemoryText.IsPlaceholderSender(t.Sender))
            .Select(t => MemoryText.Key(t.Sender)).Where(k => k.Length > 0)
            .GroupBy(k => k, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

    /// <summary>Whether <paramref name="stored"/> holds <see cref="MemoryText.RepairRun"/> of the keys in a row, in the same order.</summary>
    private static bool SharesRun(IReadOnlyList<string> stored, IReadOnlyList<string> keys)
    {
        for (var start = 0; start + MemoryText.RepairRun <= keys.Count; start++)
            for (var at = 0; at + MemoryText.RepairRun <= stored.Count; at++)
                if (Enumerable.Range(0, MemoryText.RepairRun).All(i => stored[at + i] == keys[start + i]))
                    return true;
        return false;
    }

    // -- Reading a view in ------------------------------------------------------------

    /// <summary>
    /// Files one observed view: its place, its conversation under the view's key, the turns the stored
    /// history lacks (merged through <see cref="MemoryText.PlanMerge"/>), the people who wrote them and
    /// the chat's record. A view that shares nothing with a stored history is held until it has stood
    /// for <see cref="MemoryText.GapConfirmSeconds"/>; an older view that lines up nowhere is ignored.
    /// </summary>
    internal MemoryReadResult Receive(MemoryRead read)
    {
        lock (gate)
        {
            var scope = read.PlaceKey + '\u001F' + read.Account;
            var existingPlace = Query("SELECT id FROM places WHERE key = $1", read.PlaceKey).FirstOrDefault();
            var named = existingPlace is null ? null : ConversationAtLocked(L(existingPlace[0]), read.Account, read.ConversationKey);
            var labels = named is { } known ? LabelsOf(known, L(existingPlace![0])) : [];
            var (stored, ids, seqs) = named is { } c0 ? StoredKeys(c0, labels) : ([], [], []);
            var visible = VisibleKeys(read.Turns, stored, labels);
            var plan = MemoryText.PlanMerge(stored, visible, read.LatestVisible, Gaps(seqs));
            if (plan.Action == MemoryText.MergeAction.Gap
                && !standing.Stands(scope, read.ConversationKey, read.IsGroup, visible, read.Time))
                return new MemoryReadResult(named ?? 0, 0, named is { } q && QuietLocked(q), [], Held: true,
                    Key: read.ConversationKey, Title: read.Title, Named: named);
            var inserted = new List<int>();
            var conversation = Transaction(() =>
            {
                var place = PlaceLocked(read.PlaceKey, read.PlaceName, read.PlaceNameIsFallback);
                var id = named ?? L(Query("""
                    INSERT INTO conversations(place_id, account, title, kind, is_group, first_seen, last_seen, counts_since)
                    VALUES ($1, $2, $3, $4, $5, $6, $6, $6) RETURNING id
                    """, place, read.Account, read.Title, read.Kind, read.IsGroup, read.Time)[0][0]);
                if (named is null)
                    Query("INSERT INTO conversation_keys(conversation_id, place_id, account, key) VALUES ($1, $2, $3, $4)",
                        id, place, read.Account, read.ConversationKey);
                Query("""
                    UPDATE conversations SET last_seen = max(last_seen, $2), title = CASE WHEN $3 = '' THEN title ELSE $3 END,
                    is_group = COALESCE($4, is_group) WHERE id = $1
                    """, id, read.Time, read.Title, read.IsGroup);
                var people = PeopleOfLocked(id, place, read.Turns);
                var after = seqs.Count == 0 ? 0 : seqs[^1] + (plan.Action == MemoryText.MergeAction.Gap ? 2 : 1);
                var before = seqs.Count == 0 ? 0 : seqs[0] - plan.Before.Count;
                foreach (var (turn, seq) in plan.Before.Select((t, i) => (t, before + i))
                             .Concat(plan.After.Select((t, i) => (t, after + i))))
                {
                    var shown = read.Turns[turn];
                    Query("""
                        INSERT INTO messages(conversation_id, seq, sender, from_user, text, text_key, first_seen, person_id)
                        VALUES ($1, $2, $3, $4, $5, $6, $7, $8)
                        """, id, seq, shown.Sender, shown.FromUser ? 1 : 0, shown.Text, MemoryText.Key(shown.Text), read.Time,
                        shown.FromUser ? UserPersonId : people.GetValueOrDefault(turn));
                    inserted.Add(turn);
                }
                // An edited turn takes the text the view shows; one read under another sender takes that sender.
                foreach (var (turn, at) in plan.Replace)
                {
                    Query("UPDATE messages SET text = $1, text_key = $2, embedded = '' WHERE id = $3",
                        read.Turns[turn].Text, MemoryText.Key(read.Turns[turn].Text), ids[at]);
                    Query("DELETE FROM chunks WHERE conversation_id = $1 AND first_seq <= $2 AND last_seq >= $2", id, seqs[at]);
                }
                foreach (var (turn, at) in plan.Resender)
                    Query("UPDATE messages SET sender = $1, person_id = $2 WHERE id = $3",
                        read.Turns[turn].Sender, read.Turns[turn].FromUser ? UserPersonId : people.GetValueOrDefault(turn), ids[at]);
                if (inserted.Count > 0 || plan.Replace.Count > 0 || plan.Resender.Count > 0)
                    bankEpoch++;
                if (read.Kind is "chat" or "email")
                    RecordChatLocked(read, place, visible);
                return id;
            });
            RefreshReasonsOf(conversation);
            var added = inserted.ToHashSet();
            return new MemoryReadResult(conversation, inserted.Count, QuietLocked(conversation),
                read.Turns.Where((t, i) => t.FromUser && !added.Contains(i)).Select(t => t.Text).ToList(),
                Key: read.ConversationKey, InsertedTurns: inserted, Replaced: plan.Replace.Count, Resent: plan.Resender.Count,
                OtherLabels: OtherSenders(read.Turns).Keys.ToList(), Title: read.Title,
                Continues: plan.Action == MemoryText.MergeAction.Extend && stored.Count > 0,
                AnotherThread: plan.Action == MemoryText.MergeAction.Ignore, Named: named);
        }
    }

    private long? ConversationAtLocked(long place, string account, string key) =>
        Query("SELECT conversation_id FROM conversation_keys WHERE place_id = $1 AND account = $2 AND key = $3", place, account, key)
            .Select(r => (long?)L(r[0])).FirstOrDefault();

    /// <summary>The place's row, its shown name kept up to date unless the view only guessed it.</summary>
    private long PlaceLocked(string key, string name, bool nameIsFallback)
    {
        if (Query("SELECT id FROM places WHERE key = $1", key).FirstOrDefault() is { } row)
        {
            if (!nameIsFallback && name.Length > 0)
                Query("UPDATE places SET name = $1 WHERE id = $2", name, L(row[0]));
            return L(row[0]);
        }
        return L(Query("INSERT INTO places(key, name) VALUES ($1, $2) RETURNING id", key, name)[0][0]);
    }

    /// <summary>
    /// The person behind each other sender's turn, by the label they go by at the place; a label seen
    /// for the first time makes a person. Each of them joins the conversation.
    /// </summary>
    private Dictionary<int, long> PeopleOfLocked(long conversationId, long place, IReadOnlyList<MemoryTurn> turns)
    {
        var people = new Dictionary<int, long>();
        for (var i = 0; i < turns.Count; i++)
        {
            var label = MemoryText.Strip(turns[i].Sender);
            var labelKey = MemoryText.Key(label);
            if (turns[i].FromUser || labelKey.Length == 0 || MemoryText.IsPlaceholderSender(label))
                continue;
            if (KnownPerson(labelKey, place) is not { } person)
            {
                person = L(Query("INSERT INTO people(name) VALUES ($1) RETURNING id", label)[0][0]);
                Query("INSERT INTO aliases(person_id, place_id, label, label_key) VALUES ($1, $2, $3, $4)", person, place, label, labelKey);
            }
            Query("INSERT OR IGNORE INTO participants(conversation_id, person_id) VALUES ($1, $2)", conversationId, person);
            people[i] = person;
        }
        return people;
    }

    /// <summary>
    /// Counts the view's signs on the place's chat stand and folds what stood into the chat's record:
    /// its kind, the person it names, whether it is a bot.
    /// </summary>
    private void RecordChatLocked(MemoryRead read, long place, IReadOnlyList<string> visible)
    {
        var scope = read.PlaceKey + '\u001F' + read.Account;
        if (!chatStands.TryGetValue(scope, out var stand))
            chatStands[scope] = stand = new MemoryText.ChatStand();
        var sign = read.IsGroup switch { true => MemoryText.GroupChat, false => MemoryText.DirectChat, null => null };
        var counted = stand.Step(new MemoryText.ChatSignRead(read.ConversationKey, read.Time, visible, sign, read.KindSource,
            read.Person, read.IsBot, Straight: read.KindSource is not null));
        var row = ChatRowLocked(place, read.Account, read.ConversationKey);
        if (MemoryText.ChatUpdate(row?.Record, read.ConversationKey, read.Kind, counted) is not { } record || record == row?.Record)
            return;
        var person = record.Person is { } name ? KnownPerson(MemoryText.Key(name), place) : null;
        Query($"""
            INSERT INTO chats({ChatColumns}) VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10)
            ON CONFLICT(place_id, account, key) DO UPDATE SET kind = excluded.kind, kind_source = excluded.kind_source,
            person = excluded.person, person_id = excluded.person_id, self = excluded.self, bot = excluded.bot, conflict = excluded.conflict
            """, place, read.Account, read.ConversationKey, record.Kind, record.KindSource, record.Person, person,
            record.Self ? 1 : 0, record.Bot ? 1 : 0, record.Conflict ? 1 : 0);
    }

    // -- Suggestions ----------------------------------------------------------------

    /// <summary>Records a suggestion as shown, with what memory gave it; the row id for its outcome.</summary>
    internal long RecordShown(long? conversationId, string requestType, string suggested, double shownAt, string used = "")
    {
        lock (gate)
            return Transaction(() =>
            {
                var id = L(Query("""
                    INSERT INTO suggestions(conversation_id, request_type, suggested, shown_at, outcome, used)
                    VALUES ($1, $2, $3, $4, 'shown', $5) RETURNING id
                    """, conversationId, requestType, suggested, shownAt, used)[0][0]);
                if (requestType == "proactive" && conversationId is { } conversation)
                    Query("UPDATE conversations SET proactive_shown = proactive_shown + 1 WHERE id = $1", conversation);
                return id;
            });
    }

    // -- Browsing ---------------------------------------------------------------------

    /// <summary>The user's latest texts at a place, newest last, at most <see cref="MemoryOwnTexts.Remembered"/>.</summary>
    internal List<string> OwnTextsAt(string placeKey)
    {
        lock (gate)
        {
            var rows = Query($"""
                SELECT m.text FROM messages m JOIN conversations c ON c.id = m.conversation_id JOIN places p ON p.id = c.place_id
                WHERE p.key = $1 AND m.from_user = 1 AND m.text <> '' AND {InUse(LeftOutPlacesLocked(), "c.id")}
                ORDER BY m.first_seen DESC, m.id DESC LIMIT $2
                """, placeKey, MemoryOwnTexts.Remembered).Select(r => S(r[0])).ToList();
            rows.Reverse();
            return rows;
        }
    }

    private sealed partial class ChatView
    {
        /// <summary>
        /// The conditions that split an id list over statements, each an <c>AND column IN (…)</c>; one
        /// empty condition, every row, when <paramref name="wanted"/> is null.
        /// </summary>
        internal static IEnumerable<string> Fragments(string column, IReadOnlyList<long>? wanted)
        {
            if (wanted is null)
            {
                yield return "";
                yield break;
            }
            foreach (var batch in wanted.Chunk(400))
                yield return $" AND {column} IN ({string.Join(",", batch)})";
        }
    }
}
