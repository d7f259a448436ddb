namespace QuareLia.Windows.Context;

/// What shows that a conversation's newest message is out of view.
public enum LatestMessageVisibilityPolicy
{
    OffscreenButtonOnly,
    JumpButtonOrCollapsedRows,
    JumpButtonOrVisibleRows,
}
