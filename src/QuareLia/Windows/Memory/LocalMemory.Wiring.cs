using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Memory;

internal sealed partial class LocalMemory
{
    private LlamaEmbeddingEngine? embeddings;
    private LlamaJudgeEngine? judge;
    private CancellationTokenSource? background;
    private long? bankDue;

    /// <summary>Feeds the detector's reads, drafts and page memory to the store.</summary>
    internal void Attach(ProactiveDetector detector)
    {
        detector.MemoryCapture = Capture;
        detector.MemoryDraft = Draft;
        detector.MemoryGone = (_, surfaceKey, _, _) => Gone(surfaceKey);
        detector.MemoryMailSent = (surfaceKey, draft) =>
        {
            Draft("", surfaceKey, draft);
            Gone(surfaceKey);
        };
        detector.MemoryTakesReads = () => store is not null;
        detector.MemoryWantsRead = () => store is not null;
        detector.MemoryHasPendingSend = HasPendingSend;
        detector.MemoryWantsWindowRead = HasPendingSend;
        detector.MemoryIsQuiet = IsQuiet;
        detector.MemoryKnownLineKeys = surfaceKey => Read(s => s.PageLineKeys(surfaceKey), []);
        detector.MemoryLineKeys = (surfaceKey, lines) => WithStore(s => s.RecordPageLines(surfaceKey, lines, Now()));
        detector.MemoryPageKind = pageKey => OnStore(s => s.PageKind(pageKey) is { } known
            ? new WebsiteSurfaceClassification(known.Kind, (float)known.Confidence)
            : null, null);
        detector.MemorySetPageKind = (pageKey, verdict) =>
            WithStore(s => s.SetPageKind(pageKey, verdict.Kind, verdict.Confidence, Now()));
    }

    /// <summary>Gives the engine what memory holds for a request: the payload, the card's diacritics, contacts, own texts.</summary>
    internal void Attach(SuggestionEngine engine)
    {
        engine.MemorySource = PayloadFor;
        engine.DiacriticsSource = DiacriticsFor;
        engine.ContactSource = () => OnStore(s => s.ContactIdentifiers(), []);
        engine.OwnTextSource = draft => OnStore(s => MemoryText.OwnTextCompletion(draft, s.OwnTextCandidates(Current())), null);
    }

    /// <summary>
    /// The judge the tagger and the phrase banks ask, and the embedding engine the indexer runs; their passes
    /// run while a store is open.
    /// </summary>
    internal void UseEngines(LlamaJudgeEngine engine, LlamaEmbeddingEngine embedder)
    {
        lock (sync)
        {
            judge = engine;
            embeddings = embedder;
            if (store is null)
                return;
            StoppedLocked();
            StartedLocked();
        }
    }

    private long? Current()
    {
        lock (sync)
            return current;
    }

    // -- Captures ---------------------------------------------------------------------

    /// <summary>
    /// Files one capture under the conversation its place and chat name: the turns the store lacks join it.
    /// A send waiting on the surface is settled by the user's own turn the capture brought, against the
    /// suggestion accepted there.
    /// </summary>
    internal void Capture(MemoryCapture capture)
    {
        if (MemoryIdentity.Place(capture.AppId, capture.AppName, capture.Host, capture.IsBrowser) is not var (placeKey, pretty))
            return;
        var kind = MemoryIdentity.Kind(capture.WebsiteSurface) ?? "chat";
        var turns = MemoryIdentity.WithoutPlaceholders(MemoryIdentity.ChatTurns(capture.Context)
            ?? MemoryIdentity.WebsiteTurns(capture.Context, OwnTextsForHost(capture.Host)));
        var person = MemoryIdentity.Person(capture.ChatPerson);
        var (isGroup, source) = MemoryIdentity.Sign(MemoryText.ChatAddress(capture.ChatAddress!)?.Kind, capture.ChatKind,
            kind, person, capture.ChatName, turns);
        if (MemoryIdentity.ConversationKey(capture.IsBrowser, capture.HasProvider, capture.PageUrl ?? "", capture.ChatName ?? "",
                capture.AppName, turns, isGroup, capture.ChatAddress, capture.PublicComment, kind) is not { } key)
            return;
        WithStore(s =>
        {
            var result = s.Receive(new MemoryRead(placeKey, pretty ?? capture.AppName, "", key,
                MemoryIdentity.ChatName(capture.ChatName, capture.AppName) ?? "", kind, isGroup, turns, capture.LatestVisible,
                Now(), capture.SurfaceKey, pretty is not { Length: > 0 }, person, capture.ChatIsBot, source));
            if (result.StoredNothing)
                return;
            var sent = (result.InsertedTurns ?? []).Where(i => turns[i].FromUser).Select(i => turns[i].Text).LastOrDefault();
            string? suggested = null;
            lock (sync)
            {
                surfaces[capture.SurfaceKey] = result.ConversationId;
                current = result.ConversationId;
                bankDue = result.ConversationId;
                if (sent is not null)
                {
                    sending.Remove(capture.SurfaceKey);
                    accepted.Remove(capture.SurfaceKey, out suggested);
                }
            }
            if (suggested is not null && sent is not null)
                s.RecordSentSuggestion(result.ConversationId, suggested, sent, MemoryText.Edit(suggested, sent));
        });
    }

    /// <summary>The field's draft went: a send is pending on the surface until a capture shows it.</summary>
    private void Gone(string surfaceKey)
    {
        lock (sync)
            if (drafts.Remove(surfaceKey, out var draft) && draft.Length > 0)
                sending.Add(surfaceKey);
    }

    private bool HasPendingSend(string surfaceKey)
    {
        lock (sync)
            return sending.Contains(surfaceKey);
    }

    // -- Requests -----------------------------------------------------------------------

    /// <summary>The query for a request in the latest captured conversation, from the chat the window shows.</summary>
    private MemoryPayloadQuery? QueryFor(string windowContext, bool proactive)
    {
        if (Current() is not { } conversation || MemoryIdentity.ChatTurns(windowContext) is not { Count: > 0 } turns)
            return null;
        var latest = turns.LastOrDefault(t => !t.FromUser) is { Text: { } text } ? text : "";
        return new MemoryPayloadQuery(conversation, latest,
            turns.Select(t => MemoryText.Key(t.Text)).ToHashSet(StringComparer.Ordinal), proactive, Now(), turns);
    }

    /// <summary>The memory payload for a request (the engine's MemorySource); null when nothing applies.</summary>
    internal Task<MemoryPayload?> PayloadFor(string context, string windowContext, bool proactive, Func<string, string>? detectLanguage) =>
        OnStore(s =>
        {
            if (QueryFor(windowContext, proactive) is not { } query)
                return null;
            var source = s.PayloadSource(query);
            var language = detectLanguage?.Invoke(string.Join("\n", source.OwnTexts)) ?? "";
            if (MemoryPayloadBuilder.Build(source, language) is not var (payload, used))
                return null;
            lock (sync)
                lastUsed = used;
            return payload;
        }, null);

    /// <summary>The card's language and diacritics for a request (the engine's DiacriticsSource); null when none is set.</summary>
    internal Task<MemoryPayload?> DiacriticsFor(string windowContext, Func<string, string> detectLanguage) =>
        OnStore(s =>
        {
            if (QueryFor(windowContext, false) is not { } query || s.RequestCard(query) is not var (card, shape))
                return null;
            var learned = new Dictionary<string, string>(StringComparer.Ordinal);
            if (shape.Count > 0 && detectLanguage(string.Join("\n", shape)) is { } language)
                learned["language"] = language;
            var merged = MemoryText.PersonCard(learned, card);
            var relationship = new MemoryPayload.Card(merged.GetValueOrDefault("language"), null, null,
                merged.GetValueOrDefault("diacritics"));
            return relationship.IsEmpty ? null : new MemoryPayload(Relationship: relationship);
        }, null);

    // -- Background -----------------------------------------------------------------------

    partial void StartedLocked()
    {
        if (embeddings is null)
            return;
        var open = store!;
        var stop = new CancellationTokenSource();
        background = stop;
        var tagger = judge is null ? null : new MemoryTagger(new JudgeTagScoring(judge));
        _ = Task.Run(() => RunBackgroundAsync(open, new MemoryIndexer(embeddings), tagger, stop.Token));
    }

    partial void StoppedLocked()
    {
        background?.Cancel();
        background = null;
    }

    /// <summary>
    /// While the store is open: embeds and tags what is new, in batches, and rebuilds the phrase bank of the
    /// person last read; after a pass that found little, it waits a while.
    /// </summary>
    private async Task RunBackgroundAsync(MemoryStore open, MemoryIndexer indexer, MemoryTagger? tagger, CancellationToken token)
    {
        _ = EmbeddingModelStore.DownloadIfMissingAsync(token);
        while (!token.IsCancellationRequested)
        {
            try
            {
                var more = await indexer.RunAsync(open, token).ConfigureAwait(false);
                if (tagger is not null)
                {
                    more |= await tagger.RunAsync(open, token).ConfigureAwait(false);
                    long? due;
                    lock (sync)
                        (due, bankDue) = (bankDue, null);
                    if (due is { } conversation && open.OtherPerson(conversation) is { } person)
                        await tagger.BuildBankAsync(open, person, conversation, Now(), token).ConfigureAwait(false);
                }
                if (!more)
                    await Task.Delay(TimeSpan.FromSeconds(30), token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // The store closed under the pass, or its file failed: the next open store starts again.
                DevelopmentDiagnostics.Error("memory", "background_failed", "error=" + error.GetType().Name);
                return;
            }
        }
    }
}
