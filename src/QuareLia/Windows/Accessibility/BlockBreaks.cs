/*
 * Converts offsets between host and text coordinates, where each boundary lying before an offset
 * shifts it by one; for ascending boundaries, ToHost undoes ToText and the range overload maps
 * both ends.
 */
namespace QuareLia.Windows.Accessibility;

internal sealed record BlockBreaks(
    string Text,
    string HostText,
    IReadOnlyList<int> Boundaries)
{
    internal int ToText(int hostOffset) =>
        hostOffset + Boundaries.Count(boundary => boundary < hostOffset);

    internal int ToHost(int textOffset)
    {
        var hostOffset = textOffset;
        for (var index = 0; index < Boundaries.Count; index++)
        {
            // Boundary i sits at text offset Boundaries[i] + i, so with boundaries [3], text 6
            // maps to host 5.
            if (textOffset > Boundaries[index] + index)
                hostOffset--;
        }
        return hostOffset;
    }

    internal TextRange ToHost(
        TextRange range) =>
        new(ToHost(range.Location), ToHost(range.Location + range.Length) - ToHost(range.Location));
}
