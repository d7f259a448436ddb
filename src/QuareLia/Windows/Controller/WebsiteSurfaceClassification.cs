namespace QuareLia.Windows.Controller;

/// <summary>
/// The output of a page-kind classifier: the kind of surface the user is on and the
/// classifier's confidence in it. Proactive suppression and Remembered-at recognition
/// consume this type instead of a raw string.
/// </summary>
internal sealed record WebsiteSurfaceClassification
{
    /// <summary>
    /// Minimum confidence (inclusive) for a classification to count as a high-confidence
    /// page kind eligible to tune proactive suggestions.
    /// </summary>
    internal const float MinimumConfidence = 0.5f;

    /// <summary>
    /// Stores both values exactly as given with no range check; an out-of-range or NaN confidence
    /// is kept and only rejected later by PermitsProactive and WorthRemembering.
    /// </summary>
    public WebsiteSurfaceClassification(string Kind, float Confidence)
    {
        // Kind is matched case-sensitively against exact strings, so "Document" counts as
        // ineligible.
        this.Kind = Kind;
        // NaN fails every comparison, but the explicit IsFinite checks below also reject
        // infinities, so a confidence of 1.5 or NaN never qualifies.
        this.Confidence = Confidence;
    }

    /// <summary>
    /// The classifier's page-kind verdict; <see cref="EligibleKind"/> decides which kinds may
    /// tune proactive suggestions.
    /// </summary>
    public string Kind { get; init; }

    /// <summary>
    /// The classifier's confidence in <see cref="Kind"/>.
    /// </summary>
    public float Confidence { get; init; }

    /// <summary>
    /// Enables positional deconstruction, e.g. var (kind, confidence) = classification.
    /// </summary>
    public void Deconstruct(out string Kind, out float Confidence)
    {
        Kind = this.Kind;
        Confidence = this.Confidence;
    }

    /// <summary>
    /// Whether a page kind may tune proactive suggestions.
    /// </summary>
    internal static bool EligibleKind(string kind) =>
        kind is "chat_conversation" or "document" or "email_thread" or "comments_section";

    /// <summary>
    /// Proactive use stays narrower than Library memory: only eligible kinds with a finite
    /// confidence between <see cref="MinimumConfidence"/> and 1.0 qualify.
    /// </summary>
    internal bool PermitsProactive =>
        EligibleKind(Kind) && float.IsFinite(Confidence)
        && Confidence >= MinimumConfidence && Confidence <= 1f;

    /// <summary>
    /// Whether a classification is worth remembering in Library: anything that permits
    /// proactive use, plus an "other" verdict with a finite confidence of at least 0.8 and
    /// at most 1.0.
    /// </summary>
    internal bool WorthRemembering => PermitsProactive
        || (Kind is "other" && float.IsFinite(Confidence)
            && Confidence >= 0.8f
            && Confidence <= 1f);
}
