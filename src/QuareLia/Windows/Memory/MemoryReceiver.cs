using System.Collections.Generic;

namespace QuareLia.Windows.Memory;

/// <summary>
/// What one observed view becomes: the place it was read from, the account,
/// the conversation and its visible turns, and when it was read.
/// </summary>
internal sealed record MemoryRead(
    string PlaceKey,
    string PlaceName,
    string Account,
    string ConversationKey,
    string Title,
    string Kind,
    bool? IsGroup,
    IReadOnlyList<MemoryTurn> Turns,
    bool LatestVisible,
    double Time,
    string Surface = "",
    bool PlaceNameIsFallback = false,
    string? Person = null,
    bool IsBot = false,
    string? KindSource = null);

/// <summary>What a writer did with one view: the conversation it was filed under, how many turns were inserted, and the texts that were already there.</summary>
internal sealed record MemoryReadResult(
    long ConversationId,
    int Inserted,
    bool Quiet,
    IReadOnlyList<string> OwnTexts,
    // The gate let nothing through.
    bool Held = false,
    // Why the gate refused, when it did.
    string? Refusal = null,
    // The kind of the place could not yet be told.
    bool KindPending = false,
    // The key this view was filed under. Left empty where nothing was filed.
    string Key = "",
    // The positions the view's own turns landed at.
    IReadOnlyList<int>? InsertedTurns = null,
    // Turns the view contradicted, and how the writer met each.
    int Replaced = 0,
    int Resent = 0,
    // What other participants were called, where the view named them.
    IReadOnlyList<string>? OtherLabels = null,
    // The name the thread itself was under.
    string Title = "",
    // The visible turns continue ones already stored.
    bool Continues = false,
    // The turns belong to another thread and were held back.
    bool AnotherThread = false,
    // The gate let the view through while its reading of the place is still pending.
    bool SignsPending = false,
    // The conversation the view resolved to at its key.
    long? Named = null)
{
    /// <summary>Nothing about this view reached memory: it was held or refused.</summary>
    internal bool StoredNothing => Held || Refusal is not null;
}
