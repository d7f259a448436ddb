using System.Diagnostics;

namespace QuareLia.Windows.Memory;

/// Embeds messages in small background batches. One pass embeds at most sixteen, then returns.
internal sealed class MemoryIndexer(LlamaEmbeddingEngine engine)
{
    internal const int Batch = 16;

    /// true when the batch was full and more may remain, so the caller schedules the next pass immediately; false otherwise.
    internal async Task<bool> RunAsync(MemoryStore store, CancellationToken token)
    {
        // An unavailable engine ends the pass without reading the store.
        if (!engine.IsAvailable) return false;
        List<(long Storage, string Redacted)> messages = store.Unembedded(Batch);
        if (messages.Count == 0) return false;
        long started = Stopwatch.GetTimestamp();
        List<double[]>? vectors = await engine.EmbedAsync(messages.Select(m => m.Redacted).ToList(), token).ConfigureAwait(false);
        // A failed or cancelled pass saves nothing, so these messages stay unembedded for a later
        // pass.
        if (vectors is null) return false;
        DebugLog.Benchmark(() =>
            $"phase=memory_embed messages={messages.Count} ms={DebugLog.Milliseconds(started)}");
        for (int i = 0; i < messages.Count; i++)
        {
            (sbyte[] quantized, double norm) = MemoryText.Quantize(vectors[i]);
            store.SaveVector(messages[i].Storage, quantized, norm);
        }
        // A batch smaller than sixteen means the store is drained; exactly sixteen may leave more.
        return messages.Count == Batch;
    }
}
