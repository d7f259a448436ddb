// Stands in for the maker's PIIMasker library (not in the repository, served by no registry):
// the masking contract the app's callers use.
namespace PIIMasker;

/// <summary>Masks personal data in a batch of fields. A null answer means the fields could not be
/// scanned; callers then send nothing.</summary>
public interface IPrivacyFilter
{
    Task<PrivacyMaskResult?> MaskAsync(IReadOnlyList<string> fields, CancellationToken cancellationToken);
}

/// <summary>The masked fields, in the order given, and the map from each <c>[LABEL_n]</c>
/// placeholder back to the text it replaced.</summary>
public sealed record PrivacyMaskResult(
    IReadOnlyList<string> Fields,
    IReadOnlyDictionary<string, string> Restore);
