namespace QuareLia.Windows.Memory;

/// Where one capture was taken: the app, page and chat it belongs to.
internal sealed record MemoryCapture(
    string SurfaceKey,
    string AppId,
    string AppName,
    string Host,
    bool IsBrowser,
    bool HasProvider,
    string? PageUrl,
    string? WindowTitle,
    string Context,
    bool LatestVisible,
    string WebsiteSurface,
    bool ConfirmsSend = false,
    string? ChatAddress = null,
    string? ChatName = null,
    ChatKind? ChatKind = null,
    bool PublicComment = false,
    string? ChatPerson = null,
    bool ChatIsBot = false);
