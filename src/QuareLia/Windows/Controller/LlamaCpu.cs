using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;

namespace QuareLia.Windows.Controller;

/// <summary>Whether this processor can run the llama.cpp build shipped beside the exe.</summary>
internal static class LlamaCpu
{
    /// <summary>
    /// Why the shipped build can't run here, or null when it can. The build beside the exe is the
    /// package's x64 AVX2 variant, so any other processor is refused before the library is loaded.
    /// </summary>
    internal static string? UnsupportedReason { get; } = RuntimeInformation.ProcessArchitecture switch
    {
        Architecture.X64 => Avx2.IsSupported && Fma.IsSupported ? null : "the processor has no AVX2",
        var other => $"no llama.cpp build for {other}",
    };
}
