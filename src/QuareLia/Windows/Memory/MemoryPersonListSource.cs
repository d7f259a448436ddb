using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuareLia.Windows.Memory;

/// <summary>One person's message list, with the facts known about that person.</summary>
/// <param name="PersonId">The person behind the list.</param>
/// <param name="Name">The person's display name.</param>
/// <param name="PrivateConversations">How many person-to-person conversations the person appears in.</param>
/// <param name="User">The person's known fields.</param>
/// <param name="OwnTexts">What the person has said.</param>
internal sealed record MemoryPersonListSource(
    long PersonId,
    string Name,
    int PrivateConversations,
    IReadOnlyDictionary<string, string> User,
    IReadOnlyList<string> OwnTexts);

/// <summary>One remembered message.</summary>
/// <param name="Id">The message row id.</param>
/// <param name="Sender">Who wrote it.</param>
/// <param name="Text">What it said.</param>
/// <param name="FromUser">The user wrote it.</param>
/// <param name="PlaceName">The place where it was said.</param>
/// <param name="Title">The conversation's or channel's title.</param>
/// <param name="FirstSeen">When it was first seen.</param>
internal sealed record MemoryMessageSummary(
    long Id,
    string Sender,
    string Text,
    bool FromUser,
    string PlaceName,
    string Title,
    double FirstSeen);

/// <summary>Scores a fixed list of tag labels for one prompt, with the numbers the judge computed.</summary>
internal interface IMemoryTagScoring
{
    /// <summary>The judge's probability for each of <paramref name="labels"/>, or null when it could not answer.</summary>
    /// <param name="promptId">Names the prompt for the judge's own log.</param>
    /// <param name="prefix">The fixed text before the inserted value.</param>
    /// <param name="suffix">The fixed text after the inserted value, including the context.</param>
    /// <param name="labels">The tag labels.</param>
    /// <param name="token">Cancels the scoring.</param>
    Task<float[]?> ScoresAsync(string promptId, string prefix, string suffix, string[] labels, CancellationToken token);

    /// <summary>Whether the judge has a model: false means nothing can be judged, so nothing is asked per message.</summary>
    Task<bool> HasModelAsync() => Task.FromResult(true);
}

/// <summary>The real judge: scores through the engine in the background.</summary>
internal sealed class JudgeTagScoring(Controller.LlamaJudgeEngine engine) : IMemoryTagScoring
{
    /// <summary>The engine's own scoring call.</summary>
    public Task<float[]?> ScoresAsync(string promptId, string prefix, string suffix, string[] labels, CancellationToken token)
        => engine.BackgroundScoresAsync(promptId, prefix, suffix, labels, token);

    /// <summary>The engine's own model check.</summary>
    public Task<bool> HasModelAsync() => Task.FromResult(engine.HasModel);
}

/// <summary>Judges the messages that have no reading of their own yet.</summary>
internal sealed class MemoryTagger(IMemoryTagScoring judge)
{
    private readonly IMemoryTagScoring judge = judge;

    /// <summary>How many messages are read in one pass.</summary>
    internal const int Batch = 16;

    /// <summary>
    ///     Reads up to <see cref="Batch"/> messages and writes their tags in one pass. A message with no text key is
    ///     tagged as judged only, which also keeps it from coming back.
    /// </summary>
    /// <param name="store">The store being judged.</param>
    /// <param name="token">Cancels the pass between messages.</param>
    /// <returns>Whether the pass read a full batch, so the caller asks again before sleeping.</returns>
    internal async Task<bool> RunAsync(MemoryStore store, CancellationToken token)
    {
        List<(long Id, bool FromUser, string Text)> messages = store.Untagged(Batch);
        foreach ((long id, bool fromUser, string text) in messages)
        {
            if (token.IsCancellationRequested)
            {
                // Cancellation reports a full batch: the untouched messages are still untagged, so
                // the caller's next pass picks them up.
                return true;
            }

            // A message whose text key is empty gets only the Judged bit, with no promise.
            // Untagged then stops returning it, so it cannot stall every later batch.
            if (MemoryText.Key(text).Length == 0)
            {
                store.SetTags(id, (long)MemoryTag.Judged, 0L);
                continue;
            }

            float[]? sensitive = await judge.ScoresAsync(
                "memory-sensitive", Controller.JudgePrompts.SensitivePrefix,
                Controller.JudgePrompts.SensitiveSuffix(text),
                Controller.JudgePromptData.SensitiveLabels, token).ConfigureAwait(false);
            // No answer from the judge ends the pass with false, leaving this message and the rest
            // untagged, so they are read again on a later pass and nothing is written half judged.
            if (sensitive == null)
            {
                return false;
            }

            // The loop prompt is asked only after the sensitive one answered, because both score
            // sets are needed before anything is written.
            float[]? loop = await judge.ScoresAsync(
                "memory-loop", Controller.JudgePrompts.LoopPrefix,
                Controller.JudgePrompts.LoopSuffix(text),
                Controller.JudgePromptData.LoopLabels, token).ConfigureAwait(false);
            if (loop == null)
            {
                return false;
            }

            (long tags, long promise) = Tags(sensitive, loop, fromUser);
            // Tags are written per message rather than once per batch, so a pass that stops early
            // keeps the messages already judged.
            store.SetTags(id, tags, promise);
        }

        // A short batch means the untagged backlog is empty, so the caller can sleep. For example,
        // 16 read returns true and 9 read returns false.
        return messages.Count == Batch;
    }

    /// <summary>
    ///     Builds the person's expression bank: each candidate phrase of the conversation is judged, and the kept
    ///     ones are saved under the person.
    /// </summary>
    /// <param name="store">The store being judged.</param>
    /// <param name="personId">The conversation's one person.</param>
    /// <param name="conversationId">The conversation being judged.</param>
    /// <param name="now">The memory clock's time now.</param>
    /// <param name="token">Cancels the judging between candidates.</param>
    /// <param name="waitWhileTyping">Waits out typing between candidates and again before the results are written.</param>
    internal async Task BuildBankAsync(
        MemoryStore store, long personId, long conversationId, double now, CancellationToken token,
        Func<CancellationToken, Task<bool>>? waitWhileTyping = null)
    {
        // Without a model every candidate would go unanswered, so the bank is skipped before the
        // store is even read.
        if (!await judge.HasModelAsync().ConfigureAwait(false))
        {
            DevelopmentDiagnostics.DebugLineFor("memory", "memory: phrase bank not built: no judge model");
            return;
        }

        (List<MemoryText.Expression> items, int expressionsEvaluated, long scanned)? found;
        try
        {
            // A null result means there is nothing to judge for this person and conversation, and
            // nothing is saved.
            found = store.ExpressionCandidates(personId, conversationId, now);
            if (!found.HasValue)
            {
                return;
            }
        }
        catch (Exception error) when (LocalMemory.IsStoreError(error))
        {
            return;
        }
        var kept = new List<MemoryText.Expression>();
        var checkedCandidates = 0;
        foreach (MemoryText.Expression candidate in found.Value.items)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }
            // An all-emoji phrase is skipped without being asked.
            if (MemoryText.EmojiOnly(candidate.Phrase))
            {
                continue;
            }

            // Typing is waited out before each judge call so the judging never competes with the
            // user. A false result, or cancellation during the wait, abandons the bank without
            // writing.
            if (waitWhileTyping != null && !await WaitIdle())
            {
                return;
            }
            float[]? scores = await judge.ScoresAsync(
                "memory-phrase", Controller.JudgePrompts.PhrasePrefix,
                Controller.JudgePrompts.PhraseSuffix(candidate.Phrase),
                Controller.JudgePromptData.PhraseLabels, token).ConfigureAwait(false);
            // One missing answer abandons the whole bank rather than saving a partial one. The
            // notice is kept back when cancellation caused it.
            if (scores == null)
            {
                if (!token.IsCancellationRequested)
                {
                    DevelopmentDiagnostics.NoticeLineFor("memory",
                        "memory: phrase bank not built: the judge gave no answer " +
                        $"({checkedCandidates} of {found.Value.items.Count} candidates checked)");
                }
                return;
            }

            // Only candidates the judge answered are counted; skipped all-emoji phrases are not,
            // so the logged ratio reflects real judgments.
            checkedCandidates++;
            if (Controller.JudgePrompts.DecidePhrase(scores))
            {
                kept.Add(candidate);
                // The bank holds at most 12 kept phrases, and once it is full the remaining
                // candidates are never sent to the judge.
                if (kept.Count == 12)
                {
                    break;
                }
            }
        }

        // The write waits out typing too: the judging can have been long.
        if (token.IsCancellationRequested || waitWhileTyping != null && !await WaitIdle())
        {
            return;
        }
        try
        {
            // The evaluated count and scan count from the same candidate read are saved with the
            // kept phrases. A false result means the store declined the save, and the success
            // notice is skipped.
            if (!store.SaveExpressions(personId, kept, found.Value.expressionsEvaluated, now,
                    found.Value.scanned))
            {
                return;
            }
        }
        catch (Exception error) when (LocalMemory.IsStoreError(error))
        {
            return;
        }

        DevelopmentDiagnostics.NoticeLineFor("memory",
            $"memory: phrase bank built: {kept.Count} of {checkedCandidates} checked candidates kept " +
            $"({found.Value.items.Count} candidates)");

        async Task<bool> WaitIdle()
        {
            try
            {
                // Idle means the wait both reported true and the token was not cancelled
                // meanwhile. A cancelled wait throws, and that is turned into false so the caller
                // simply stops.
                return await waitWhileTyping!(token).ConfigureAwait(false) && !token.IsCancellationRequested;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }
    }

    /// <summary>
    ///     Turns the sensitive and loop scores into tag bits and a promise count: a message holds at most one
    ///     promise or question.
    /// </summary>
    /// <param name="sensitive">The sensitive prompt's scores.</param>
    /// <param name="loop">The loop prompt's scores.</param>
    /// <param name="fromUser">The message was written by the user.</param>
    internal static (long Tags, long Promise) Tags(float[] sensitive, float[] loop, bool fromUser)
    {
        // Judged is always set, so every message that reaches here leaves the untagged set
        // whatever the scores say.
        long tags = (long)MemoryTag.Judged;
        if (Controller.JudgePrompts.DecideSensitive(sensitive))
        {
            tags |= (long)MemoryTag.SensitiveFace;
        }

        // Promise and question exclude each other, so the promise count is only 0 or 1. Any other
        // decision adds no flag.
        var (flag, promise) = Controller.JudgePrompts.DecideLoop(loop, fromUser) switch
        {
            "promise" => ((long)MemoryTag.Promise, 1),
            "question" => ((long)MemoryTag.Question, 1),
            _ => (0L, 0),
        };
        return (tags | flag, promise);
    }
}
