namespace QuareLia.Windows.Controller;

/// <summary>The WinEvent ids the controller hooks (winuser.h).</summary>
internal static class AccessibilityEvents
{
    /// <summary>EVENT_SYSTEM_FOREGROUND.</summary>
    internal const uint ForegroundChanged = 0x0003;
    /// <summary>EVENT_OBJECT_FOCUS.</summary>
    internal const uint Focus = 0x8005;
    /// <summary>EVENT_OBJECT_LOCATIONCHANGE.</summary>
    internal const uint Geometry = 0x800B;
    /// <summary>EVENT_OBJECT_VALUECHANGE.</summary>
    internal const uint ValueChanged = 0x800E;
    /// <summary>EVENT_OBJECT_TEXTSELECTIONCHANGED.</summary>
    internal const uint Selection = 0x8014;
}

/// <summary>A WinEvent as the suggestion lifecycle sees it.</summary>
internal enum SuggestionWindowEvent
{
    Foreground,
    Focus,
    Geometry,
    ValueOrSelection,
}

/// <summary>What a WinEvent does to the suggestions on screen.</summary>
internal enum SuggestionWindowEventDisposition
{
    /// <summary>Nothing: the next observation pass decides.</summary>
    Ignore,
    /// <summary>The suggestions stay; the event is only noted.</summary>
    Preserve,
    /// <summary>Another app took the foreground: the suggestions are cleared.</summary>
    Clear,
}
