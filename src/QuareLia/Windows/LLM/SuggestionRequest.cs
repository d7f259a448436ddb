using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json.Serialization;
using QuareLia.Windows.Memory;

namespace QuareLia.Windows.LLM;

// HandledAnchor (text of the user message the user has already replied to, or null)
// vs LastMessage (text of the most recent analyzed message in the chat — user's
// OR the interlocutor's). Conceptually distinct: anchor is a personal-reply
// flag (suppresses reply/send bubbles), LastMessage is just the LLM's view of
// what the interlocutor last said so suggestions stay grounded.
internal sealed record SuggestionRequest(
    string Type,                          // "reply" | "send" | "rephrase"
    string? Draft = null,
    string? Context = null,
    string? App = null,
    string? Language = null,
    string? UserName = null,              // optional: the local operator's display name
    string? ReplyTarget = null,           // optional: who the operator is replying to
    bool? IsUserAuthor = null,            // optional: detected via chat-bubble side
    string? LastMessage = null,           // optional: latest non-platform message in chat
    string? PreviousTarget = null,
    bool? IsEmail = null,
    bool? IsGroup = null,
    string? PublicComment = null,
    string? RephraseMode = null,          // tone|grammar|translate|reword|custom
    string? CustomInstructions = null,
    string? RequestId = null,
    int? FreeQuotaVersion = null,
    string? DraftAbove = null,            // messages above Draft (joined)
    string? HandledAnchor = null,         // helper already replied? suppresses reply/send
    string? WebsiteSurface = null,        // supported pipes on a website: gmail, messenger, bluesky, ...
    MemoryPayload? Memory = null,         // per-call typing memory; null when off / cold start
    string? RephraseScope = null          // selected/full/cursor
);
