namespace QuareLia.Windows.Controller;

/// <summary>What one visibility tick asks the controller to do with the pending suggestion.</summary>
internal enum VisibilityAction
{
    None,
    /// <summary>Nothing is pending: tracking stops.</summary>
    Stop,
    /// <summary>Hide the overlay and keep the suggestion for a restore.</summary>
    Hide,
    /// <summary>Hide the overlay and drop the suggestion.</summary>
    HideAndClear,
    /// <summary>A proactive reply no longer answers what is on screen.</summary>
    ProactiveStale,
    /// <summary>The field settled again: paint the kept suggestion back.</summary>
    Restore,
}

/// <summary>Where the keyboard focus is, measured against the pending suggestion's field.</summary>
internal enum VisibilityFocus
{
    /// <summary>The read could not tell.</summary>
    Unknown,
    /// <summary>No focused element at all.</summary>
    None,
    /// <summary>The pending suggestion's own field.</summary>
    Pending,
    /// <summary>Some other element.</summary>
    Other,
}

/// <summary>The state of the window that holds the pending suggestion's field.</summary>
internal enum PendingWindow
{
    Present,
    Minimized,
    Gone,
}

/// <summary>Why a pending proactive reply went stale, if it did.</summary>
internal enum ProactiveStale
{
    No,
    ElementChanged,
    WindowTitleChanged,
}

/// <summary>What made a proactive reply stale, as the return bookkeeping weighs it.</summary>
internal enum ProactiveStaleCause
{
    FocusLeft,
    OtherConversation,
    UnverifiedMotion,
}

/// <summary>How a suggestion hidden by motion comes back once the field settles.</summary>
internal enum OverlayRestore
{
    Restore,
    ClearProactive,
}
