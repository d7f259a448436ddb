namespace QuareLia.Windows.Monitoring;

/// <summary>
/// A UIA `Inactive` state is accepted only with a non-empty identity, canonical
/// host-document proxy, a complete settled input/clipboard state, a qualified
/// source frame, and a collapsed nonempty caret rectangle inside the stable
/// editor viewport.
/// </summary>
internal static class NativeCanvasReadPreflight
{
    internal static bool KnownInactive(CompositionState state) => state == CompositionState.Inactive;

    internal static bool StableAndEligible(
        NativeCanvasReadOrigin first,
        NativeCanvasReadOrigin current,
        CompositionState composition,
        bool canonicalCollapsedProxy,
        bool inputIdle,
        bool clipboardMaterializable,
        bool sourceFrameQualified)
    {
        // The origin must be unchanged since the first sample, and the caret rectangle must have
        // width and lie wholly inside the viewport.
        return first == current
               && KnownInactive(composition)
               && canonicalCollapsedProxy
               && inputIdle
               && clipboardMaterializable
               && sourceFrameQualified
               && current.Source.ProcessId > 0
               && current.Source.WindowHandle != 0
               && current.Source.EditorRuntimeId.Length > 0
               && current.Source.RenderIdentity.Length > 0
               && Uri.TryCreate(current.Source.DocumentUrl, UriKind.Absolute, out _)
               && current.Caret.IsValid && current.Caret.Width > 0
               && current.Viewport.IsValid
               && current.Caret.X >= current.Viewport.X && current.Caret.Right <= current.Viewport.Right
               && current.Caret.Y >= current.Viewport.Y && current.Caret.Bottom <= current.Viewport.Bottom;
    }

    internal static bool AutomaticAcquisitionEnabled { get; } = true;
}
