namespace QuareLia.Windows.Memory;

/// <summary>
/// What a chat is, as a reader or an address tells it: one other person, or a group.
/// </summary>
internal enum ChatKind
{
    OneToOne,
    Group,
}
