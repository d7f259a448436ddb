using System.Collections.Generic;

namespace QuareLia.Windows.Memory;

/// <summary>One saved conversation place.</summary>
internal sealed record MemoryConversationSummary(
    long Id,
    string PlaceKey,
    string PlaceName,
    string Title,
    string Kind,
    int Messages,
    double LastSeen,
    bool Quiet,
    int QuietMode);

/// <summary>One name a person goes by; Label is the sample shown in lists.</summary>
internal sealed record MemoryAlias(long Id, string PlaceName, string Label, bool Linked);

/// <summary>A recognized person and the names the chats use for them.</summary>
internal sealed record MemoryPersonSummary(
    long Id, string Name, int Messages, IReadOnlyList<MemoryAlias> Aliases);
