// Stands in for the maker's PIIMasker library (not in the repository, served by no registry).
// The pinned archive is the stand-in model shipped in stubs/PIIMasker/dist/ (see README).
namespace PIIMasker;

/// <summary>A model release this build trusts: its version (also the name of its install
/// directory and the version its manifest states), the SHA-256 and size of its archive, and where
/// the archive is fetched from.</summary>
public sealed record ModelPin(string Version, string ArchiveSha256, long Bytes, Uri? SourceUri = null)
{
    public static ModelPin Current { get; } = new(
        "2026.10.1",
        "d9fce6b9604d507459ee92c363103fb7a17a78659535fe03a8dd6e8c3d431e8c",
        509);

    /// <summary>Every release this build knows, newest first.</summary>
    public static IReadOnlyList<ModelPin> Known { get; } = [Current];

    public ModelPin WithSourceUri(Uri source) => this with { SourceUri = source };
}
