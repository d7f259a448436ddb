namespace QuareLia.Windows.Controller;

/// <summary>Whether new lines on a website page need a reply or are page noise.</summary>
internal enum WebsiteChangeVerdict
{
    Keep,
    Noise,
}

/// <summary>Tells what kind of page a website field sits on.</summary>
internal interface IWebsiteSurfaceClassifier
{
    /// <summary>The page kind of the scoped website Markdown, or null when it cannot be told.</summary>
    Task<WebsiteSurfaceClassification?> ClassifyAsync(string markdown, CancellationToken token);
}

/// <summary>Judges the lines a website page gained since it was last answered.</summary>
internal interface IWebsiteChangeJudge
{
    /// <summary>The verdict on the new lines, or null when it cannot be told.</summary>
    Task<WebsiteChangeVerdict?> VerdictAsync(IReadOnlyList<string> newLines, CancellationToken token);
}
