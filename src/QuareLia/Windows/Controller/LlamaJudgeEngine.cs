using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Controller;

/// <summary>
/// The contextual-correction judge on llama.cpp. A prompt prefix is decoded once and its sequence state
/// saved; each check restores that state, decodes the suffix and reads the logits of the label tokens.
/// </summary>
internal sealed class LlamaJudgeEngine : IDisposable
{
    // llama.cpp reports through a plain C callback installed once, process-wide.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void LogCallback(int level, nint text, nint userData);

    /// <summary>
    /// Kept in a static field so the delegate handed to native code is never collected while
    /// llama.cpp can still call it.
    /// </summary>
    private static readonly LogCallback LogSink = OnLog;
    private readonly Func<string> modelPath;
    private readonly LocalInferenceRuntime.Preference preference;
    private readonly TimeSpan idleTimeout;
    private readonly int contextTokens;
    private readonly uint batchTokens;
    private readonly uint microBatchTokens;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly Dictionary<string, SavedState> states = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int[]> labelIds = new(StringComparer.Ordinal);

    private nint model;
    private nint context;
    private nint vocab;
    private CancellationTokenSource? idleRelease;
    private bool disposed;

    // Checks waiting for the gate. While any waits, the background thread runs at normal priority,
    // so a check does not wait behind a tune running at the lowest priority.
    private int requestsWaiting;
    private Thread? backgroundThread;

    // The request profile restored after a tune; the tune itself runs one thread.
    private int requestThreads;
    private int requestThreadsBatch;

    private static volatile bool backendReady;
    private static readonly object BackendGate = new();

    // The backend prewarm starts once per launch and is looked for at most every ten seconds.
    private static int prewarmStarted;
    private static long nextPrewarmLook;

    private DateTimeOffset retryAfter = DateTimeOffset.MinValue;

    internal int GpuLayers { get; private set; }
    internal string? GpuDevice { get; private set; }
    internal bool IsLoaded => context != IntPtr.Zero;
    internal bool HasModel => LlamaCpu.UnsupportedReason is null && modelPath() is { Length: > 0 } p && File.Exists(p);

    internal LlamaJudgeEngine(
        Func<string> modelPath,
        LocalInferenceRuntime.Preference preference = LocalInferenceRuntime.Preference.Automatic,
        TimeSpan? idleTimeout = null,
        int contextTokens = 2_048,
        uint batchTokens = 512,
        uint microBatchTokens = 256)
    {
        this.modelPath = modelPath;
        this.preference = preference;
        this.idleTimeout = idleTimeout ?? TimeSpan.FromSeconds(60);
        this.contextTokens = contextTokens;
        this.batchTokens = batchTokens;
        this.microBatchTokens = microBatchTokens;
    }

    /// <returns>Per-label logits, or <c>null</c> if cancelled, not loadable, or too long.</returns>
    internal async Task<float[]?> ScoresAsync(
        string promptId,
        string prefix,
        string suffix,
        string[] labels,
        CancellationToken token)
    {
        if (token.IsCancellationRequested) return null;
        // Counted before waiting on the gate, so a low-priority background thread holding it is
        // raised while this check waits.
        RequestArrives();
        try { await gate.WaitAsync(token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return null; }
        finally { RequestLeft(); }

        var ran = false;
        try
        {
            if (disposed || token.IsCancellationRequested) return null;
            idleRelease?.Cancel();
            return await Task.Run(
                () =>
                {
                    // Set only once the work begins, so no idle release is scheduled when Task.Run
                    // is cancelled before starting.
                    ran = true;
                    return Score(promptId, prefix, suffix, labels, token, background: false);
                },
                token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            DevelopmentDiagnostics.Error("judge", "inference_failed", $"error={ex.GetType().Name}");
            FreeAll();
            retryAfter = DateTimeOffset.UtcNow.AddSeconds(30);
            return null;
        }
        finally
        {
            // The idle timer restarts after every call that held a loaded context.
            if (ran && context != IntPtr.Zero && !disposed) ScheduleRelease();
            gate.Release();
        }
    }

    /// <summary>
    /// Scoring for work away from what is on screen — a tune, or a check the user has moved on from.
    /// </summary>
    /// <remarks>
    /// Under this, an ordinary check takes whatever CPU it needs and the machine stays responsive, which is
    /// what a foreground check must have.
    /// </remarks>
    internal async Task<float[]?> BackgroundScoresAsync(
        string promptId,
        string prefix,
        string suffix,
        string[] labels,
        CancellationToken token)
    {
        // Label tokens are checked under a separate gate hold, so a waiting foreground check can
        // get in between the steps.
        if (!await InBackgroundAsync(() => LoadIfNeeded() && LabelTokenIds(labels) is not null, token)
            .ConfigureAwait(false))
        {
            return null;
        }

        if (!await InBackgroundAsync(
                () =>
                {
                    if (!LoadIfNeeded()) return false;
                    UseThreads(background: true);
                    return PreparedState(promptId, prefix) is not null;
                },
                token).ConfigureAwait(false))
        {
            return null;
        }

        // Each of the three steps takes the gate on its own, so a foreground check waits behind at
        // most one step.
        return await InBackgroundAsync(() => Score(promptId, prefix, suffix, labels, token, background: true),
            token).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs work below the foreground check queue and returns the default value on cancellation or failure.
    /// </summary>
    /// <typeparam name="T">The work result type.</typeparam>
    /// <param name="work">The synchronous work to run on a low-priority background thread.</param>
    /// <param name="token">The cancellation token.</param>
    /// <returns>The work result, or the default value when unavailable.</returns>
    internal async Task<T?> InBackgroundAsync<T>(Func<T> work, CancellationToken token)
    {
        if (token.IsCancellationRequested) return default;
        try { await gate.WaitAsync(token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return default; }

        var ran = false;
        try
        {
            if (disposed || token.IsCancellationRequested) return default;
            idleRelease?.Cancel();
            ran = true;
            return await OnBackgroundThread(work).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            DevelopmentDiagnostics.Error("judge", "inference_failed", $"error={ex.GetType().Name}");
            FreeAll();
            retryAfter = DateTimeOffset.UtcNow.AddSeconds(30);
            return default;
        }
        finally
        {
            if (ran && context != IntPtr.Zero && !disposed) ScheduleRelease();
            gate.Release();
        }
    }

    /// <remarks>
    /// A dedicated thread rather than a pool worker, so its priority can be lowered and raised.
    /// </remarks>
    private Task<T> OnBackgroundThread<T>(Func<T> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { done.TrySetResult(work()); }
            catch (Exception ex) { done.TrySetException(ex); }
            finally
            {
                lock (priorityLock)
                {
                    // Cleared only if it is still this thread, so a newer background thread
                    // recorded in the meantime is kept.
                    if (ReferenceEquals(backgroundThread, Thread.CurrentThread)) backgroundThread = null;
                }
            }
        }) { IsBackground = true, Name = "QuareLia judge background" };

        // The queue is read under the lock that also publishes the thread: reading it outside
        // means a check arriving in between could be left waiting behind a tune at the lowest priority.
        lock (priorityLock)
        {
            thread.Priority = requestsWaiting > 0 ? ThreadPriority.Normal : ThreadPriority.Lowest;
            backgroundThread = thread;
        }

        thread.Start();
        return done.Task;
    }

    private readonly object priorityLock = new();

    private void RequestArrives()
    {
        lock (priorityLock)
        {
            requestsWaiting++;
            var thread = backgroundThread;
            if (thread is null) return;

            // The thread may already have finished.
            try { thread.Priority = ThreadPriority.Normal; }
            catch (ThreadStateException) { }
        }
    }

    private void RequestLeft()
    {
        lock (priorityLock) requestsWaiting--;
    }

    private void UseThreads(bool background)
    {
        if (context == IntPtr.Zero) return;
        if (background)
        {
            LlamaNative.llama_set_n_threads(context, 1, 1);
            return;
        }

        // Without this the next foreground check would run single-threaded after a tune.
        LlamaNative.llama_set_n_threads(context, requestThreads, requestThreadsBatch);
    }

    /// <summary>
    /// Loads the judge on a background thread ahead of the first check, so a check finds a warm context.
    /// </summary>
    /// <returns>Task that completes when warm-up finishes.</returns>
    internal Task WarmUpAsync() => Task.Run(async () =>
    {
        // Warm-up never waits for the gate; if anything holds it, warm-up is skipped.
        if (disposed || !gate.Wait(0)) return;
        var ran = false;
        try
        {
            if (disposed) return;
            if (context == IntPtr.Zero)
            {
                var path = modelPath();
                if (path is not { Length: > 0 } || !File.Exists(path)) return;
            }

            idleRelease?.Cancel();
            ran = true;
            await OnBackgroundThread(LoadIfNeeded).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            DevelopmentDiagnostics.Error("judge", "warm_up_failed", $"error={ex.GetType().Name}");
            FreeAll();
            retryAfter = DateTimeOffset.UtcNow.AddSeconds(30);
        }
        finally
        {
            if (ran && context != IntPtr.Zero && !disposed) ScheduleRelease();
            gate.Release();
        }
    });

    private unsafe float[]? Score(
        string promptId,
        string prefix,
        string suffix,
        string[] labels,
        CancellationToken token,
        bool background)
    {
        var total = Stopwatch.GetTimestamp();
        if (!LoadIfNeeded()) return null;
        UseThreads(background);

        var ids = LabelTokenIds(labels);
        if (ids is null) return null;

        var state = PreparedState(promptId, prefix);
        if (state is null) return null;

        if (token.IsCancellationRequested) return null;
        var suffixTokens = Tokenize(suffix, addSpecial: false);
        // Keeps an eight-token margin below the context size; with a 1000-token prefix and 2048
        // context, the suffix must stay under 1040 tokens.
        if (suffixTokens is null || suffixTokens.Length <= 0 || state.TokenCount + suffixTokens.Length >= contextTokens - 8)
        {
            return null;
        }

        var decode = Stopwatch.GetTimestamp();
        if (!Restore(state) || !Decode(suffixTokens)) return null;
        // Index -1 reads the logits of the last token decoded, which is the final suffix token,
        // where the answer label would come next.
        var logits = LlamaNative.llama_get_logits_ith(context, -1);
        if (logits == null) return null;
        var scores = new float[ids.Length];
        for (var i = 0; i < ids.Length; i++) scores[i] = logits[ids[i]];

        DebugLog.Benchmark(() =>
            $"phase=judge_score prompt={promptId} total_ms={DebugLog.Milliseconds(total)} " +
            $"decode_ms={DebugLog.Milliseconds(decode)} prefix_tokens={state.TokenCount} new_tokens={suffixTokens.Length}");
        return scores;
    }

    private static void OnLog(int level, IntPtr text, IntPtr userData)
    {
        // Errors and warnings earn the log. Info and debug are the model load talking.
        if (level is < 3 or > 4 || text == IntPtr.Zero) return;
        DevelopmentDiagnostics.NoticeLineFor(
            "judge",
            "llama: " + (Marshal.PtrToStringUTF8(text) ?? string.Empty).Trim());
    }

    /// <summary>
    /// Loads the llama.cpp backends and initializes the runtime, once per process.
    /// </summary>
    internal static void EnsureBackend()
    {
        lock (BackendGate)
        {
            if (backendReady) return;
            LlamaNative.llama_log_set(Marshal.GetFunctionPointerForDelegate(LogSink), IntPtr.Zero);

            var backendTotal = Stopwatch.GetTimestamp();

            unsafe
            {
                var directory = Encoding.UTF8.GetBytes(AppContext.BaseDirectory + "\0");
                fixed (byte* d = directory) LlamaNative.ggml_backend_load_all_from_path(d);
            }

            LlamaNative.llama_backend_init();

            // The result is discarded; the call is made only for its side effect once the backends
            // are loaded.
            LlamaNative.ggml_backend_dev_count();
            backendReady = true;
            DevelopmentDiagnostics.NoticeLineFor("judge", $"judge backend ready in {Stopwatch.GetElapsedTime(backendTotal).TotalMilliseconds:F0} ms");
        }
    }

    /// <summary>
    /// Loads the backend ahead of time at launch, off the startup path, so the first check does not pay it.
    /// </summary>
    internal static void PrewarmBackend()
    {
        // Cheap checks come first, so most calls return without touching the model store.
        if (backendReady || Volatile.Read(ref prewarmStarted) != 0) return;
        var now = Environment.TickCount64;
        if (now < Volatile.Read(ref nextPrewarmLook)) return;

        // While the model is not installed, look again at most every ten seconds.
        Volatile.Write(ref nextPrewarmLook, now + 10_000);
        if (LlamaCpu.UnsupportedReason is not null || JudgeModelStore.ModelPath() is null) return;
        // Only the first caller to get past the checks starts the prewarm.
        if (Interlocked.Exchange(ref prewarmStarted, 1) != 0) return;

        Task.Run(() =>
        {
            try { EnsureBackend(); }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                DevelopmentDiagnostics.Error("judge", "prewarm_failed", $"error={ex.GetType().Name}");
            }
        });
    }

    private bool LoadIfNeeded()
    {
        if (context != IntPtr.Zero) return true;
        if (DateTimeOffset.UtcNow < retryAfter) return false;

        // A failed load must not be retried on every key. The retry backoff is armed before the
        // fallible work, so every failure path keeps it (the success path resets it).
        retryAfter = DateTimeOffset.UtcNow.AddSeconds(30);

        var path = modelPath();
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            DevelopmentDiagnostics.NoticeLineFor("judge", "judge model is not installed yet");
            return false;
        }

        if (LlamaCpu.UnsupportedReason is { } why)
        {
            DevelopmentDiagnostics.Error("judge", "cpu_unsupported", why);
            // A CPU without support will not gain it while the app runs, so it waits six hours
            // before trying again.
            retryAfter = DateTimeOffset.UtcNow.AddHours(6);
            return false;
        }

        var waitStarted = Stopwatch.GetTimestamp();
        EnsureBackend();
        var backendLoadMs = Stopwatch.GetElapsedTime(waitStarted).TotalMilliseconds;

        var loadStarted = Stopwatch.GetTimestamp();
        var parameters = LlamaNative.llama_model_default_params();
        var contextParams = LlamaNative.llama_context_default_params();
        // The struct layouts must match the native library, or every field set below would land in
        // the wrong place.
        if (!LlamaNative.LayoutMatches(parameters, contextParams))
        {
            DevelopmentDiagnostics.Error("judge", "runtime_mismatch", "the llama library is not the pinned release");
            retryAfter = DateTimeOffset.UtcNow.AddMinutes(10);
            return false;
        }

        // -1 offloads every layer to the GPU; 0 keeps the model entirely on the CPU.
        parameters.NGpuLayers = preference == LocalInferenceRuntime.Preference.Cpu ? 0 : -1;
        parameters.SplitMode = 0; // LLAMA_SPLIT_MODE_NONE
        var pathBytes = Encoding.UTF8.GetBytes(path + "\0");
        var loadedModel = LoadModel(pathBytes, parameters);
        if (loadedModel == IntPtr.Zero && parameters.NGpuLayers != 0)
        {
            // A GPU error at load must not leave machines without a usable judge; CPU is the floor.
            DevelopmentDiagnostics.NoticeLineFor("judge", "judge model failed to load on the GPU; retrying on the CPU");
            parameters.NGpuLayers = 0;
            loadedModel = LoadModel(pathBytes, parameters);
        }

        if (loadedModel == IntPtr.Zero)
        {
            DevelopmentDiagnostics.Error("judge", "model_load_failed");
            return false;
        }

        contextParams.NCtx = (uint)contextTokens;
        contextParams.NBatch = batchTokens;
        contextParams.NUbatch = microBatchTokens;
        contextParams.NSeqMax = 1;
        var loaded = LlamaNative.llama_init_from_model(loadedModel, contextParams);
        if (loaded == IntPtr.Zero)
        {
            DevelopmentDiagnostics.Error("judge", "context_init_failed");
            LlamaNative.llama_model_free(loadedModel);
            return false;
        }

        model = loadedModel;
        this.context = loaded;
        // Saves the default thread counts so a foreground check can restore them after a
        // background run set both to one.
        requestThreads = contextParams.NThreads;
        requestThreadsBatch = contextParams.NThreadsBatch;
        vocab = LlamaNative.llama_model_get_vocab(loadedModel);
        GpuLayers = parameters.NGpuLayers;
        GpuDevice = parameters.NGpuLayers == 0 ? null : FirstGpuName();

        retryAfter = DateTimeOffset.MinValue;
        DevelopmentDiagnostics.NoticeLineFor("judge", $"judge model ready gpu={GpuDevice ?? "none"} waitedForBackend={backendLoadMs:F0}ms load={Stopwatch.GetElapsedTime(loadStarted).TotalMilliseconds:F0}ms");
        return true;
    }

    private static unsafe nint LoadModel(byte[] utf8Path, LlamaNative.ModelParams parameters)
    {
        fixed (byte* p = utf8Path) return LlamaNative.llama_model_load_from_file(p, parameters);
    }

    private static string? FirstGpuName()
    {
        for (long i = (long)LlamaNative.ggml_backend_dev_count(), n = 0; n < i; n++)
        {
            var device = LlamaNative.ggml_backend_dev_get((nuint)n);
            if (device == IntPtr.Zero) continue;
            var kind = LlamaNative.ggml_backend_dev_type(device);
            if (kind is 1 /* GPU */ or 2 /* IGPU */) return Marshal.PtrToStringUTF8(LlamaNative.ggml_backend_dev_name(device));
        }

        return null;
    }

    private void ScheduleRelease()
    {
        // Any pending release is cancelled, so only the last scheduled timer can free the model.
        idleRelease?.Cancel();
        idleRelease?.Dispose();
        var cancellation = new CancellationTokenSource();
        idleRelease = cancellation;
        _ = ReleaseAfterIdleAsync(cancellation.Token);
    }

    private async Task ReleaseAfterIdleAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(idleTimeout, token).ConfigureAwait(false);
            await gate.WaitAsync(token).ConfigureAwait(false);
            // The token is checked again after taking the gate, because a request may have
            // cancelled the release while it waited.
            try { if (!token.IsCancellationRequested) FreeAll(keepPreparedStates: true); }
            finally { gate.Release(); }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Releases the model; the next scoring call loads it again.</summary>
    internal async Task UnloadAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            idleRelease?.Cancel();
            FreeAll();
        }
        finally
        {
            gate.Release();
        }
    }

    /// <remarks>
    /// The idle release keeps the prepared prefixes: each is a copy of the sequence state, restored into
    /// the context of the next load.
    /// </remarks>
    private void FreeAll(bool keepPreparedStates = false)
    {
        if (!keepPreparedStates)
        {
            states.Clear();
            labelIds.Clear();
        }

        if (context != IntPtr.Zero) LlamaNative.llama_free(context);
        if (model != IntPtr.Zero) LlamaNative.llama_model_free(model);
        context = IntPtr.Zero;
        model = IntPtr.Zero;
        vocab = IntPtr.Zero;
        GpuLayers = 0;
        GpuDevice = null;
    }

    public void Dispose()
    {
        // Taking the gate first means no request can tokenize this engine's vocab while it is freed.
        gate.Wait();
        try
        {
            disposed = true;
            idleRelease?.Cancel();
            idleRelease?.Dispose();
            idleRelease = null;
            FreeAll();
        }
        finally
        {
            gate.Release();
        }
    }

    private unsafe int[]? Tokenize(string text, bool addSpecial)
    {
        var utf8 = Encoding.UTF8.GetBytes(text);
        if (utf8.Length == 0) return [];
        fixed (byte* p = utf8)
        {
            // A null buffer with a zero size returns the required count, negated.
            var required = -LlamaNative.llama_tokenize(vocab, p, utf8.Length, null, 0, addSpecial ? (byte)1 : (byte)0, 0);
            // Zero required tokens gives an empty result; a positive value from the sizing call is
            // treated as failure.
            if (required <= 0) return required == 0 ? [] : null;

            var tokens = new int[required];
            fixed (int* d = tokens)
            {
                var written = LlamaNative.llama_tokenize(vocab, p, utf8.Length, d, required, addSpecial ? (byte)1 : (byte)0, 0);
                if (written < 0) return null; // Buffer became too small between the calls.
                // Fewer tokens than counted are trimmed so that callers see only the tokens
                // actually written.
                return written == required ? tokens : tokens[..written];
            }
        }
    }

    private int[]? LabelTokenIds(string[] labels)
    {
        // The unit separator joins labels into one cache key, so "a b" + "c" and "a" + "b c" give
        // different keys.
        var key = string.Join('\u001F', labels);
        if (labelIds.TryGetValue(key, out var existing)) return existing;

        // Each label is tokenized after "Answer: " so its first token is the one the model
        // produces in that position, which can differ from the label tokenized alone.
        var prefix = Tokenize("Answer:", addSpecial: false);
        if (prefix is null) return null;

        var ids = new List<int>(labels.Length);
        foreach (var label in labels)
        {
            var tokens = Tokenize("Answer: " + label, addSpecial: false);
            // The label's tokens must begin with exactly the tokens of "Answer:"; if the tokenizer
            // merges across that boundary, the next token is not the label's own first token and
            // the label set is refused.
            if (tokens is null || tokens.Length <= prefix.Length || !tokens.AsSpan(0, prefix.Length).SequenceEqual(prefix))
            {
                return null;
            }

            ids.Add(tokens[prefix.Length]);
        }

        // Two labels that begin with the same token could not be told apart by a single logit, so
        // the whole set is refused.
        if (ids.Distinct().Count() != ids.Count) return null;
        return labelIds[key] = [.. ids];
    }

    /// <remarks>
    /// The full sequence state, not just the KV cache.
    /// </remarks>
    private sealed record SavedState(string Prefix, int TokenCount, byte[] Bytes);

    private unsafe SavedState? PreparedState(string promptId, string prefix)
    {
        if (states.TryGetValue(promptId, out var existing) && existing.Prefix == prefix) return existing;

        var tokens = Tokenize(prefix, addSpecial: true);
        // A prefix may use under half the context, leaving the rest for suffixes; with 2048 tokens
        // the limit is 1023 prefix tokens.
        if (tokens is null || tokens.Length <= 0 || tokens.Length >= contextTokens / 2) return null;

        var prepare = Stopwatch.GetTimestamp();
        // Clears the cache before decoding a new prefix, so the saved state holds only this prefix
        // and not what an earlier check left behind.
        LlamaNative.llama_memory_clear(LlamaNative.llama_get_memory(context), 1);
        if (!Decode(tokens)) return null;

        var size = (long)LlamaNative.llama_state_seq_get_size(context, 0);
        var bytes = new byte[size];

        nuint copied;
        fixed (byte* p = bytes) copied = LlamaNative.llama_state_seq_get_data(context, p, (nuint)size, 0);
        // A partial copy would restore a broken prefix, so nothing is cached unless every byte was
        // copied.
        if ((long)copied != size) return null;
        DevelopmentDiagnostics.NoticeLineFor("judge", $"judge prompt {promptId} prepared: {tokens.Length} tokens in {Stopwatch.GetElapsedTime(prepare).TotalMilliseconds:F0} ms");

        return states[promptId] = new SavedState(prefix, tokens.Length, bytes);
    }

    private unsafe bool Restore(SavedState state)
    {
        // Clears the cache before restoring, so tokens from the previous check cannot remain
        // beside the restored prefix state.
        LlamaNative.llama_memory_clear(LlamaNative.llama_get_memory(context), 0);
        fixed (byte* p = state.Bytes)
            return LlamaNative.llama_state_seq_set_data(context, p, (nuint)state.Bytes.Length, 0) > 0;
    }

    private unsafe bool Decode(int[] tokens)
    {
        var size = (int)batchTokens;
        for (var offset = 0; offset < tokens.Length;)
        {
            var count = Math.Min(size, tokens.Length - offset);
            fixed (int* p = &tokens[offset])
            {
                var batch = LlamaNative.llama_batch_get_one(p, count);
                var status = LlamaNative.llama_decode(context, batch);
                if (status != 0) { DevelopmentDiagnostics.Error("judge", "decode_failed", $"status={status}"); return false; }
            }

            // Moves on by a full batch even when the last step was shorter; the loop ends because
            // the offset then passes the length.
            offset += size;
        }

        // Waits for the backend to finish, so the logits and state read next are complete.
        LlamaNative.llama_synchronize(context);
        return true;
    }
}
