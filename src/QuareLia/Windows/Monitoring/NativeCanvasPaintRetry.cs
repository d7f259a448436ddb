namespace QuareLia.Windows.Monitoring;

internal static class NativeCanvasPaintRetry
{
    /// <summary>
    /// Allows a single retry, only on the prefix side and only when every clipboard, origin and
    /// epoch condition held and the invalidation was paint-only.
    /// </summary>
    internal static bool ShouldRetry(string side, int attempt,
        bool copyAcknowledged, bool leaseSettled, bool originalClipboardRestored,
        bool originAndEpochsMatch, bool paintOnlyInvalidation, bool nonPaintFailure = false)
        => side == "prefix" && attempt == 0 &&
        copyAcknowledged && leaseSettled && originalClipboardRestored &&
        originAndEpochsMatch && paintOnlyInvalidation && !nonPaintFailure;
}
