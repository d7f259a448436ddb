namespace QuareLia.Windows.Accessibility;

/// <summary>
/// Text the host itself put in the field before the user typed: an auto-inserted mention, or a
/// quoted reply.
/// </summary>
public enum HostInsertedDraft
{
    None,
    AutoMention,
    ReplyQuote,
}
