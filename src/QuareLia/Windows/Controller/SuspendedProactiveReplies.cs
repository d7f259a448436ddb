using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Controller;

/// <summary>The outcome of taking a suspended reply, with the reply when one was handed back.</summary>
internal readonly record struct SavedReplyTake<
    // Reference type: a null `Reply` always means "nothing of this kind here".
    T>(SavedReplyOutcome Outcome, T? Reply = null) where T : class;

/// <summary>
/// Suspended proactive replies and the rule for handling them again, bounded by the handled
/// lifetime and a 40-entry cap. Kept in memory only.
/// </summary>
internal sealed class SuspendedProactiveReplies<T> where T : class
{
    /// <remarks>
    /// One slot per thread: a reply arriving saves over that thread's most recent one instead
    /// of adding a second, so the cap does not drop another thread's standing answer.
    /// </remarks>
    internal void Save(string surfaceKey, string context, T? reply, TimeSpan now, string userId)
    {
        // A context without a comment marker is stored under the bare surface key, so a second
        // such save on that surface replaces the first.
        saved[CommentKey(surfaceKey, context) ?? surfaceKey] = new(now, userId, context, reply);
        // Expired entries are swept on every save, so the dictionary holds only entries saved
        // within the handled lifetime, apart from the entry just written.
        foreach (var key in saved
            .Where(p => now - p.Value.At > ProactiveDetector.HandledLifetime)
            .Select(p => p.Key)
            .ToArray())
            saved.Remove(key);
        // The cap is checked after the sweep; exceeding it drops the single oldest entry, which
        // may be the one just saved if its time is older.
        if (saved.Count > 40)
            saved.Remove(saved.MinBy(p => p.Value.At).Key);
    }

    internal void Remove(string surfaceKey) => saved.Remove(surfaceKey);

    /// <summary>
    /// Forget this thread's standing answers because the writer asked for one: the entry under
    /// its comment key, then every entry with the same context in the same scope.
    /// </summary>
    internal void RemoveAsked(string surfaceKey, string context)
    {
        // The same key rule as Save, so the entry written for this thread is the one removed.
        saved.Remove(CommentKey(surfaceKey, context) ?? surfaceKey);
        var scope = Scope(surfaceKey);
        foreach (var key in saved
            .Where(p => p.Value.Context == context && Scope(p.Key) == scope)
            .Select(p => p.Key)
            .ToArray())
            saved.Remove(key);
    }

    /// <summary>
    /// Take the reply saved for this surface when it is fresh and still answers the live
    /// context. Otherwise, unless the live context is a website observation, take the newest
    /// fresh reply with the same context in the same scope that the caller does not own. When
    /// an exact entry was removed without being handed back, the caller is told to close it.
    /// </summary>
    internal SavedReplyTake<T> TakeForReturn(
        string surfaceKey,
        string live,
        TimeSpan now,
        string userId,
        bool serverSaysSameMessage = false,
        Func<string, bool>? ownsItsReply = null)
    {
        // Removed before it is checked, so a stale or mismatched exact entry is never offered
        // twice.
        var exactKey = CommentKey(surfaceKey, live) ?? surfaceKey;
        var exact = saved.Remove(exactKey, out var exactSaved);
        // A missing entry, another user's entry, an expired entry and a changed context all fall
        // through to the fallback search.
        if (exactSaved is not null &&
            Fresh(exactSaved, now, userId) &&
            StillAnswers(exactSaved.Context, live, serverSaysSameMessage))
            return new(SavedReplyOutcome.Reply, exactSaved.Reply);

        // Scope keeps the fallback inside the same surface, e.g. "a|b|c" and "a|b|d" share scope
        // "a|b".
        var scope = Scope(surfaceKey);

        // `ownsItsReply` marks the caller's own standing entry, which must not be handed back
        // as the answer to the question just asked.
        //
        // Website observations are only handed back through the exact entry above, after
        // `StillAnswers` has checked them.
        if (!live.StartsWith("WEBSITE_OBSERVATION\n", StringComparison.Ordinal))
        {
            // Newest first; only exact context equality qualifies here, unlike StillAnswers for
            // observations.
            var fallbackKey = saved.Where(p => p.Value.Context == live &&
                Fresh(p.Value, now, userId) &&
                Scope(p.Key) == scope &&
                ownsItsReply?.Invoke(p.Key) != true)
                .OrderByDescending(p => p.Value.At).Select(p => p.Key).FirstOrDefault();
            if (fallbackKey is not null && saved.Remove(fallbackKey, out var fallback))
                return new(SavedReplyOutcome.Reply, fallback.Reply);
        }
        // CloseStale only when an exact entry existed and was dropped, so the caller can close
        // what it had shown.
        return new(exact ? SavedReplyOutcome.CloseStale : SavedReplyOutcome.None);
    }

    /// <summary>
    /// One standing slot per conversation: the surface's scope plus the reply target, so a
    /// fresh answer about the same thread replaces a stale one. Contexts without a public
    /// comment marker have no comment key.
    /// </summary>
    internal static string? CommentKey(string surface, string context)
    {
        var (comment, marked) = SuggestionEngine.SplitPublicCommentMarker(context);
        // Unmarked contexts get no comment key, and callers fall back to the surface key.
        if (marked == null)
            return null;
        var (group, _) = SuggestionEngine.SplitGroupMarker(comment);
        var (target, rest) = SuggestionEngine.SplitReplyTarget(group);
        return Scope(surface) + "|\u0002" +
            SwiftText.TrimmingWhitespacesAndNewlines(target) +
            "\u0002" +
            rest;
    }

    /// <summary>
    /// The surface key up to its second `|`, so a reply is only ever handed back into the
    /// surface it was written for.
    /// </summary>
    internal static string Scope(string surfaceKey)
    {
        // With fewer than two '|' the whole key is the scope, e.g. "a|b" stays "a|b".
        var first = surfaceKey.IndexOf('|');
        var second = first < 0 ? -1 : surfaceKey.IndexOf('|', first + 1);
        return second >= 0 ? surfaceKey[..second] : surfaceKey;
    }

    private readonly Dictionary<string, Saved> saved = new(StringComparer.Ordinal);

    private static bool Fresh(Saved reply, TimeSpan now, string userId) =>
        now - reply.At <= ProactiveDetector.HandledLifetime && reply.UserId == userId;

    /// <summary>
    /// Take the reply saved under exactly this key when it is fresh, belongs to this user and
    /// still answers the live context. The entry is removed either way.
    /// </summary>
    internal T? Take(
        string surfaceKey, string live, TimeSpan now, string userId, bool serverSaysSameMessage = false)
    {
        // Removed regardless of outcome, so a stale entry is consumed by the first look.
        if (!saved.Remove(surfaceKey, out var reply))
            return default;
        return now - reply.At <= ProactiveDetector.HandledLifetime && reply.UserId == userId &&
            StillAnswers(reply.Context, live, serverSaysSameMessage)
            ? reply.Reply : default;
    }

    /// <remarks>
    /// A website observation still answers when its focus line is unchanged and the live page
    /// adds no content, or when the server says it is the same message. Any other context must
    /// be equal.
    /// </remarks>
    internal static bool StillAnswers(string saved, string live, bool serverSaysSameMessage = false)
    {
        if (!saved.StartsWith("WEBSITE_OBSERVATION\n", StringComparison.Ordinal))
            return saved == live;

        // A different focus line means a different question even if the page content matches.
        if (GenericWebsiteObservation.FocusLine(saved) != GenericWebsiteObservation.FocusLine(live))
            return false;

        // Arguments are live then saved: a saved observation stays valid unless the live page adds
        // content it lacked.
        return serverSaysSameMessage ||
            !GenericWebsiteObservation.AddsContent(
                GenericWebsiteObservation.Fingerprint(live),
                GenericWebsiteObservation.Fingerprint(saved));
    }

    private sealed record Saved(TimeSpan At, string UserId, string Context, T? Reply);
}
