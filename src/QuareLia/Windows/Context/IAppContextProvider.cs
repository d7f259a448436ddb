using System.Collections.Generic;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Memory;

namespace QuareLia.Windows.Context;

/// <summary>
/// Per-app context reading. A provider recognised a focused element and
/// returned the conversation above the draft, or it returned nothing at all.
/// No generic fallback — an unrecognised host contributes zero context
/// (Swift AppContextProvider.swift).
/// </summary>
internal interface IAppContextProvider
{
    /// <summary>
    /// Only a provider that answers true here contributes context; with no such provider an
    /// unrecognised host adds nothing, as there is no generic fallback.
    /// </summary>
    bool Supports(AppIdentity application, AccessibilityFieldSignals signals);

    /// <summary>Session-wide overrides laid above the engine default, below
    /// per-application overrides (Swift AppBehaviorOverrides.swift).</summary>
    AppBehaviorOverrides BehaviorOverrides { get; }

    /// <summary>
    /// Per-host presentation overrides the observer layers over per-app.
    /// <c>None</c> when host-independent (Swift AppContextProvider.hostOverrides default).
    /// </summary>
    WindowsHostOverrides HostOverrides => WindowsHostOverrides.None;

    // ── Shared capability contract ────────────────────────────────────
    //
    // Default implementations keep these members a one-place contract: a new
    // provider inherits them by not naming them, and an override is the
    // provider's own evidence (Swift AppContextProvider.swift extension defaults).
    // A provider returns a host subset when its shell is shared with unrelated
    // applications and must not claim them.

    IReadOnlySet<string> SupportedHosts => ProviderRouting.NoHosts;

    /// <summary>
    /// A length floor applied when matching a title against a label. With the default 3, labels of
    /// one or two characters are not used for title matching.
    /// </summary>
    int MinimumTitleMatchLabelLength => 3;

    /// <summary>
    /// Each capability below has a default, so a provider states only what differs for its host.
    /// </summary>
    bool ReadsHostedPages => true;
    bool FormatsDocumentBody => false;
    bool NativeMailCompose => false;
    bool RequiresConfirmedEmptyDraft => false;
    bool SelfSufficientColumnExtraction => false;

    bool ServesField(AccessibilityElement focused) => false;

    /// <summary>
    /// Binding as provider: for a shared page host (Electron) the provider
    /// also needs the focused document it owns.
    /// </summary>
    bool OwnsFocusedPage(AccessibilityElement window, AccessibilityElement focused) => false;

    /// <summary>
    /// Resolve the conversation above the latest draft for a correction
    /// readout, already budget-capped newest-preference. Empty means
    /// "nothing could be established" — delete the sidecar rather than copy
    /// the previous snapshot forward as if it still described this field
    /// (Swift AppContextProvider.extractContext).
    /// </summary>
    string ExtractContext(ProviderRead read) => "";

    /// <summary>
    /// The identity default hands the raw text on unchanged; providers that clean up their host's
    /// text override this.
    /// </summary>
    string FormatContext(string raw) => raw;

    /// <summary>
    /// Falls back to FormatContext, so a provider that overrides only FormatContext also formats
    /// document bodies the same way.
    /// </summary>
    string FormatDocumentBody(string raw, ProviderRead read) => FormatContext(raw);

    /// <summary>
    /// The default adds no reply target and returns the context as given.
    /// </summary>
    string AppendReplyTarget(string context, ProviderRead read) => context;

    /// <summary>
    /// null means the provider does not know, which is distinct from false (known not to be a
    /// group).
    /// </summary>
    bool? IsGroupChat(ProviderRead read) => null;

    /// <summary>
    /// null when the host shows no public comment surface.
    /// </summary>
    PublicCommentSurface? PublicComment(ProviderRead read) => null;

    /// <summary>
    /// The application name carried into memory; null when the host has none
    /// (Swift memoryApplicationName).
    /// </summary>
    string? ApplicationName => null;

    /// <summary>
    /// Who this conversation is with, when the matched shell states it.
    /// </summary>
    string? MemoryChatName(ProviderRead read) => null;

    /// <summary>
    /// null leaves the chat kind unstated for memory.
    /// </summary>
    ChatKind? MemoryChatKind(ProviderRead read) => null;

    /// <summary>
    /// Defaults to the chat name, so a provider that overrides only MemoryChatName also supplies
    /// the person.
    /// </summary>
    string? MemoryChatPerson(ProviderRead read) => MemoryChatName(read);

    /// <summary>
    /// By default no conversation is treated as being with a bot.
    /// </summary>
    bool MemoryChatIsBot(ProviderRead read) => false;

    /// <summary>
    /// The thread heading, when the matched shell states it.
    /// </summary>
    string? MemoryThreadHeading(ProviderRead read) => null;

    /// <summary>
    /// The user's own name or handle out of this host's shell chrome, for
    /// reading their drafts in shared addressers.
    /// </summary>
    string? SignedInHandle(ProviderRead read) => null;

    /// <summary>
    /// True when the host shows the composing window as a sheet above an inbox.
    /// </summary>
    bool IsComposingReply(ProviderRead read) => false;

    /// <summary>
    /// Shell states that make the content ambiguous or off limits.
    /// </summary>
    bool SuppressesProactive(ProviderRead read, string body) => false;

    /// <summary>
    /// True/false when the signal is provider knowledge; <c>null</c> keeps
    /// the context-text heuristic.
    /// </summary>
    bool? HasDraftAboveHistory(string body) => null;

    /// <summary>
    /// By default a draft is never treated as an automatic mention.
    /// </summary>
    bool DraftIsAutoMention(string draft, ProviderRead read) => false;

    /// <summary>
    /// The body that describes the user's thought, for the reasoning model's
    /// draft frame (Swift AppContextProvider.memoryDraft).
    /// </summary>
    string MemoryDraft(ProviderRead read, string text) => text;

    /// <summary>
    /// null means no automatic mention prefix to strip or account for.
    /// </summary>
    string? AutoMentionPrefix(string draft, ProviderRead read) => null;

    /// <summary>
    /// True when the draft read is a reply quote the compose control renders
    /// rather than text the user typed (Swift draftIsReplyQuote).
    /// </summary>
    bool DraftIsReplyQuote(string draft, ProviderRead read) => false;

    /// <summary>
    /// Off by default, so the focused field's own subtree is not read unless a provider opts in.
    /// </summary>
    bool ReadsFieldSubtree => false;

    // Hosts whose clients render emoji as <img> elements that UIA reports
    // as empty object-replacement text. Providers for those hosts return the
    // image's accessible name as its text; the base provider names nothing,
    // leaving the engine's placeholders to speak for those characters.
    string? InlineImageText(AccessibilityElement image) => null;

    /// <summary>
    /// null means the host gives no run breakdown, so inline images are not mapped per run.
    /// </summary>
    IReadOnlyList<InlineEmojiRepair.Run>? FieldRuns(AccessibilityElement field) => null;

    /// <summary>
    /// The default ignores value and defers to the single-argument overload, so a provider needs to
    /// override only one of the two.
    /// </summary>
    IReadOnlyList<InlineEmojiRepair.Run>? FieldRuns(AccessibilityElement field, string value) =>
        FieldRuns(field);

    /// <summary>
    /// True when an empty object-replacement character in this host's value
    /// is chrome rather than content.
    /// </summary>
    bool EmptyObjectReplacementIsChrome => false;
    /// <summary>
    /// Both default off; a provider enables each only for hosts that need text-window bounding by
    /// text or a plain-text read.
    /// </summary>
    bool BoundsTextWindowByText => false;
    bool ReadsTextAsPlainText => false;

    /// <summary>
    /// The host's exposed value is the plain document in full
    /// (Swift AppContextProvider.readsDocumentFromValue).
    /// </summary>
    bool ReadsDocumentFromValue => false;

    /// <summary>
    /// The host publishes IME composition text through its canonical input
    /// editor rather than through AXMarkedText*. Platform adapters consult this
    /// only when their native marked-text rectangle is unavailable.
    /// </summary>
    bool ReadsCompositionFromInputMethod => false;

    /// <summary>
    /// Whether a correction spanning a body's whole final line also consumes
    /// that line's own break. A platform text unit cannot describe this by
    /// itself.
    /// </summary>
    bool LastLineReplaceTakesLineBreak(AccessibilityFieldSignals signals) => false;

    /// <summary>
    /// A host whose rich body uses HTML paragraph markup with &lt;br&gt; line
    /// breaks (Swift AppContextProvider.richParagraphHtmlWantsBrFormTelegramMarkup).
    /// </summary>
    bool RichParagraphHtmlTelegramMarkup => false;

    // ── Canvas-painted text surfaces ──────────────────────────────────
    // Facts about the render surface of a canvas-painted text field.

    /// <summary>The class of the canvas text target.</summary>
    string? CanvasTextTargetClass => null;

    /// <summary>The DOM id of the caret anchor element.</summary>
    string? CanvasCaretDomIdentifier => null;

    /// <summary>The canvas page class.</summary>
    string? CanvasPageClass => null;
}

/// <summary>
/// A provider's view of one completed read, handed to the extension
/// projections so resolution happens once. The window acquired upstream is
/// deliberately not carried: no provider method takes it (Swift ProviderRead).
/// </summary>
internal sealed record ProviderRead(TextSnapshot Field, AccessibilityTree Tree)
{
    /// <summary>
    /// Optional and init-only, so a read can be recorded without a screen; consumers must handle
    /// null.
    /// </summary>
    public IWindowScreen? Screen { get; init; }
}
