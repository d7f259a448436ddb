namespace QuareLia.Windows.Context;

/// What a public comment composer answers: the post itself or a comment under it.
internal enum PublicCommentSurface
{
    Post,
    Reply,
}
