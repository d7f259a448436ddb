namespace QuareLia.Windows.Controller;

/// <summary>A completion's anchor against the live text before the caret.</summary>
public enum CompletionAnchorState
{
    /// <summary>The anchor matches the live text.</summary>
    Fresh,
    /// <summary>The anchor extends the live text: the host has not rendered it yet.</summary>
    Lagging,
    /// <summary>Anything else.</summary>
    Diverged,
}

/// <summary>One step of the loading indicator's reveal.</summary>
internal enum LoadingRevealStep
{
    Paint,
    Wait,
    Skip,
}

/// <summary>What a return to a conversation found among the replies put away for it.</summary>
internal enum SavedReplyOutcome
{
    None,
    Reply,
    Stale,
    CloseStale,
}

/// <summary>What became of a proactive result cancelled before it was shown.</summary>
internal enum UnshownProactiveLoss
{
    None,
    GaveWay,
    AskedAlready,
    AskedAgain,
}

/// <summary>Whether a delivered proactive reply still answers the conversation on screen.</summary>
public enum ProactiveResultStale
{
    No,
    ChatSwitched,
    ConversationAdvanced,
}

/// <summary>What a recent scroll means for a proactive check.</summary>
public enum ProactiveScrollGate
{
    Proceed,
    Skip,
    DropVisibleSuggestion,
}

/// <summary>How a rephrase answer is shown.</summary>
public enum RephrasePresentation
{
    Changed,
    Unchanged,
    Failed,
}
