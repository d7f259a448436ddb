namespace QuareLia.Windows.Controller;

/// <summary>
/// What typing can be paused on: everything, a program, or a website.
/// </summary>
public abstract record PauseScope
{
    /// <summary>
    /// The private constructor limits subclasses to the nested records, so a switch over
    /// GlobalScope, ApplicationScope and SiteScope covers every scope.
    /// </summary>
    private PauseScope()
    {
    }

    /// <summary>Pausing everywhere.</summary>
    public static PauseScope Global => GlobalScope.Instance;

    /// <summary>
    /// A program, as labeled in application monitoring (<c>app:chrome.exe</c>).
    /// </summary>
    public static PauseScope Application(string id, string name) => new ApplicationScope(id, name);

    /// <summary>
    /// A website, as a URL host (<c>docs.google.com</c>); a pause covers the
    /// host and its subdomains.
    /// </summary>
    public static PauseScope Site(string host) => new SiteScope(host);

    /// <summary>
    /// A single shared instance; being a record, any GlobalScope also compares equal to it.
    /// </summary>
    public sealed record GlobalScope : PauseScope
    {
        /// <summary>Pausing everywhere.</summary>
        public static GlobalScope Instance { get; } = new();
    }

    /// <summary>
    /// Records compare by value, so two scopes with equal Id and Name are equal.
    /// </summary>
    public sealed record ApplicationScope(string Id, string Name) : PauseScope
    {
        /// <summary>The application identity, such as <c>app:chrome.exe</c>.</summary>
        public string Id { get; init; } = Id;
        /// <summary>The program's name.</summary>
        public string Name { get; init; } = Name;
    }

    /// <summary>
    /// The host is stored as given; PauseSettings normalizes it when setting a pause.
    /// </summary>
    public sealed record SiteScope(string Host) : PauseScope
    {
        /// <summary>The website host.</summary>
        public string Host { get; init; } = Host;
    }
}
