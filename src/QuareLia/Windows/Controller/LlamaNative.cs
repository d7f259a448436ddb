using System.Runtime.InteropServices;

namespace QuareLia.Windows.Controller;

/// <summary>
/// The llama.cpp C API, as the judge and the embedding engine call it. The libraries are the pinned
/// release of the LLamaSharp.Backend.Cpu 0.30.0 package, copied beside the exe; the structs follow that
/// release's llama.h field for field.
/// </summary>
internal static unsafe class LlamaNative
{
    private const string Llama = "llama";
    private const string Ggml = "ggml";
    private const string GgmlBase = "ggml-base";

    /// <summary><c>struct llama_model_params</c> (72 bytes).</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ModelParams
    {
        public nint Devices;
        public nint TensorBuftOverrides;
        public int NGpuLayers;
        public int SplitMode;
        public int LoadMode;
        public int MainGpu;
        public nint TensorSplit;
        public nint ProgressCallback;
        public nint ProgressCallbackUserData;
        public nint KvOverrides;
        public byte VocabOnly;
        public byte CheckTensors;
        public byte UseExtraBufts;
        public byte NoHost;
        public byte NoAlloc;
        public byte LoadMtp;
    }

    /// <summary><c>struct llama_context_params</c> (160 bytes).</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ContextParams
    {
        public uint NCtx;
        public uint NBatch;
        public uint NUbatch;
        public uint NSeqMax;
        public uint NRsSeq;
        public uint NOutputsMax;
        public int NThreads;
        public int NThreadsBatch;
        public int CtxType;
        public int RopeScalingType;
        public int PoolingType;
        public int AttentionType;
        public int FlashAttnType;
        public float RopeFreqBase;
        public float RopeFreqScale;
        public float YarnExtFactor;
        public float YarnAttnFactor;
        public float YarnBetaFast;
        public float YarnBetaSlow;
        public uint YarnOrigCtx;
        public float DefragThold;
        public nint CbEval;
        public nint CbEvalUserData;
        public int TypeK;
        public int TypeV;
        public nint AbortCallback;
        public nint AbortCallbackData;
        public byte Embeddings;
        public byte OffloadKqv;
        public byte NoPerf;
        public byte OpOffload;
        public byte SwaFull;
        public byte KvUnified;
        public nint Samplers;
        public nuint NSamplers;
        public nint CtxOther;
    }

    /// <summary><c>struct llama_batch</c> (56 bytes).</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Batch
    {
        public int NTokens;
        public int* Token;
        public float* Embd;
        public int* Pos;
        public int* NSeqId;
        public int** SeqId;
        public sbyte* Logits;
    }

    /// <summary>
    /// Whether the default parameters the library returned read back, through these structs, as the pinned
    /// release's defaults: sizes, and the values at fields spread over both structs. A library with fields
    /// added or moved reads other values at these places.
    /// </summary>
    internal static bool LayoutMatches(ModelParams model, ContextParams context) =>
        sizeof(ModelParams) == 72 && sizeof(ContextParams) == 160 && sizeof(Batch) == 56
        && model.Devices == 0 && model.NGpuLayers == -1 && model.SplitMode == 1 && model.LoadMode == 1
        && model.MainGpu == 0 && model.KvOverrides == 0 && model.VocabOnly == 0 && model.UseExtraBufts == 1
        && model.LoadMtp == 0
        && context.NCtx == 512 && context.NBatch == 2048 && context.NUbatch == 512 && context.NSeqMax == 1
        && context.CtxType == 0 && context.RopeScalingType == -1 && context.PoolingType == -1
        && context.AttentionType == -1 && context.YarnExtFactor == -1f && context.DefragThold == -1f
        && context.TypeK == 1 && context.TypeV == 1 && context.Embeddings == 0 && context.OffloadKqv == 1
        && context.KvUnified == 0 && context.Samplers == 0 && context.NSamplers == 0 && context.CtxOther == 0;

    [DllImport(Llama, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void llama_backend_init();

    [DllImport(Llama, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void llama_log_set(nint logCallback, nint userData);

    [DllImport(Llama, CallingConvention = CallingConvention.Cdecl)]
    internal static extern ModelParams llama_model_default_params();

    [DllImport(Llama, CallingConvention = CallingConvention.Cdecl)]
    internal static extern ContextParams llama_context_default_params();

    [DllImport(Llama, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint llama_model_load_from_file(byte* pathModel, ModelParams parameters);

    [DllImport(Llama, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void llama_model_free(nint model);

    [DllImport(Llama, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint llama_init_from_model(nint model, ContextParams parameters);

    [DllImport(Llama, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void llama_free(nint context);

    [DllImport(Llama, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint llama_model_get_vocab(nint model);

    [DllImport(Llama, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int llama_model_n_embd(nint model);

    [DllImport(Llama, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void llama_set_n_threads(nint context, int nThreads, int nThreadsBatch);

    [DllImport(Llama, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int llama_tokenize(nint vocab, byte* text, int textLen, int* tokens, int nTokensMax,
        byte add_special, byte parse_special);

    [DllImport(Llama, CallingConvention = CallingConvention.Cdecl)]
    internal static extern Batch llama_batch_get_one(int* tokens, int nTokens);

    [DllImport(Llama, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int llama_decode(nint context, Batch batch);

    [DllImport(Llama, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void llama_synchronize(nint context);

    [DllImport(Llama, CallingConvention = CallingConvention.Cdecl)]
    internal static extern float* llama_get_logits_ith(nint context, int i);

    [DllImport(Llama, CallingConvention = CallingConvention.Cdecl)]
    internal static extern float* llama_get_embeddings_ith(nint context, int i);

    [DllImport(Llama, CallingConvention = CallingConvention.Cdecl)]
    internal static extern float* llama_get_embeddings_seq(nint context, int seqId);

    [DllImport(Llama, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint llama_get_memory(nint context);

    [DllImport(Llama, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void llama_memory_clear(nint memory, byte data);

    [DllImport(Llama, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nuint llama_state_seq_get_size(nint context, int seqId);

    [DllImport(Llama, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nuint llama_state_seq_get_data(nint context, byte* destination, nuint size, int seqId);

    [DllImport(Llama, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nuint llama_state_seq_set_data(nint context, byte* source, nuint size, int destSeqId);

    [DllImport(Ggml, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ggml_backend_load_all_from_path(byte* directory);

    [DllImport(Ggml, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nuint ggml_backend_dev_count();

    [DllImport(Ggml, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ggml_backend_dev_get(nuint index);

    [DllImport(GgmlBase, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ggml_backend_dev_name(nint device);

    /// <returns><c>enum ggml_backend_dev_type</c>: 0 CPU, 1 GPU, 2 IGPU, 3 ACCEL.</returns>
    [DllImport(GgmlBase, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ggml_backend_dev_type(nint device);
}
