namespace QuareLia.Windows.Monitoring;

/// <summary>Why a published native canvas snapshot can or cannot stand in for the proxy read now.</summary>
internal enum NativeCanvasSnapshotAvailability
{
    Ready,
    NoSnapshot,
    CurrentOriginUnavailable,
    ProxyNotCollapsed,
    OriginMismatch,
    IneligibleProxy,
}
