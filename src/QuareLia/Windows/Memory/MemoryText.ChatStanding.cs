/*
 * Debounces timed chat readings so that a chat's state is acted on only after it has held steady.
 * Each class remembers the last identity, visible lines and times it saw. It treats a later
 * reading as the same continuous stand only while the identity matches, the readings come no more
 * than 5 time units apart, and StandContinues accepts the new visible lines. GapGate holds the
 * three clearing actions back for at most 5 units of such a stand. Standing reports, per scope,
 * when a stand has lasted 5 units. ChatStand turns each ChatSignRead into a ChatCount whose kind,
 * person and bot claims appear only after they persist 5 units or arrive on a Straight read.
 */
namespace QuareLia.Windows.Memory;

internal static partial class MemoryText
{
    internal sealed class GapGate
    {
        /// <summary>
        /// State of the stand being held, or null when nothing is held; Started stays fixed across
        /// a continuing stand while Seen moves to each call's time.
        /// </summary>
        private (
            string Conversation,
            bool? Kind,
            string[] Visible,
            double Started,
            double Seen)? held;

        internal bool Holds(
            string conversation,
            bool? kind,
            IReadOnlyList<string> visible,
            StandAction action,
            double time)
        {
            // Only these three actions are held; any other action drops the hold, so the next
            // clearing action opens a fresh 5-unit window.
            var wait = action
                is StandAction.ClearUnreadRow
                or StandAction.ClearDraft
                or StandAction.ClearWrongChat;
            if (!wait)
            {
                held = null;
                return false;
            }

            var prior = held;
            if (
                prior is { } item
                && item.Conversation == conversation
                && item.Kind == kind
                && time - item.Seen <= 5
                && StandContinues(item.Visible, visible))
            {
                // Example: holds at times 0 and 4 return true, then a call at 6 (2 after Seen, 6
                // after Started) releases the action and clears the state, so a call at 7 starts a
                // new hold.
                if (time - item.Started >= 5)
                {
                    held = null;
                    return false;
                }

                // Visible is copied with ToArray so that later changes to the caller's list cannot
                // alter the next comparison.
                held = (
                    conversation,
                    kind,
                    visible.ToArray(),
                    item.Started,
                    time);

                return true;
            }

            // A first call, a mismatch or a gap over 5 starts a new hold with Started and Seen
            // both set to time.
            held = (conversation, kind, visible.ToArray(), time, time);
            return true;
        }

        internal void Drop() => held = null;
    }

    internal sealed class Standing
    {
        private readonly Dictionary<string, (
            string Key,
            bool? Kind,
            string[] Visible,
            double Started,
            double Seen)>
            stands = new(StringComparer.Ordinal);

        internal bool Stands(
            string scope,
            string key,
            bool? kind,
            IReadOnlyList<string> visible,
            double time)
        {
            // Pruning runs only above 500 entries and removes just those idle for more than 5, so
            // the count can stay above 500 when every entry is recent.
            if (stands.Count > 500)
            {
                foreach (var item in stands
                             .Where(pair => time - pair.Value.Seen > 5)
                             .Select(pair => pair.Key)
                             .ToList())
                {
                    stands.Remove(item);
                }
            }

            if (stands.TryGetValue(scope, out var prior)
                && prior.Key == key
                && prior.Kind == kind
                && time - prior.Seen <= 5
                && StandContinues(prior.Visible, visible))
            {
                stands[scope] = (key, kind, visible.ToArray(), prior.Started, time);

                // Example: calls at 0, 3 and 5.5 in one scope with the same key and kind return
                // false, false and true, because Started stays at 0.
                return time - prior.Started >= 5;
            }

            // A broken or new stand restarts the clock, so the call that begins a stand always
            // returns false.
            stands[scope] = (key, kind, visible.ToArray(), time, time);

            return false;
        }

        /// <summary>
        /// Forgets the scope, so its next Stands call starts a new stand.
        /// </summary>
        internal void Reset(string scope) => stands.Remove(scope);
    }

    internal sealed record ChatSignRead(
        string Key,
        double Time,
        IReadOnlyList<string> Visible,
        string Sign = null,
        string Source = null,
        string Person = null,
        bool Bot = false,
        bool Straight = false);

    internal sealed record ChatCount(
        string Stand,
        string Kind = null,
        string Source = null,
        string Person = null,
        bool Bot = false);

    internal sealed class ChatStand
    {
        private string key = "";
        private double last;
        private bool active;
        private IReadOnlyList<string> visible = [];
        /// <summary>
        /// First-seen time and best source per sign for the current key; at most one of DirectChat
        /// and GroupChat is kept, because storing one removes the other.
        /// </summary>
        private readonly Dictionary<string, (double Seen, string Source)> kinds =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Key of the person and the time that same key was first seen.
        /// </summary>
        private (string Person, double Seen)? person;
        /// <summary>
        /// Time the bot flag was first seen in the current stand.
        /// </summary>
        private double? bot;

        internal ChatCount Step(ChatSignRead read)
        {
            var time = read.Time;

            var sameStand =
                active
                && time - last <= 5
                && StandContinues(visible, read.Visible);

            // A read with no key keeps an ongoing stand alive without touching its key or claims;
            // otherwise the stand ends.
            if (read.Key is not { } entered)
            {
                if (!sameStand)
                {
                    active = false;

                    return new ChatCount("none");
                }

                last = time;
                visible = [.. read.Visible];

                return new ChatCount("keep");
            }

            string stand;
            if (sameStand && key == entered)
            {
                stand = "continue";
            }
            else
            {
                // A new or changed key clears every pending claim, so each must persist 5 units
                // again.
                stand = "start";
                key = entered;
                kinds.Clear();
                person = null;
                bot = null;
                active = true;
            }

            last = time;
            visible = [.. read.Visible];
            string kind = null;
            string kindSource = null;
            string claimed = null;

            var signs = read.Sign == DirectChat || read.Sign == GroupChat;
            if (signs)
            {
                kinds.Remove(
                    read.Sign == DirectChat
                    ? GroupChat
                    : DirectChat);

                // A sign keeps its first-seen time across reads; only an unseen sign starts at
                // time.
                var (seen, source) = kinds.TryGetValue(
                    read.Sign,
                    out var prior)
                    ? prior
                    : (time, null);

                source = BetterSource(source, read.Source);
                kinds[read.Sign] = (seen, source);

                // Straight reads claim at once; otherwise the sign must have lasted 5 units, for
                // example first seen at 10 and claimed from 15.
                if (read.Straight || time - seen >= 5)
                {
                    kind = read.Sign;
                    kindSource = source;
                }
            }

            if (read.Person is { } named && Key(named) is { Length: > 0 } personKey)
            {
                // A different person key restarts the clock for that person.
                var seen = person is { Person: var value } && value == personKey
                    ? person.Value.Seen
                    : time;
                person = (personKey, seen);
                if (read.Straight || time - seen >= 5)
                {
                    claimed = named;
                }
            }

            var claimedBot = false;
            if (read.Bot)
            {
                // The first bot sighting is kept even if later reads lack the flag, so a claim can
                // follow reads without Bot.
                double seen = bot ?? time;
                bot ??= seen;
                claimedBot = read.Straight || time - seen >= 5;
            }

            return new ChatCount(
                stand,
                kind,
                kindSource,
                claimed,
                claimedBot);
        }
    }

    internal sealed record ChatRecord(
        string Kind,
        string KindSource,
        string Person,
        bool Self,
        bool Bot,
        bool Conflict)
    {
        /// <summary>
        /// Shared value with every field null or false.
        /// </summary>
        internal static readonly ChatRecord Empty =
            new(null, null, null, false, false, false);
    }
}
