/*
 * Immutable record pairing a decision string with optional context and four flags.
 */
namespace QuareLia.Windows.Controller;

/// <summary>
/// Omitted arguments leave the context null and every flag false.
/// </summary>
public sealed record ProactiveTick(string Decision, string? FireContext = null, bool DropVisibleSuggestion = false, bool StartSettleBurst = false, bool ReturnedToHandledConversation = false);
