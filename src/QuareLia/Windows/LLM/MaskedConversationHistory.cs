/*
 * Keeps a short-lived, per-scope memory of masked chat turns with the token-to-value map needed to
 * restore them, so follow-up suggestion requests can carry earlier turns. Scope derives the key
 * from the app, host, title or lone private sender, user and group flag. Prepare purges expired
 * entries, renumbers the request's tokens against the stored map with Normalize, joins old and new
 * turns when Overlap finds one unambiguous seam, and stores the result if it fits the character
 * and turn limits; otherwise it drops the entry and returns the request with its own map.
 * Fingerprint hashes a live entry's turns and token values.
 */
using System.Buffers;
using System.Text;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using QuareLia.Windows.Controller;
using System.Security.Cryptography;
namespace QuareLia.Windows.LLM;

// Ephemeral, in-memory masked history, keyed by conversation scope.
internal sealed class MaskedConversationHistory(int maxCharacters = 6_000, int maxTurns = 96, int maxConversations = 8, TimeSpan? lifetime = null)
{
    /// <summary>
    /// Matches tokens such as [EMAIL_ADDR_3]; the greedy label group backtracks to the last
    /// underscore, giving label EMAIL_ADDR and index 3.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TokenPattern = new(@"\[([A-Z0-9_]+)_([0-9]+)\]", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private readonly int maxCharacters = maxCharacters;
    private readonly int maxTurns = maxTurns;
    private readonly int maxConversations = maxConversations;
    private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Entries whose Seen time is at least this old are ignored by Fingerprint and removed on the
    /// next Prepare.
    /// </summary>
    private readonly TimeSpan lifetime = lifetime ?? TimeSpan.FromMinutes(15);

    internal void Clear() => entries.Clear();
    internal string Fingerprint(string? scope, DateTimeOffset? now = null)
    {
        if (scope is null || !entries.TryGetValue(scope, out var entry) ||
            (now ?? DateTimeOffset.UtcNow) - entry.Seen >= lifetime) return "";
        // Replacement suffixes are per-request, so the fingerprint must cover both
        // the masked turns and the values behind their tokens.
        var outputTokens = Tokens(Context(entry.Turns)).Order(StringComparer.Ordinal)
            .SelectMany(key => new[] { key, entry.Restore.GetValueOrDefault(key, "") }).ToArray();
        // Hashing the turns and the sorted token/value pairs as one JSON array gives a lowercase
        // hex string that changes when either a turn or a value behind a token changes.
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new[] { entry.Turns, outputTokens }))).ToLowerInvariant();
    }

    internal static string? Scope(string? appId, string? host, string? windowTitle,
        string? app, string? user, string? context, bool? isGroup)
    {
        // Drops format-category runes such as zero-width marks, so a title made only of them
        // counts as empty.
        string Visible(string text) => string.Concat(text.EnumerateRunes().Where(rune =>
            System.Text.Rune.GetUnicodeCategory(rune) != UnicodeCategory.Format));
        // Context is required even in email: an empty email open can inherit the
        // previous email's recipient once quoted text is reintroduced by Mail.
        if (string.IsNullOrEmpty(appId) || Turns(context) is not { } turns) return null;
        string? conversation;
        var titleConversation = ProactiveDetector.ConversationKey(windowTitle);
        var title = Visible(titleConversation);
        // A title that is blank or only repeats the app name does not identify a chat, so the
        // sender set is used instead.
        if (title.Length > 0 && !title.Equals(Visible(app!), StringComparison.OrdinalIgnoreCase))
            conversation = "title:" + titleConversation;
        else
        {
            // LINE, Telegram, and Messenger can expose a one-to-one chat without a
            // useful title. Exact-chat context makes its non-self senders constant;
            // any group or ambiguous sender set falls back to a fresh empty prompt.
            var senders = turns.Select(turn => turn[..turn.IndexOf('|')])
                .Where(sender => sender != "[USER]").Distinct(StringComparer.Ordinal).ToArray();
            // Only an explicitly non-group chat with exactly one sender other than [USER] gets a
            // key; turns Ann|hi and [USER]|yo give private:Ann.
            if (isGroup != false || senders.Length != 1) return null;
            conversation = "private:" + senders[0];
        }
        // A JSON array keeps the five parts distinct even when one contains separators; a null
        // group flag is recorded as unknown.
        return JsonSerializer.Serialize(new[] { appId, host ?? "", conversation, user, isGroup?.ToString().ToLowerInvariant() ?? "unknown" });
    }

    internal Prepared Prepare(SuggestionRequest request, IReadOnlyDictionary<string, string> restore,
        string? scope, long sequence, DateTimeOffset? now = null)
    {
        var time = now ?? DateTimeOffset.UtcNow;
        var invocation = new Prepared(request, restore);
        // Expiry runs on every call, even for requests that are not eligible to be stored.
        foreach (var stale in entries.Where(pair => time - pair.Value.Seen >= lifetime).Select(pair => pair.Key).ToArray())
            entries.Remove(stale);
        if (scope is null || request.Type is not ("proactive" or "completion") || request.PublicComment is not null ||
            request.IsEmail is true || request.Context is null || Turns(request.Context) is not { } turns) return invocation;

        entries.TryGetValue(scope, out var previous);
        // An older sequence is answered without touching the stored entry; an equal sequence is
        // processed.
        if (previous is not null && sequence < previous.Sequence) return invocation;

        // If a field uses a token the map lacks, or a map key is not exactly one token, the stored
        // history is discarded rather than merged.
        if (!Tokens(string.Join('\n', Fields(request))).IsSubsetOf(restore.Keys) ||
            restore.Keys.Any(key => Label(key) is null))
        {
            entries.Remove(scope);
            return invocation;
        }

        // Normalizing against an empty map only folds tokens with the same label and value onto
        // the first in ordinal order; this result is used whenever no merge happens.
        var normalized = Normalize(invocation, new Dictionary<string, string>(StringComparer.Ordinal));
        var retained = Turns(normalized.Request.Context) ?? turns;
        if (previous is not null)
        {
            // Normalizing against the stored map reuses its tokens for known values, so a value
            // keeps the same token across requests.
            var stored = Normalize(invocation, previous.Restore);
            if (Turns(stored.Request.Context) is { } currentTurns &&
                Overlap(previous.Turns, currentTurns) is { } overlap)
            {
                var combined = previous.Turns.Concat(currentTurns.Skip(overlap)).ToArray();
                // When the merge would exceed a limit, the request's own turns are kept and
                // checked below.
                if (Context(combined).Length <= maxCharacters && combined.Length <= maxTurns)
                {
                    retained = combined;
                    normalized = stored with { Request = stored.Request with
                    {
                        Context = Context(retained)
                    } };
                }
            }
        }
        if (Context(retained).Length > maxCharacters || retained.Length > maxTurns)
        {
            entries.Remove(scope);
            return invocation;
        }

        // The retained dictionary keeps only the tokens the request still uses.
        var used = Tokens(string.Join('\n', Fields(normalized.Request)));
        // Because Context now holds every retained turn, tokens from older turns survive this
        // pruning.
        normalized = normalized with { Restore = normalized.Restore
            .Where(pair => used.Contains(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal) };
        entries[scope] = new Entry(retained, normalized.Restore, sequence, time);
        // Evicts the entry with the oldest Seen time until the count fits; the entry just written
        // carries the newest time.
        while (entries.Count > maxConversations)
            entries.Remove(entries.MinBy(pair => pair.Value.Seen).Key);
        return normalized;
    }

    private static string[] Fields(SuggestionRequest request) =>
        [request.Context, request.Draft, request.ReplyTarget, request.LastMessage,
         request.PreviousTarget, request.CustomInstructions, request.DraftAbove];
    private static string Context(IEnumerable<string> turns) => "SENDER|MESSAGE\n" + string.Join('\n', turns);
    private static string[]? Turns(string? context)
    {
        // Needs the SENDER|MESSAGE header and at least one turn; every turn needs a non-empty
        // sender before its first | and must not be a line SuggestionEngine.IsContextMarkerLine
        // flags, or null is returned.
        var lines = context!.Split('\n');
        if (lines.Length < 2 || lines[0] != "SENDER|MESSAGE") return null;
        var turns = lines[1..];
        return turns.All(line => line.IndexOf('|') > 0 && !SuggestionEngine.IsContextMarkerLine(line)) ? turns : null;
    }

    private static int? Overlap(string[] previous, string[] current)
    {
        // When the current turns start with all previous turns, the whole previous list is the
        // seam. Otherwise a previous suffix equal to a current prefix of at least two turns, whose
        // joined text SwiftText.Count scores at least 128, is accepted only if exactly one length
        // qualifies: previous a,b,c,d and current c,d,e give 2, combining to a,b,c,d,e.
        if (current.Length >= previous.Length && current.Take(previous.Length).SequenceEqual(previous)) return previous.Length;
        int? match = null;
        for (var possible = 2; possible <= Math.Min(previous.Length, current.Length); possible++)
            if (previous.TakeLast(possible).SequenceEqual(current.Take(possible)) && SwiftText.Count(string.Join('\n', current.Take(possible))) >= 128)
            {
                if (match is not null) return null;
                match = possible;
            }
        return match;
    }
    private static HashSet<string> Tokens(string? text) =>
        TokenPattern.Matches(text!).Select(match => match.Value).ToHashSet(StringComparer.Ordinal);
    private static string? Label(string token)
    {
        var match = TokenPattern.Match(token);
        // Only a string that is one whole token yields a label; "[NAME_2] x" gives null.
        return match.Success && match.Length == token.Length ? match.Groups[1].Value : null;
    }
    private static Prepared Normalize(Prepared original, IReadOnlyDictionary<string, string> previous)
    {
        var combined = new Dictionary<string, string>(previous, StringComparer.Ordinal);
        var replacements = new Dictionary<string, string>(StringComparer.Ordinal);
        string? Rewrite(string? text) => text is null ? null :
            TokenPattern.Replace(text, match => replacements.GetValueOrDefault(match.Value, match.Value));
        // Tokens are visited in ordinal order. With stored [NAME_1]=Ann and request [NAME_1]=Bob,
        // [NAME_2]=Ann, Bob's token collides and moves to [NAME_2] while Ann's maps to the stored
        // [NAME_1]; Regex.Replace rewrites each match once, so the swap does not
        // double-substitute.
        foreach (var token in original.Restore.Keys.Order(StringComparer.Ordinal))
        {
            var value = original.Restore[token];
            if (Label(token) is not { } label) continue;
            bool Key(string key) => combined[key] == value && Label(key) == label;
            var existingKey = combined.Keys.Order(StringComparer.Ordinal).FirstOrDefault(Key);
            var masked = existingKey ?? token;
            if (existingKey is null && combined.ContainsKey(masked))
            {
                // The token already holds another value; allocate a free index
                // for this label inside this request's own dictionary.
                var index = 1;
                while (combined.ContainsKey(masked = $"[{label}_{index++}]"));
            }
            replacements[token] = masked;
            combined[masked] = value;
        }
        return new Prepared(original.Request with { Context = Rewrite(original.Request.Context), Draft = Rewrite(original.Request.Draft),
            ReplyTarget = Rewrite(original.Request.ReplyTarget), LastMessage = Rewrite(original.Request.LastMessage),
            PreviousTarget = Rewrite(original.Request.PreviousTarget), CustomInstructions = Rewrite(original.Request.CustomInstructions),
            DraftAbove = Rewrite(original.Request.DraftAbove) }, combined);
    }
    /// <summary>
    /// The request with its tokens rewritten, plus the map that restores every token it uses.
    /// </summary>
    internal sealed record Prepared(SuggestionRequest Request, IReadOnlyDictionary<string, string> Restore);
    private sealed record Entry(string[] Turns, IReadOnlyDictionary<string, string> Restore, long Sequence, DateTimeOffset Seen);
}
