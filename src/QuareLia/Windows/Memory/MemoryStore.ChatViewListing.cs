namespace QuareLia.Windows.Memory;

internal sealed partial class MemoryStore : IDisposable
{
    private sealed partial class ChatView
    {
        /// <summary>
        /// Conversations written in, keyed by person - the target list for mixing:
        /// how many count, and the newest of them, up to the limit, that resolve to
        /// that person. Direct chats count under the resolved person; a group counts
        /// when its one-on-one conversations all stand for one member. Bots, you, and
        /// conflicted spellings never count.
        /// </summary>
        internal Dictionary<long, (int Typed, List<long> Conversations)>
            WrittenConversationsByPerson(IReadOnlySet<long> away, int limit)
        {
            var counted = new Dictionary<long, HashSet<long>>();

            // A person may be reached through several chats, so their
            // conversations gather into one set.
            foreach (var (person, allLines) in ListedChats(away))
            {
                if (!counted.TryGetValue(person, out var visited)) counted[person] = visited = [];

                foreach (var conversation in allLines.Where(c => c.UserLine || c.Quiet))
                    visited.Add(conversation.Id);
            }

            return counted.ToDictionary(
                pair => pair.Key,
                pair => (pair.Value.Count, pair.Value
                    .Where(id => PersonOf(id) == pair.Key)
                    .Select(id => Conversations[id])
                    .OrderByDescending(c => c.LastSeen)
                    .ThenByDescending(c => c.Id)
                    .Take(limit)
                    .Select(c => c.Id)
                    .ToList()));
        }

        /// <summary>The chats the count covers, each as the person it stands for and
        /// its conversations outside the away set.</summary>
        private IEnumerable<(long Person, List<Conversation> All)> ListedChats(IReadOnlySet<long> away)
        {
            foreach (var (chat, row) in Chats)
            {
                var record = row.Record;
                if (record.Self || record.Bot || record.Conflict) continue;

                var all = ConversationsOf(chat).Where(c => !away.Contains(c.Id)).ToList();
                // Chats whose conversations are all away are skipped, which also keeps Max in
                // Listed off an empty sequence.
                if (all.Count == 0) continue;

                if (record.Kind == "direct")
                {
                    long? person;
                    if (record.Person is null)
                        person = all.SelectMany(c => c.Others).Distinct().ToList() is [var only] ? only : null;
                    else
                        person = row.PersonId;

                    // The chat is listed only if the user wrote in it or it is quiet; a direct
                    // chat resolving to no one is dropped.
                    if (person is { } listed && all.Any(c => c.UserLine || c.Quiet))
                        yield return (listed, all);
                }
                else if (record.Kind == "group")
                {
                    var twins = TwinsAmong(chat, all);
                    // A group needs at least one twin where the user wrote a line; quiet twins
                    // alone do not list it.
                    if (twins.Count > 0 && twins.Any(t => t.UserLine))
                        yield return (twins[0].Person, [.. twins.Select(t => Conversations[t.Conversation])]);
                }
            }
        }

        /// <summary>A group's one-on-one conversations, kept only if they all stand for
        /// the same member. Where the chat carries a person's name, only conversations
        /// with that known person count.</summary>
        private List<Twin> TwinsAmong((long Chat, string Kind, string Name) chat, IReadOnlyList<Conversation> conversations)
        {
            MemoryText.ChatRecord record = Chats[chat].Record;
            var name = record.Person;
            // A name with no known person becomes -1, so no member matches and the group yields no
            // twins; a chat without a name leaves named null and admits every member.
            long? named = name is null
                ? null
                : (knownPersons.TryGetValue((chat.Chat, MemoryText.Key(name)), out var person)
                    ? person
                    : Locked(() => store.KnownPerson(MemoryText.Key(name), chat.Chat))) ?? -1;

            var twins = conversations
                .Where(c => c.IsGroup == false && c.Others.Count == 1 &&
                            (named is null || c.Others[0] == named))
                .Select(c => new Twin(c.Id, c.Others[0], c.UserLine))
                .ToList();

            // Twins survive only when exactly one distinct person appears; an empty list or two
            // different members both give nothing, so the caller can take twins[0] as the person.
            return twins.Select(t => t.Person).Distinct().Count() == 1 ? twins : [];
        }

        /// <summary>Every distinct person that could be mixed, most recently
        /// active first, ties by id.</summary>
        internal List<long> Listed(IReadOnlySet<long> away)
        {
            var recency = new Dictionary<long, double>();

            foreach (var (person, all) in ListedChats(away))
            {
                var latest = all.Max(c => c.LastSeen);
                // A person reached through several chats takes the latest time among them.
                recency[person] = recency.TryGetValue(person, out var seen) ? Math.Max(seen, latest) : latest;
            }

            // Equal recency orders by ascending id.
            return recency.OrderByDescending(p => p.Value).ThenBy(p => p.Key).Select(p => p.Key).ToList();
        }

        /// <summary>One conversation as the rules see it: its kind, when it was last
        /// active, its quiet and user-line flags, and who else is present.</summary>
        internal sealed record Conversation(
            long Id,
            bool? IsGroup,
            double LastSeen,
            bool Quiet,
            bool UserLine,
            IReadOnlyList<long> Others);

        /// <summary>One of a group's conversations standing for the member present in it.</summary>
        internal sealed record Twin(long Conversation, long Person, bool UserLine);
    }
}

internal sealed partial class MemoryStore
{
    /// <summary>A stored vector, quantized to signed bytes with a scale.</summary>
    internal sealed record Vector(sbyte[] Values, double Scale);
}
