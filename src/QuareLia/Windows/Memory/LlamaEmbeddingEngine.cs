/*
 * Turns texts into embedding vectors with a native llama model and context that are loaded on
 * first use and freed after an idle timeout. EmbedAsync runs one pass at a time behind a one-slot
 * semaphore. It cancels any pending release, runs the work on a low-priority thread, and schedules
 * a fresh release afterwards while a context is live. A failure frees the handles and sets
 * retryAfter, which LoadIfNeeded checks before it tries again. The idle release and Dispose take
 * the same semaphore, so handles are freed only when no pass holds it.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using QuareLia.Windows.Controller;
using static QuareLia.Windows.Controller.LlamaNative;

namespace QuareLia.Windows.Memory;

/// Lazy, fallible embedding over the same pinned llama release that judges. Loaded on first memory work, released after sixty
/// idle seconds, never a dependency of suggestion generation.
internal sealed partial class LlamaEmbeddingEngine : IDisposable
{
    internal const int MaxTextScalars = 2000;

    private readonly Func<string?> modelPath;
    private readonly TimeSpan idleTimeout;
    private readonly SemaphoreSlim gate = new(1, 1);
    private nint model;
    private nint context;
    private nint vocab;
    /// <summary>
    /// Earliest time LoadIfNeeded will attempt a load, where MinValue means no wait; it is set to
    /// 60 seconds, 10 minutes or 6 hours depending on why the last attempt or pass failed.
    /// </summary>
    private DateTimeOffset retryAfter = DateTimeOffset.MinValue;
    /// <summary>
    /// Source for the pending idle release; cancelling it makes that release do nothing.
    /// </summary>
    private CancellationTokenSource? idleRelease;
    private bool disposed;

    public LlamaEmbeddingEngine(Func<string?>? modelPath = null, TimeSpan? idleTimeout = null)
    {
        this.modelPath = modelPath ?? EmbeddingModelStore.ModelPath;
        this.idleTimeout = idleTimeout ?? TimeSpan.FromSeconds(60);
    }

    /// <summary>
    /// Checks only for live handles or a non-null path, not whether the file exists or the retry
    /// time has passed, so EmbedAsync can still return null.
    /// </summary>
    internal bool IsAvailable => context != IntPtr.Zero || modelPath() != null;

    /// null when the model cannot be loaded, the runtime is unusable, or the pass failed. Never throws recoverably.
    internal async Task<List<double[]>?> EmbedAsync(IReadOnlyList<string> texts, CancellationToken token = default)
    {
        // An empty input returns an empty list without taking the gate or loading anything.
        if (texts.Count == 0) return [];
        try { await gate.WaitAsync(token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return null; }
        try
        {
            if (disposed) return null;
            // Cancelling here means an earlier timer that is waiting for the gate finds its token
            // cancelled and skips freeing.
            idleRelease?.Cancel();
            return await InBackground(() => Embed(texts, token)).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any exception other than OutOfMemoryException or caller cancellation frees the
            // handles and blocks reloading for 60 seconds; OutOfMemoryException propagates.
            DevelopmentDiagnostics.Error("memory", "embedding_failed", "error=" + ex.GetType().Name);
            FreeAll();
            retryAfter = DateTimeOffset.UtcNow.AddSeconds(60);
            return null;
        }
        finally
        {
            // After the failure path FreeAll has cleared context, so no timer is armed then.
            if (context != IntPtr.Zero && !disposed) ScheduleRelease();
            gate.Release();
        }
    }

    /// Runs the work on a dedicated lowest-priority background thread.
    internal static Task<T> InBackground<T>(Func<T> work)
    {
        // RunContinuationsAsynchronously keeps the awaiting caller's continuation off the
        // embedding thread when TrySetResult runs.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { done.TrySetResult(work()); }
            catch (Exception ex) { done.TrySetException(ex); }
        })
        {
            IsBackground = true,
            Priority = ThreadPriority.Lowest,
            Name = "QuareLia memory embedding",
        };
        thread.Start();
        return done.Task;
    }

    private unsafe int[]? Tokenize(string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        fixed (byte* p = bytes)
        {
            // Called with no buffer and zero capacity, the result is the negated token count
            // needed; a raw result of 0 yields an empty array and a positive one yields null.
            int needed = -llama_tokenize(vocab, p, bytes.Length, null, 0, add_special: 1, parse_special: 0);
            if (needed is <= 0) return needed == 0 ? [] : null;
            int[] tokens = new int[needed];
            int count;
            fixed (int* t = tokens) count = llama_tokenize(vocab, p, bytes.Length, t, needed, 1, 0);
            // Trims the array to the tokens actually written.
            return count < 0 ? null : tokens[..count];
        }
    }

    private unsafe bool LoadIfNeeded()
    {
        if (this.context != IntPtr.Zero) return true;
        if (DateTimeOffset.UtcNow < retryAfter) return false;
        // Set before the attempt, so a missing file or a failed load also waits 60 seconds before
        // the next try.
        retryAfter = DateTimeOffset.UtcNow.AddSeconds(60);
        string? path = modelPath();
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
        string? cpuBlocked = LlamaCpu.UnsupportedReason;
        if (cpuBlocked != null)
        {
            retryAfter = DateTimeOffset.UtcNow.AddHours(6);
            return false;
        }
        LlamaJudgeEngine.EnsureBackend();
        ModelParams model = llama_model_default_params();
        ContextParams context = llama_context_default_params();
        // Checks that the native default structs match the expected layout before they are passed
        // to load calls.
        if (!LlamaNative.LayoutMatches(model, context))
        {
            DevelopmentDiagnostics.Error("memory", "runtime_mismatch", "the llama library is not the pinned release");
            retryAfter = DateTimeOffset.UtcNow.AddMinutes(10);
            return false;
        }
        long started = Stopwatch.GetTimestamp();
        // -1 asks for every layer on the GPU; if that load fails, the second attempt uses 0
        // layers, which means CPU only.
        model.NGpuLayers = -1;
        model.SplitMode = 0;
        byte[] pathBytes = Encoding.UTF8.GetBytes(path + '\0');
        nint loaded;
        fixed (byte* p = pathBytes) loaded = llama_model_load_from_file(p, model);
        if (loaded == IntPtr.Zero)
        {
            model.NGpuLayers = 0; // CPU fallback
            fixed (byte* p = pathBytes) loaded = llama_model_load_from_file(p, model);
        }
        if (loaded == IntPtr.Zero)
        {
            DevelopmentDiagnostics.Error("memory", "embedding_model_load_failed");
            return false;
        }
        // 512 tokens serve as context size, batch and micro-batch, with one sequence, embeddings
        // enabled and one thread.
        const uint window = 512;
        context.NCtx = window;
        context.NBatch = window;
        context.NUbatch = window;
        context.NSeqMax = 1;
        context.Embeddings = 1;
        context.NThreads = 1;
        context.NThreadsBatch = 1;
        nint created = llama_init_from_model(loaded, context);
        if (created == IntPtr.Zero)
        {
            DevelopmentDiagnostics.Error("memory", "embedding_context_init_failed");
            // The loaded model is freed when its context fails, so no handle stays alive with
            // fields still zero.
            llama_model_free(loaded);
            return false;
        }
        this.model = loaded;
        this.context = created;
        vocab = llama_model_get_vocab(loaded);
        retryAfter = DateTimeOffset.MinValue;
        // The local params shadow the field, so the logged gpuLayers is 0 after the CPU fallback
        // and -1 otherwise.
        DevelopmentDiagnostics.NoticeLineFor("memory", $"memory: embedding model ready gpuLayers={model.NGpuLayers} load={Stopwatch.GetElapsedTime(started).TotalMilliseconds:F0}ms");
        return true;
    }

    private void ScheduleRelease()
    {
        // Only the newest source's token can let a release run; the previous one is cancelled and
        // disposed.
        idleRelease?.Cancel();
        idleRelease?.Dispose();
        var source = new CancellationTokenSource();
        idleRelease = source;
        _ = ReleaseAfterIdleAsync(source.Token);
    }

    private async Task ReleaseAfterIdleAsync(CancellationToken token)
    {
        // Waits idleTimeout, which defaults to 60 seconds; cancellation ends the task quietly.
        try { await Task.Delay(idleTimeout, token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        // Skip freeing while a pass holds the gate or after a newer pass rescheduled the release.
        if (!await gate.WaitAsync(0).ConfigureAwait(false)) return;
        try { if (!token.IsCancellationRequested) FreeAll(); }
        finally { gate.Release(); }
    }

    private void FreeAll()
    {
        // Clearing the fields afterwards makes a second FreeAll a no-op.
        if (context != IntPtr.Zero) llama_free(context);
        if (model != IntPtr.Zero) llama_model_free(model);
        context = IntPtr.Zero;
        model = IntPtr.Zero;
        vocab = IntPtr.Zero;
    }

    public void Dispose()
    {
        // Blocks until a running pass finishes; afterwards EmbedAsync returns null and no release
        // is rescheduled.
        gate.Wait();
        try { disposed = true; idleRelease?.Cancel(); FreeAll(); }
        finally { gate.Release(); }
    }
}
