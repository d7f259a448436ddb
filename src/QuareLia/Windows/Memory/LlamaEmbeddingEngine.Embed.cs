using static QuareLia.Windows.Controller.LlamaNative;

namespace QuareLia.Windows.Memory;

internal sealed partial class LlamaEmbeddingEngine
{
    /// One normalised vector per text, in order; null when the model can't be loaded or a decode fails.
    /// Each text is cut to <see cref="MaxTextScalars"/> scalars and its tokens to the 512-token window.
    private unsafe List<double[]>? Embed(IReadOnlyList<string> texts, CancellationToken token)
    {
        if (!LoadIfNeeded()) return null;
        int dimensions = llama_model_n_embd(model);
        var vectors = new List<double[]>(texts.Count);
        foreach (string text in texts)
        {
            token.ThrowIfCancellationRequested();
            string cut = string.Concat(text.EnumerateRunes().Take(MaxTextScalars));
            int[]? tokens = Tokenize(cut);
            if (tokens is null) return null;
            if (tokens.Length > 512) tokens = tokens[..512];
            // An empty text has nothing to decode; it stands as a zero vector.
            if (tokens.Length == 0)
            {
                vectors.Add(new double[dimensions]);
                continue;
            }
            // Each text is its own sequence 0, so what the last one left in memory goes first.
            llama_memory_clear(llama_get_memory(context), 1);
            int status;
            fixed (int* t = tokens) status = llama_decode(context, llama_batch_get_one(t, tokens.Length));
            if (status != 0)
            {
                DevelopmentDiagnostics.Error("memory", "embedding_decode_failed", $"status={status}");
                return null;
            }
            // The model's pooled vector for the sequence; a model without pooling gives the last token's.
            float* pooled = llama_get_embeddings_seq(context, 0);
            if (pooled == null) pooled = llama_get_embeddings_ith(context, -1);
            if (pooled == null) return null;
            var vector = new double[dimensions];
            for (int i = 0; i < dimensions; i++) vector[i] = pooled[i];
            vectors.Add(MemoryText.Normalize(vector));
        }
        return vectors;
    }
}
