/*
 * Holds a conversation's key, text, last-speaker flag and optional group flag.
 */
namespace QuareLia.Windows.Monitoring;

public sealed record ConversationContext(
    string Key,
    string StructuredText,
    bool LastMessageIsFromUser,
    bool? IsGroup = null);
